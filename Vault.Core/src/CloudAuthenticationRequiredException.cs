/*
 * Declares an IOException subtype that carries only a message, so callers can catch it apart from
 * other IO errors.
 */
using System.IO;

namespace Vault.Core;

internal class CloudAuthenticationRequiredException(string message) : IOException(message);
