/*
 * Six card colors numbered from zero; Yellow is the zero default.
 */
namespace Vault.Core;

public enum FavoriteCardColor
{
    Yellow,
    Green,
    Blue,
    Pink,
    Lilac,
    Apricot
}
