/*
 * Script operation that renames a key; its target reads "to" followed by the new name.
 */
namespace Reg.Scripts;

public sealed record class RenameKey(int Line, RegPath Key, string NewName) : Operation(Line, Key)
{
    public override string Action => "Rename key";

    public override string Target => $"to {NewName}";
}
