namespace Reg.Scripts;

public sealed class Script
{
    public List<Operation> Operations { get; } = new();

    public List<ScriptProblem> Problems { get; } = new();

    /// Every token of the script.
    public List<Token> Tokens { get; } = new();

    /// Sorted, so each format appears once and in order.
    public SortedSet<string> Formats { get; } = new();

    /// <summary>
    /// Only problems not marked as warnings block the script.
    /// </summary>
    public bool HasErrors => Problems.Any(p => !p.Warning);
}
