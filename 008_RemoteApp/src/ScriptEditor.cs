using System.Collections.Generic;
using System.Linq;
using Remote.Scripting;

namespace Remote.App;

sealed class ScriptEditor : CodeEditor
	{
	public string Script
		{
		get => Code;
		set => Code = value;
		}

	public event System.Action<ScriptException>? Checked;

	public ScriptException? Problem {get; private set;}

	protected override IReadOnlyList<Token>[] Colours(string text, string[] lines)
		{
		var known = ScriptSyntax.Known(text);
		return lines.Select(line => ScriptSyntax.Tokens(line, known)).ToArray();
		}

	protected override Completions Complete(string text, int caret, bool asked) =>
		ScriptSyntax.Complete(text, caret, asked);

	protected override string? HintAt(string text, int index) => ScriptSyntax.Hint(text, index);

	protected override Flaw? Read(string text)
		{
		// Cleared first so a clean parse drops the previous error.
		Problem = null;

		try
			{Remote.Scripting.Script.Parse(text);}
		catch (ScriptException e)
			{Problem = e;}

		return Problem is {} problem ? new Flaw(problem.Line, problem.Message) : null;
		}

	protected override void OnChecked() => Checked?.Invoke(Problem);

	// The first word of a line, lower-cased.
	private static string First(string line) => line.Trim().Split([' ', '\t'], 2)[0].ToLowerInvariant();

	// An if or for needs a body, and else one too.
	protected override bool Deepens(string before) =>
		First(before) is "if" or "for" or "else" && before.Trim().Length > 0;

	// Lines a typed end or else up with the if or for it belongs to; a line with no partner is left as it is.
	protected override void Typed()
		{
		var word = Box.SelectionStart;
		var (start, line) = Line(word);
		// Acts only when the caret sits at the end of its line with nothing selected.
		if (Box.SelectionLength > 0 || word != start + line.Length) return;
		if (line.Trim().ToLowerInvariant()
			is not ("end" or "else")) return;

		var before = Box.Text[..start].Split('\n');
		var nest = 0;
		// Walks upward from the line above the caret's line; the final piece of the split is the
		// typed line's own leading text, which has no newline yet.
		for (var i = before.Length - 2; i >= 0; i--)
			{
			var open = First(before[i]);
			if (open == "end") nest++;
			else if (open is "if" or "for" && nest-- == 0)
				{
				var indent = Leading(before[i]);
				if (indent != Leading(line))
					{
					// Guards the replacement below so the editor's own change handling does not
					// treat these edits as typing.
					Working = true;
					Box.Select(start, Leading(line));
					Box.SelectedText = new string(' ', indent);
					Box.Select(start + indent + line.Trim().Length, 0);
					Working = false;
					}
				return;
				}
			}
		}
	}
