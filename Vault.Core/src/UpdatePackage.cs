/*
 * Holds an update file's name, byte length and SHA-256 hash together.
 */
namespace Vault.Core;

internal sealed record UpdatePackage(string FileName, long Bytes, string Sha256);
