using System.Collections.Immutable;
using System.Text;
using Vault.Core;

namespace Vault.Tests.Core;

public class ToolTests
{
    [Fact]
    public void CsvImportMapsColumnsAndMarksDuplicates()
    {
        // This input is separated by semicolons. The second row repeats the first row's URL and
        // user name, and only the second row is marked as a duplicate.
        var table = VaultCsvImport.Read(Encoding.UTF8.GetBytes(
            "name;url;username;password;notes\nMail;https://mail.example;anna;geheim1;\nMail2;https://mail.example;anna;geheim2;x\n"));
        var candidates = VaultCsvImport.Preview(table, VaultCsvImport.Guess(table.Headers), []);

        Assert.Equal(["Mail", "Mail2"], candidates.Select(candidate => candidate.Entry.Title));
        Assert.Equal("geheim1", candidates[0].Entry.Fields["password"]);
        Assert.Equal([false, true], candidates.Select(candidate => candidate.Duplicate));
    }

    [Fact]
    public void GeneratorHonoursItsOptions()
    {
        // Only digits are enabled here, so all twelve characters must be ASCII digits.
        var digits = PasswordGenerator.Generate(new PasswordGeneratorOptions(12, false, false, true, false));
        Assert.Equal(12, digits.Length);
        Assert.All(digits, character => Assert.True(char.IsAsciiDigit(character)));
        // With every character class switched off, generation is refused.
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGeneratorOptions(12, false, false, false, false)));
        // A length of 3 is outside the accepted range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PasswordGenerator.Generate(3));
    }

    [Fact]
    public void PasswordCheckFindsReusedAndWeakPasswords()
    {
        // A and B share one strong password, C is weak and D is unique. Only D must stay out of
        // the findings.
        var strong = MasterPasswords.Generate();
        var data = VaultFileTests.SampleData(("A", strong), ("B", strong), ("C", "hallo123"), ("D", MasterPasswords.Generate()));

        var findings = VaultPasswordCheck.Analyze(data);

        Assert.Equal(["A", "B", "C"], findings.Select(finding => finding.Title).Order());
        // Uses counts how many entries hold that same password, here two.
        Assert.All(findings.Where(finding => finding.Title != "C"), finding => Assert.Equal(2, finding.Uses));
        Assert.True(findings.Single(finding => finding.Title == "C").Weak);
    }

    [Fact]
    public async Task OwnTemplatesAreSavedAndLoadedFromTheLibrary()
    {
        var folder = Directory.CreateTempSubdirectory("vault-templates-").FullName;
        try
        {
            var library = new TemplateLibrary(folder);
            EntryTemplate template = new("custom-verein", "Vereinskonto",
                [new EntryField("ssid", "Netzwerk", IsSearchable: true), new EntryField("key", "Schlüssel", true) { Kind = EntryFieldKind.Password }]);
            await library.SaveAsync(await library.LoadAsync(), [template]);

            var loaded = await new TemplateLibrary(folder).LoadAsync();
            Assert.Equal("Vereinskonto", Assert.Single(loaded.Templates).Name);
            Assert.Equal(EntryFieldKind.Password, loaded.Templates[0].Fields[1].Kind);
        }
        finally { Directory.Delete(folder, true); }
    }
}
