namespace Remote.App;

/// <summary>
/// Two panes with a splitter between them, the one the windows of this program share: a thin
/// splitter, at the screen's scale.
/// </summary>
internal sealed class SplitPanes : SplitContainer
{
    public SplitPanes()
    {
        SplitterWidth = Ui.Px(5);
    }
}
