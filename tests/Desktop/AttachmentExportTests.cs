using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class AttachmentExportTests
{
    [Fact]
    public async Task NumbersTheCopyOnANameClash()
    {
        var directory = Directory.CreateTempSubdirectory("Vault-Export-");
        try
        {
            // An existing Scan.pdf forces numbering. Numbering starts at 2, and the existing file
            // keeps its bytes.
            File.WriteAllBytes(Path.Combine(directory.FullName, "Scan.pdf"), [9]);
            var first = await AttachmentExport.WriteAsync(directory.FullName, new VaultFile("Scan.pdf", new byte[] { 1, 2 }));
            // This copy gets 3 because "Scan (2).pdf" exists now.
            var second = await AttachmentExport.WriteAsync(directory.FullName, new VaultFile("Scan.pdf", new byte[] { 3 }));

            Assert.Equal(Path.Combine(directory.FullName, "Scan (2).pdf"), first);
            Assert.Equal(Path.Combine(directory.FullName, "Scan (3).pdf"), second);
            Assert.Equal([1, 2], File.ReadAllBytes(first));
            Assert.Equal([9], File.ReadAllBytes(Path.Combine(directory.FullName, "Scan.pdf")));
        }
        finally { directory.Delete(recursive: true); }
    }
}
