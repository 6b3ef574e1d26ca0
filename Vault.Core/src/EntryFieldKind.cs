namespace Vault.Core;

/// <summary>
/// The kind of a template or entry field. The numbers are part of the vault format: append new
/// members at the end only.
/// </summary>
public enum EntryFieldKind
{
    Text,
    Password,
    Url,
    Email,
    Memo,
    Number,
    Phone,
    Pin
}
