/*
 * Script operation that renames one value of a key.
 */
namespace Reg.Scripts;

public sealed record class RenameValue(int Line, RegPath Key, string Name, string NewName) : Operation(Line, Key)
{
    public override string Action => "Rename value";

    public override string Target
    {
        get
        {
            // An empty name means the key's default value, shown as (Default).
            string named = Name.Length == 0 ? "(Default)" : Name;
            return $"{named} to {NewName}";
        }
    }
}
