namespace Vault.Core;

/// <summary>The master password or key file does not open the vault.</summary>
public sealed class VaultAuthenticationException(string message) : IOException(message);

/// <summary>A WebDAV server refused the login.</summary>
public sealed class WebDavAuthenticationException(string message) : IOException(message);
