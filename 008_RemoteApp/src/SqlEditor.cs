#nullable enable

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Remote.Database;
using Remote.Scripting;

namespace Remote.App;

/// <summary>A text editor for one SQL database: its own words are coloured, and the
/// tables and columns of the open database are offered when completing. F5 runs the
/// selection, or the whole text; ctrl+enter runs the selection, or the statement the
/// caret is in; ctrl+S saves.</summary>
internal sealed class SqlEditor : CodeEditor
{
    /// <summary>The kind of database the text is written for.</summary>
    public DatabaseKind Kind { get; set; }

    /// <summary>Where the database's names come from: tables, columns, routines.</summary>
    public ISqlCatalog? Catalog { get; set; }

    protected override IReadOnlyList<Token>[] Colours(string text, string[] lines) =>
        SqlSyntax.Lines(text, Kind);

    protected override Completions Complete(string text, int caret, bool asked) =>
        SqlSyntax.Complete(text, caret, asked, Kind, Catalog);

    /// <summary>Asks to run the given SQL.</summary>
    public event Action<string>? RunAsked;

    /// <summary>Asks to save.</summary>
    public event Action? SaveAsked;

    /// <summary>What a run is given: the selection when there is one, otherwise the
    /// whole text.</summary>
    public string ToRun => SelectedCode.Trim().Length > 0 ? SelectedCode : Plain;

    /// <summary>The statement the caret is in, or empty when none is found.</summary>
    public string StatementHere
    {
        get
        {
            var text = Plain;
            var (start, length) = SqlSyntax.StatementAt(text, Caret, Kind);
            // Any span from StatementAt that is negative, empty or runs past the end of the text
            // gives an empty string instead of throwing.
            return start >= 0 && length > 0 && start + length <= text.Length
                ? text.Substring(start, length)
                : "";
        }
    }

    /// <summary>
    /// Returns true for the keys handled here so they go no further; any other key returns false.
    /// </summary>
    protected override bool OwnKey(Keys keys)
    {
        switch (keys)
        {
            case Keys.F5:
                RunAsked?.Invoke(ToRun);
                return true;

            case Keys.Control | Keys.Enter:
                // Unlike F5, this never falls back to the whole text: with no selection and no
                // statement found, an empty string is raised.
                RunAsked?.Invoke(SelectedCode.Trim().Length > 0 ? SelectedCode : StatementHere);
                return true;

            case Keys.Control | Keys.S:
                SaveAsked?.Invoke();
                return true;
        }

        return false;
    }
}
