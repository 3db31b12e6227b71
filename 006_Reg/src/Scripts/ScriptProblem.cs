/*
 * A script message with its position; unless Warning is set, it makes Script.HasErrors true.
 */
namespace Reg.Scripts;

public sealed record class ScriptProblem(int Line, int Start, int Length, string Message, bool Warning = false);
