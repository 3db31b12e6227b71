namespace Reg.App;

/// <summary>One node in the export dialog's tree: filling it is where the cost is, and it comes last.</summary>
internal interface ICheckItem
{
    string Text { get; }
    string? Note { get; }
    int Image { get; }
    Reg.Exporting.Check State { get; }
    IReadOnlyList<ICheckItem> Children { get; }
    bool MayHaveChildren { get; }
    /// <summary>
    /// Does the costly work of finding children; until then MayHaveChildren stands in for Children.
    /// </summary>
    void Load();
    void Set(bool on);
}
