/*
 * Defines the fixed set of storage backends a vault can live on, each with an id, a display name
 * and, for WebDAV kinds, an example address. All sets which choices are offered and in what order,
 * and it also bounds the icon cache, which is filled on the first Icon access. ForSaved maps a
 * persisted vault location back to one of these choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Vault.Core;

namespace Vault.Desktop;

internal sealed record StorageChoice(string Id, string Name, string? WebDavExample = null)
{
    internal static readonly StorageChoice File = new("file", "Lokale Datei");
    internal static readonly StorageChoice OneDriveDirect = new("onedrive-direct", "OneDrive");
    internal static readonly StorageChoice DropboxDirect = new("dropbox-direct", "Dropbox");
    internal static readonly StorageChoice GoogleDriveDirect = new("google-drive-direct", "Google Drive");
    internal static readonly StorageChoice ProtonDriveDirect = new("proton-drive-direct", "Proton Drive");
    internal static readonly StorageChoice Box = new("box", "Box");
    internal static readonly StorageChoice StratoHiDrive = new("strato-hidrive", "STRATO HiDrive");

    // IONOS HiDrive serves WebDAV from a fixed host, so only the account path (users/benutzer/…) differs.
    internal static readonly StorageChoice IonosHiDrive = new(
        "ionos-hidrive", "IONOS HiDrive (WebDAV)",
        "https://webdav.hidrive.ionos.com/users/benutzer/tresor.pvault");

    internal static readonly StorageChoice WebDav = new(
        "webdav",
        "Eigener Server (HTTPS-WebDAV)",
        "https://server.example/dav/tresor.pvault");
    internal static readonly StorageChoice Nextcloud = new("nextcloud", "Nextcloud");

    /// <summary>
    /// Box, STRATO HiDrive and IONOS HiDrive are left out here, so ForSaved never returns them and
    /// their Icon is null.
    /// </summary>
    internal static IReadOnlyList<StorageChoice> All { get; } =
    [
        File, OneDriveDirect, DropboxDirect, GoogleDriveDirect, ProtonDriveDirect,
        Nextcloud, WebDav
    ];

    // Icons ship as PNGs in Assets/Storage/<id>.png; ids without a PNG of their own fall back to a
    // vector drawing.
    private static readonly Lazy<Dictionary<string, IImage>> Icons = new(() =>
        All.ToDictionary(choice => choice.Id, choice => LoadIcon(choice.Id)));

    public IImage? Icon => Icons.Value.GetValueOrDefault(Id);

    /// <summary>A WebDAV storage carries an example address; the others don't.</summary>
    internal bool UsesWebDav => WebDavExample is not null;

    /// <summary>
    /// Only an absolute HTTPS address on the default port passes, and its host must be
    /// IonosWebDavHost or a subdomain of it; an explicit port such as 8443, or the http scheme,
    /// fails.
    /// </summary>
    internal static bool IsIonosWebDav(Uri uri) => uri.IsAbsoluteUri &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
        (uri.IdnHost == IonosWebDavHost || uri.IdnHost.EndsWith(".webdav.hidrive.ionos.com", StringComparison.Ordinal));

    internal const string IonosWebDavHost = "webdav.hidrive.ionos.com";

    /// <summary>The storage a saved vault location came from. Nextcloud is configured separately from
    /// the other WebDAV providers, but both persist as WebDAV.</summary>
    internal static StorageChoice ForSaved(DesktopPreferences.LastVaultLocation saved)
    {
        // Nextcloud is returned only when the entry is WebDAV, names Nextcloud and the session
        // still knows a server for its address.
        if (saved.WebDav && saved.Provider == Nextcloud.Id && NextcloudSession.ServerForVault(saved.Address) is not null)
            return Nextcloud;

        // Nextcloud has no example address, so its UsesWebDav is false and a WebDAV entry naming
        // it that failed the check above lands on WebDav here; an unknown provider lands on WebDav
        // or File by its flag.
        return All.FirstOrDefault(choice => choice.Id == saved.Provider && choice.UsesWebDav == saved.WebDav)
            ?? (saved.WebDav ? WebDav : File);
    }

    private static IImage LoadIcon(string id)
    {
        var uri = new Uri($"avares://Belrenix/Assets/Storage/{id}.png");
        // A bundled PNG takes priority over the vector drawings below.
        if (AssetLoader.Exists(uri))
        {
            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }

        // Only file and webdav have their own path; every other id gets the default.
        var data = id switch
        {
            "file" => "M5 3 H14 L19 8 V21 H5 Z M14 3 V8 H19 M8 12 H16 M8 16 H16",
            "webdav" => "M4 5 H20 V11 H4 Z M4 13 H20 V19 H4 Z M7 8 H8 M7 16 H8 M11 8 H17 M11 16 H17",
            _ => "M7 18 A4 4 0 0 1 6 10 A6 6 0 0 1 17 9 A4.5 4.5 0 0 1 17 18 Z"
        };
        return new DrawingImage
        {
            Drawing = new GeometryDrawing
            {
                Geometry = Geometry.Parse(data),
                Pen = new Pen(Brush.Parse("#43536B"), 1.65, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter)
            }
        };
    }

    /// <summary>
    /// Controls that render the record as text show its Name.
    /// </summary>
    public override string ToString() => Name;
}
