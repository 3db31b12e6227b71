namespace Reg.Scripts;

/// Deletes every value of the key but leaves the key itself and its subkeys.
public sealed record class DeleteAllValues(int Line, RegPath Key) : Operation(Line, Key)
{
    /// <summary>
    /// Label used when the operation is listed; the key remains.
    /// </summary>
    public override string Action => "Delete all values";
}
