/*
 * Tells whether a search hit matched a key, a value name or data.
 */
namespace Reg.Searching;

public enum HitKind
{
    Key,
    ValueName,
    Data,
}
