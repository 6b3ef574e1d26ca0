/*
 * Medium is zero and the default; numbers do not follow size order.
 */
namespace Vault.Core;

public enum FavoriteCardTextSize
{
    Medium,
    Small,
    Large
}
