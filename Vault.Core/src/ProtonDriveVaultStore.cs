/*
 * Stores an encrypted vault in one Proton Drive folder by running CLI commands through the
 * injected `run` delegate. Each save uploads a new file whose name carries a sequence number, and
 * the highest sequence is the current state. Its stamp, made of the sequence, node uid and
 * revision uid, serves as the revision token for optimistic concurrency. Reads re-list after
 * downloading, and writes check the expected stamp before uploading. A write then re-lists and
 * downloads what it stored. Any sign that another writer moved the vault in between becomes a
 * VaultConflictException.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Vault.Core;

internal sealed class ProtonDriveVaultStore(
    Func<string[], CancellationToken, Task<ProtonDriveCommandResult>> run) : IVaultStore
{
    internal const string DisplayName = "Proton Drive · Samabhash-Tresor";
    private const string Parent = "/my-files", FolderName = "Samabhash";
    private const string VaultDirectory = Parent + "/" + FolderName;
    private const string Prefix = "samabhash-", Extension = ".pvault";
    /// <summary>
    /// Files are named prefix + 12-digit sequence + extension; sequence 7 becomes
    /// "samabhash-000000000007.pvault".
    /// </summary>
    private const int SequenceDigits = 12;

    public string Name => DisplayName;

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        var (_, latest) = await ListVaultAsync(cancellationToken).ConfigureAwait(false);
        if (latest is null) throw new FileNotFoundException("Im Samabhash-Ordner in Proton Drive liegt noch kein Tresor.");

        var bytes = await DownloadAsync(latest, cancellationToken).ConfigureAwait(false);
        // A second listing detects a save by another writer during the download; a changed stamp
        // means the bytes may not match the stamp about to be returned.
        var (_, afterDownload) = await ListVaultAsync(cancellationToken).ConfigureAwait(false);
        if (afterDownload?.Stamp != latest.Stamp) throw new VaultConflictException();
        return new VaultSnapshot(bytes, latest.Stamp);
    }

    public async Task<string> WriteAsync(byte[] bytes, string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        if (bytes.Length > VaultMetadata.MaximumVaultBytes)
            throw new InvalidDataException("Der Tresor überschreitet die maximale Größe von 16 MiB.");

        var (exists, latest) = await ListVaultAsync(cancellationToken).ConfigureAwait(false);
        // When no vault exists yet, latest is null, so only a null expected revision matches.
        if (latest?.Stamp != expectedRevision) throw new VaultConflictException();

        if (!exists)
        {
            var create = await run(["filesystem", "create-folder", "--json", Parent, FolderName],
                cancellationToken).ConfigureAwait(false);
            // A failed create may mean another writer created the folder first. A login error is
            // raised at once, and otherwise the folder is listed again. The original error is
            // raised only if the folder is still missing, and a conflict is raised if a vault
            // already appeared in it.
            if (create.ExitCode != 0)
            {
                if (create.RequiresLogin) create.EnsureSuccess();
                (exists, latest) = await ListVaultAsync(cancellationToken).ConfigureAwait(false);
                if (!exists) create.EnsureSuccess();
                if (latest is not null) throw new VaultConflictException();
            }
        }

        var sequence = (latest?.Sequence ?? 0) + 1;
        // Sequences must fit in 12 digits, so 10^12 is the first value that cannot be named.
        if (sequence >= 1_000_000_000_000)
            throw new IOException("Der Proton-Drive-Tresor hat die Höchstzahl an Versionen erreicht.");

        var name = Prefix + sequence.ToString("D12", CultureInfo.InvariantCulture) + Extension;
        using var scratch = new TransferDirectory();
        var file = Path.Combine(scratch.Path, name);
        await File.WriteAllBytesAsync(file, bytes, cancellationToken).ConfigureAwait(false);

        // The skip strategy keeps an existing file of the same name, which is what a concurrent
        // writer with the same sequence would have created. ConfirmTransfer then returns false and
        // the write becomes a conflict.
        var upload = await run([
            "filesystem", "upload", "--json",
            "--file-conflict-strategy", "skip",
            "--folder-conflict-strategy", "skip",
            "--skip-thumbnails", file, VaultDirectory
        ], cancellationToken).ConfigureAwait(false);
        if (!ConfirmTransfer(upload, writing: true)) throw new VaultConflictException();

        (exists, var saved) = await ListVaultAsync(cancellationToken).ConfigureAwait(false);
        // A higher sequence than ours means another writer saved after us, so our state is no
        // longer the latest.
        if (saved is not null && saved.Sequence > sequence) throw new VaultConflictException();
        if (saved?.Sequence != sequence || saved.Size != bytes.Length)
            throw new IOException("Proton Drive hat den neuen Tresorstand nicht eindeutig bestätigt. Öffne den Tresor erneut.");

        // Downloading the stored file and comparing bytes confirms that the file under our name
        // holds our content and not a concurrent writer's.
        var persisted = await DownloadAsync(saved, cancellationToken).ConfigureAwait(false);
        if (!bytes.AsSpan().SequenceEqual(persisted)) throw new VaultConflictException();
        return saved.Stamp;
    }

    private async Task<(bool Exists, Revision? Latest)> ListVaultAsync(CancellationToken cancellationToken)
    {
        var result = await run(["filesystem", "list", "--json", VaultDirectory], cancellationToken)
            .ConfigureAwait(false);
        // A missing vault folder is reported as plain text, not as JSON.
        if (result.ExitCode != 0 && result.Error.Trim() == "Node not found: Samabhash")
            return (false, null);
        result.EnsureSuccess();

        using var document = ParseJson(result.Output);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new IOException("Proton Drive hat keine gültige Liste der Tresorstände zurückgegeben.");

        // Names are matched case-insensitively, so two names that differ only in case map to the
        // same sequence. The set treats that as a conflict.
        var sequences = new HashSet<long>();
        Revision? latest = null;
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var name = StringValue(Unwrap(Property(item, "name")))
                ?? throw new IOException("Proton Drive konnte einen Dateinamen im Samabhash-Ordner nicht lesen.");
            // Files whose names do not follow the vault pattern are ignored.
            if (ParseSequence(name) is not { } sequence) continue;
            if (!sequences.Add(sequence)) throw new VaultConflictException();

            // Unwrap accepts fields wrapped as {ok, value}. An ok of false yields an empty
            // element, which fails the checks below.
            var revision = Unwrap(Property(item, "activeRevision"));
            var nodeUid = StringValue(Property(item, "uid"));
            var revisionUid = StringValue(Property(revision, "uid"));
            var size = IntegerValue(Property(revision, "claimedSize"));
            var storedSize = IntegerValue(Property(revision, "storageSize"));
            if (StringValue(Property(item, "type")) != "file" || !IsIdentifier(nodeUid)
                || !IsIdentifier(revisionUid) || size is null or < 0 || storedSize is null or < 0)
                throw new IOException("Proton Drive hat einen unvollständigen Tresorstand zurückgegeben.");
            if (latest is null || sequence > latest.Sequence)
                latest = new Revision(sequence, name, $"{sequence}\n{nodeUid}\n{revisionUid}",
                    size.Value, storedSize.Value);
        }
        return (true, latest);
    }

    private async Task<byte[]> DownloadAsync(Revision revision, CancellationToken cancellationToken)
    {
        // The stored size may exceed the 16 MiB content limit by up to 1 MiB.
        if (revision.Size > VaultMetadata.MaximumVaultBytes
            || revision.StoredSize > VaultMetadata.MaximumVaultBytes + 1024 * 1024)
            throw new InvalidDataException("Der Tresor überschreitet die maximale Größe von 16 MiB.");

        using var scratch = new TransferDirectory();
        var result = await run([
            "filesystem", "download", "--json",
            "--file-conflict-strategy", "skip",
            "--folder-conflict-strategy", "skip",
            VaultDirectory + "/" + revision.Name, scratch.Path
        ], cancellationToken).ConfigureAwait(false);
        if (!ConfirmTransfer(result, writing: false) ||
            Path.Combine(scratch.Path, revision.Name) is not { } file)
            throw new IOException("Proton Drive hat den Tresor nicht heruntergeladen.");

        await using var stream = File.OpenRead(file);
        // The local file length must equal the size the listing claimed. A mismatch means the file
        // changed between listing and download.
        if (stream.Length != revision.Size) throw new VaultConflictException();
        return await BoundedStream.ReadAsync(stream, VaultMetadata.MaximumVaultBytes,
            cancellationToken).ConfigureAwait(false);
    }

    private static bool ConfirmTransfer(ProtonDriveCommandResult result, bool writing)
    {
        result.EnsureSuccess();
        using var document = ParseJson(result.Output);
        var root = document.RootElement;
        var transferred = IntegerValue(Property(root, "transferredItems"));
        var skipped = IntegerValue(Property(root, "skippedItems"));
        var failed = IntegerValue(Property(root, "failedItems"));
        // failed must be exactly 0. Exactly one other outcome is accepted: one item transferred
        // and none skipped, or none transferred and one skipped. Any missing count fails. The
        // return value distinguishes a real transfer from a skip.
        if (failed is not 0 or null ||
            (transferred is not 1 or null || skipped is not 0 or null) &&
            (transferred is not 0 or null || skipped is not 1 or null))
            throw new IOException(writing
                ? "Proton Drive hat das Speichern nicht eindeutig bestätigt."
                : "Proton Drive hat den Download nicht eindeutig bestätigt.");
        return transferred == 1;
    }

    private static JsonDocument ParseJson(string output)
    {
        try { return JsonDocument.Parse(output); }
        catch (JsonException)
        { throw new IOException("Die Proton Drive CLI hat eine ungültige Antwort geliefert."); }
    }

    /// <summary>
    /// Returns an undefined element when the owner is not an object or lacks the property, so
    /// lookup chains never throw and the value readers return null.
    /// </summary>
    private static JsonElement Property(JsonElement owner, string name)
        => owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var value)
            ? value : default;

    private static JsonElement Unwrap(JsonElement value)
    {
        var ok = Property(value, "ok");
        return ok.ValueKind switch
        {
            JsonValueKind.True => Property(value, "value"),
            JsonValueKind.False => default,
            _ => value
        };
    }

    private static string? StringValue(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Numbers that do not fit in a long are treated as missing.
    /// </summary>
    private static long? IntegerValue(JsonElement value)
        => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result)
            ? result : null;

    private static bool IsIdentifier(string? value)
        => value is { Length: > 0 and <= 1024 }
           && !value.Any(char.IsControl);

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace inside the 12 digits, and a sequence of 0 is
    /// not accepted.
    /// </summary>
    private static long? ParseSequence(string name)
        => name.Length == Prefix.Length + SequenceDigits + Extension.Length
           && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
           && name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
           && long.TryParse(name.AsSpan(Prefix.Length, SequenceDigits),
               NumberStyles.None, CultureInfo.InvariantCulture, out var value)
           && value > 0 ? value : null;

    private sealed record Revision(long Sequence, string Name, string Stamp,
        long Size, long StoredSize);

    /// <summary>
    /// Each transfer gets its own temp folder so file names cannot collide. Cleanup ignores I/O and
    /// access errors so a failed delete does not replace the transfer's result.
    /// </summary>
    private sealed class TransferDirectory : IDisposable
    {
        private readonly DirectoryInfo directory =
            Directory.CreateTempSubdirectory("Samabhash-Proton-");
        public string Path => directory.FullName;

        public void Dispose()
        {
            try { directory.Delete(recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

internal sealed record ProtonDriveCommandResult(int ExitCode, string Output, string Error)
{
    /// <summary>
    /// The expected-login messages are matched exactly after trimming. Other failures become a
    /// generic IOException in EnsureSuccess.
    /// </summary>
    internal bool RequiresLogin => Error.Trim() is "You need to login first" or "Session expired";

    internal void EnsureSuccess()
    {
        if (ExitCode == 0) return;
        if (RequiresLogin) throw new CloudAuthenticationRequiredException(
            "Deine Proton-Drive-Anmeldung ist ungültig. Melde dich erneut im Browser an.");
        throw new IOException("Proton Drive konnte den Vorgang nicht abschließen. Prüfe Verbindung, Speicherplatz und Anmeldung.");
    }
}
