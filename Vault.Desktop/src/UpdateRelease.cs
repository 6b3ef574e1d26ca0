using Vault.Core;

namespace Vault.Desktop;

/// <summary>
/// A newer release from the signed update offer. ManagedSetup says whether its setup can update
/// this copy in place (the in-app update); Setup and Portable can always be downloaded.
/// </summary>
internal sealed record UpdateRelease(Version Version, UpdatePackage Setup, UpdatePackage Portable, bool ManagedSetup);
