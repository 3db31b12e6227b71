using Reg.Native;

namespace Reg.Scripts;

/// <summary>
/// One change of an operation script.
/// </summary>
/// <param name="Line">The change's line in the source script; zero elsewhere.</param>
public abstract record Operation(int Line, RegPath Key)
{
    public abstract string Action { get; }

    /// <summary>The value name the change targets, if any.</summary>
    public virtual string Target => "";
}

public sealed record CreateKey(int Line, RegPath Key) : Operation(Line, Key)
{
    public override string Action => "Create key";
}

public sealed record DeleteKey(int Line, RegPath Key) : Operation(Line, Key)
{
    public override string Action => "Delete key";
}

public sealed record SetValue(int Line, RegPath Key, RegValue Value) : Operation(Line, Key)
{
    public override string Action => "Set value";
    public override string Target => Value.ShownName;
}

public sealed record DeleteValue(int Line, RegPath Key, string Name) : Operation(Line, Key)
{
    public override string Action => "Delete value";
    /// <summary>
    /// An empty name is the key's default value and is shown as "(Default)".
    /// </summary>
    public override string Target => Name.Length == 0 ? "(Default)" : Name;
}
