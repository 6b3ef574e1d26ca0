/*
 * Keeps a vault in the HiDrive folder Samabhash, under the user's home directory, as a series of
 * numbered version files, and never overwrites an existing file. ReadAsync finds the folder, pages
 * through its listing to pick the file with the highest sequence number, and downloads it.
 * WriteAsync first repeats that lookup and compares the current content with the caller's expected
 * revision, then uploads a file with the next number. A revision is the file id plus a SHA-256 of
 * the bytes, so a read and a write agree on it for the same stored version.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Vault.Core;

public sealed class StratoHiDriveVaultStore : IVaultStore
{
	public const string DisplayName = "STRATO HiDrive · Samabhash-Tresor";
	/// <summary>
	/// A version file name is Prefix, twelve zero-padded digits and Suffix, for example sequence 7
	/// gives samabhash-000000000007.pvault, which is 29 characters.
	/// </summary>
	private const string Prefix = "samabhash-", Suffix = ".pvault";
	private const int Digits = 12, PageSize = 1000;
	private static readonly Uri Api = new("https://api.hidrive.strato.com/2.1/");
	private readonly Func<CancellationToken, Task<string>> getToken;
	private readonly CloudVaultHttp http;

	public StratoHiDriveVaultStore(Func<CancellationToken, Task<string>> getToken)
		: this(getToken, CloudVaultHttp.SharedClient) { }

	/// <summary>
	/// getToken is awaited once per ReadAsync or WriteAsync call, and the token it returns is used
	/// for every request of that call.
	/// </summary>
	internal StratoHiDriveVaultStore(Func<CancellationToken, Task<string>> getToken, HttpClient client) {
		this.getToken = getToken;
		http = new("STRATO HiDrive", client);
	}

	public string Name => DisplayName;

	public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default) {
		// Every request in this call uses the linked token, so the whole read shares one timeout.
		using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
		var ct = timeout.Token;
		var token = await getToken(ct).ConfigureAwait(false);
		var folder = await GetFolderAsync(false, token, ct).ConfigureAwait(false);
		var latest = folder is null ? null : await FindLatestAsync(folder, token, ct).ConfigureAwait(false);
		if (latest is null) throw new FileNotFoundException("Im HiDrive-Ordner Samabhash liegt noch kein Tresor.");
		var bytes = await DownloadAsync(latest.File, token, ct).ConfigureAwait(false);
		// The stamp is built from the file id and the bytes actually downloaded, not from listing
		// metadata.
		return new(bytes, RevisionStamp(latest.File.Id, bytes));
	}

	/// <summary>
	/// A null expectedRevision means creating the first version. Any other value must equal the
	/// stamp of the newest stored version, or VaultConflictException is thrown.
	/// </summary>
	public async Task<string> WriteAsync(byte[] bytes, string? expectedRevision, CancellationToken cancellationToken = default) {
		CloudVaultHttp.CheckSize(bytes.Length);
		using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
		var ct = timeout.Token;
		var token = await getToken(ct).ConfigureAwait(false);

		// Creation is the only transition allowed to create the fixed folder. Replacements
		// must find it already present, preventing a first writer from materializing an
		// empty folder from a path the user's last open cannot establish as its baseline.
		var folder = await GetFolderAsync(expectedRevision is null, token, ct).ConfigureAwait(false)
			?? throw new VaultConflictException();
		var latest = await FindLatestAsync(folder, token, ct).ConfigureAwait(false);
		if (latest is null) {
			if (expectedRevision is not null) throw new VaultConflictException();
		} else {
			// A stable ordered scan and a stable HiDrive file handle together identify one
			// immutable version; its content hash is compared with the expected revision.
			if (expectedRevision is null) throw new VaultConflictException();
			var current = await DownloadAsync(latest.File, token, ct).ConfigureAwait(false);
			if (RevisionStamp(latest.File.Id, current) != expectedRevision) {
				throw new VaultConflictException();
			}
		}

		// With no versions the first file gets sequence 1. Otherwise it gets the highest listed
		// sequence plus one.
		var sequence = (latest?.Sequence ?? 0) + 1;
		// Twelve digits hold at most 999999999999, so a 13-digit sequence could not be written in
		// the fixed-width name.
		if (sequence >= 1_000_000_000_000) throw new IOException("Der STRATO-HiDrive-Tresor hat die Höchstzahl an Versionen erreicht.");
		var name = Prefix + sequence.ToString("D12", CultureInfo.InvariantCulture) + Suffix;
		using var body = new ByteArrayContent(bytes);
		body.Headers.ContentType = new("application/octet-stream");
		var uri = new Uri(Api, "file?dir_id=" + Uri.EscapeDataString(folder) + "&name=" + name);
		using var response = await http.SendAsync(HttpMethod.Post, uri, token, ct, body).ConfigureAwait(false);
		// A 404 during a replacement means the folder disappeared after the check, which is
		// treated as a conflict. During creation a 404 is left to EnsureSuccess.
		if (response.StatusCode == HttpStatusCode.NotFound && expectedRevision is not null)
			throw new VaultConflictException();
		http.EnsureSuccess(response);
		var created = await http.ReadJsonAsync<Item>(response, ct).ConfigureAwait(false);
		// The upload counts as stored only on 201 Created with a valid id and the exact name, type
		// and size that were sent.
		if (response.StatusCode != HttpStatusCode.Created || !IsIdentifier(created.Id)
			|| created.Name != name || created.Type != "file" || created.Size != bytes.Length) {
			throw new IOException("STRATO HiDrive hat die gespeicherte Tresorversion nicht eindeutig bestätigt. Öffne den Tresor erneut.");
		}
		// This equals the stamp ReadAsync would produce for the new file, so the caller can pass
		// it as the next expectedRevision.
		return RevisionStamp(created.Id, bytes);
	}

	// The API's home directory is the authenticated user's root. Reading the fixed child
	// path is the common read path; an absent folder is only created when requested.
	// Concurrent first creators converge through the unique-name conflict and following path lookup.
	private async Task<string?> GetFolderAsync(bool create, string token, CancellationToken cancellationToken) {
		using var home = await http.SendAsync(HttpMethod.Get, new Uri(Api, "dir/home?fields=id,type&members=none"), token, cancellationToken).ConfigureAwait(false);
		http.EnsureSuccess(home);
		var rootId = ReadDirectoryId(await http.ReadJsonAsync<Item>(home, cancellationToken).ConfigureAwait(false));
		// The folder is addressed by its path relative to the home directory id. Both the lookup
		// and the creating POST use this same query.
		var path = "dir?pid=" + Uri.EscapeDataString(rootId) + "&path=Samabhash";
		var existing = await FindFolderAsync(path, token, cancellationToken).ConfigureAwait(false);
		if (existing is not null || !create) return existing;

		using var response = await http.SendAsync(HttpMethod.Post, new Uri(Api, path), token, cancellationToken).ConfigureAwait(false);
		// A 409 means another writer created the folder first, so its id is looked up again
		// instead of failing.
		if (response.StatusCode == HttpStatusCode.Conflict) {
			return await FindFolderAsync(path, token, cancellationToken).ConfigureAwait(false)
				?? throw new VaultConflictException();
		}
		http.EnsureSuccess(response);
		return ReadDirectoryId(await http.ReadJsonAsync<Item>(response, cancellationToken).ConfigureAwait(false));
	}

	/// <summary>
	/// Returns null only for a 404. Other errors throw, and a result that is not a valid directory
	/// throws too.
	/// </summary>
	private async Task<string?> FindFolderAsync(string path, string token, CancellationToken cancellationToken) {
		using var response = await http.SendAsync(HttpMethod.Get, new Uri(Api, path + "&fields=id,type&members=none"), token, cancellationToken).ConfigureAwait(false);
		if (response.StatusCode == HttpStatusCode.NotFound) return null;
		http.EnsureSuccess(response);
		return ReadDirectoryId(await http.ReadJsonAsync<Item>(response, cancellationToken).ConfigureAwait(false));
	}

	/// <summary>
	/// Returns the member with the highest sequence, or null when no member has a version name. It
	/// throws if the listing cannot be read completely and consistently.
	/// </summary>
	private async Task<Revision?> FindLatestAsync(string folderId, string token, CancellationToken cancellationToken) {
		// A fixed sort allows HiDrive's paging without letting add/rename/delete between
		// pages silently move a member across the boundary.
		var query = "dir?pid=" + Uri.EscapeDataString(folderId) + "&sort=name&fields=chash,nmembers,members.id,members.name,members.type,members.size";
		DirectoryPage? first = null;
		Revision? latest = null;
		// The bound allows at most 100 pages, so a folder with 100000 or more members ends in the
		// IOException below.
		for (var offset = 0; offset < 100_000; offset += PageSize) {
			var uri = new Uri(Api, FormattableString.Invariant($"{query}&limit={offset},{PageSize}"));
			using var response = await http.SendAsync(HttpMethod.Get, uri, token, cancellationToken).ConfigureAwait(false);
			http.EnsureSuccess(response);
			var page = await http.ReadJsonAsync<DirectoryPage>(response, cancellationToken).ConfigureAwait(false);
			// Each later page must report the same member count and chash as the first one, so
			// changes made during paging are detected.
			first ??= page;
			// Any mismatch stops the scan and leads to the IOException. For example, with nmembers
			// 2500 the pages must hold 1000, 1000 and 500 entries. A missing chash is tolerated
			// only on the last page.
			if (page.Members is null || page.Count is not >= 0
				|| page.Count != first.Count
				|| page.Members.Length != Math.Min(PageSize, page.Count.Value - offset)
				|| offset + page.Members.Length < page.Count.Value && string.IsNullOrEmpty(page.Hash)
				|| page.Hash != first.Hash) {
				break;
			}
			foreach (var entry in page.Members) {
				// A null entry or name is malformed data. Names are unescaped before they are
				// matched against the version pattern.
				var name = Uri.UnescapeDataString(entry?.Name ?? throw new IOException("STRATO HiDrive hat einen ungültigen Ordnerinhalt geliefert."));
				// Members that do not match the version name pattern are skipped rather than
				// rejected.
				if (!TryReadSequence(name, out var sequence)) continue;
				if (entry.Type != "file" || !IsIdentifier(entry.Id) || entry.Size is not >= 0)
					throw new IOException("Im HiDrive-Ordner Samabhash liegt eine ungültige Tresorversion.");
				// Two entries that decode to the same sequence make the newest version ambiguous,
				// so this is reported as a conflict.
				if (latest is not null && latest.Sequence == sequence) throw new VaultConflictException();
				if (latest is null || latest.Sequence < sequence) latest = new(entry, sequence);
			}
			// In the 2500-member example, the scan returns at offset 2000 because 2000 + 500 ==
			// 2500. An empty folder returns null on the first page, since 0 + 0 == 0.
			if (offset + page.Members.Length == page.Count.Value) return latest;
		}
		// Never materialize a newest vault from a partial or inconsistent listing, and never
		// let the scan run past the finite paging bound.
		throw new IOException("Die Tresorversionen in STRATO HiDrive konnten nicht vollständig geprüft werden. Öffne den Tresor erneut.");
	}

	private async Task<byte[]> DownloadAsync(Item file, string token, CancellationToken cancellationToken) {
		CloudVaultHttp.CheckSize(file.Size);
		var uri = new Uri(Api, "file?pid=" + Uri.EscapeDataString(file.Id));
		using var response = await http.SendAsync(HttpMethod.Get, uri, token, cancellationToken).ConfigureAwait(false);
		// The file listed a moment ago has gone, meaning another writer changed the folder, so
		// this is a conflict.
		if (response.StatusCode == HttpStatusCode.NotFound) throw new VaultConflictException();
		http.EnsureSuccess(response);
		// Only a direct 200 response is accepted as the complete vault.
		if (response.StatusCode != HttpStatusCode.OK) throw new IOException("STRATO HiDrive hat den Tresor nicht vollständig geliefert.");
		return await CloudVaultHttp.ReadVaultAsync(response, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Yields the id, a colon and 64 uppercase hex digits. Callers compare stamps by exact string
	/// equality.
	/// </summary>
	private static string RevisionStamp(string id, byte[] bytes) => id + ":" + Convert.ToHexString(SHA256.HashData(bytes));

	/// <summary>
	/// NumberStyles.None rejects signs and whitespace in the digits, and sequence &gt; 0 rejects a
	/// name whose digits are all zeros.
	/// </summary>
	private static bool TryReadSequence(string name, out long sequence) {
		sequence = 0;
		return name.Length == Prefix.Length + Digits + Suffix.Length
			&& name.StartsWith(Prefix, StringComparison.Ordinal)
			&& name.EndsWith(Suffix, StringComparison.Ordinal)
			&& long.TryParse(name.AsSpan(Prefix.Length, Digits), NumberStyles.None, CultureInfo.InvariantCulture, out sequence)
			&& sequence > 0;
	}

	private static string ReadDirectoryId(Item directory) {
		if (directory.Type != "dir" || !IsIdentifier(directory.Id)) throw new IOException("STRATO HiDrive hat keinen gültigen Ordner geliefert.");
		return directory.Id;
	}

	/// <summary>
	/// Accepts 1 to 256 characters made of ASCII letters, digits, '-', '.' and '_'. Both directory
	/// and file ids must pass this check.
	/// </summary>
	private static bool IsIdentifier(string? value) =>
		value is { Length: > 0 and <= 256 } && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

	private sealed record Item(
		string? Id,
		string? Name,
		string? Type,
		long? Size);

	/// <summary>
	/// nmembers is the folder's total member count, not this page's, and chash is compared across
	/// pages.
	/// </summary>
	private sealed record DirectoryPage(
		Item[]? Members,
		[property: JsonPropertyName("nmembers")] int? Count,
		[property: JsonPropertyName("chash")] string? Hash);

	private sealed record Revision(Item File, long Sequence);
}
