#nullable disable
using System.IO;
using System.Windows.Forms;
using Remote.Database;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// Copies one of the connection's tables into a table of another of its databases - into the database
/// open on the other connection, or into another database on this same connection - as they stand now.
/// It needs two connections, because it writes down one of them as it reads down the other.
///
/// It is shown and does its work at one time, and does not say it is finished until the rows are there.
/// A table that fails says why, and the ones after it are still done.
///
/// What is not copied with the rows is told, so that nobody is shown an exact replica of what was not.
/// </summary>
sealed partial class DatabaseCopyDialog : Form
{
    readonly DatabaseView _from;
    readonly DatabaseView _to;
    readonly IReadOnlyList<TablePath> _tables;
    readonly string _database;
    readonly string _schema;
    readonly TextBox _name;
    readonly ComboBox _there;
    readonly CheckBox _rows;
    readonly CheckBox _indexes;
    readonly TextBox _log;
    readonly ProgressBar _progress;
    readonly Label _doing;
    readonly Button _start;
    readonly Button _close;
    CancellationTokenSource _stop;

    /// <summary>How many tables have been copied.</summary>
    public int Copied { get; private set; }

    /// <summary>The copy that is under way, or the last one.</summary>
    public Task Copying { get; private set; }

    /// <summary>What has been written about the copy.</summary>
    public string Log => _log.Text;

    /// <summary>The choices, in the order shown.</summary>
    static readonly (WhenThere, string)[] Choices =
    {
        (WhenThere.Leave, "leave it, and do not copy"),
        (WhenThere.Append, "add the rows to it"),
        (WhenThere.Replace, "replace it"),
    };

    /// <summary>Sets the name of the table to copy into, and what to do when it is already there.</summary>
    public void Choose(string name = null, WhenThere whenThere = WhenThere.Leave)
    {
        if (name != null) _name.Text = name;

        // FindIndex gives -1 for a choice not in the list, and setting -1 leaves nothing chosen in
        // the box.
        _there.SelectedIndex = Array.FindIndex(Choices, choice => choice.Item1 == whenThere);
    }

    /// <summary>Starts the copy, as the button does.</summary>
    public Task Start() => Copying = CopyAsync();

    void StartClicked(object? sender, EventArgs e) => Copying = CopyAsync();

    void CloseClicked(object? sender, EventArgs e)
    {
        // While a copy runs, this button stops it rather than closing; the dialog closes only once
        // nothing is under way.
        if (_stop is { } cancel) cancel.Cancel();
        else Close();
    }

    /// <summary>Whether both connections are to the same server, or to the same database file.</summary>
    bool SameServer()
    {
        if (_from.Kind != _to.Kind) return false;

        // A database file is the same one whatever the case or relative form of its path, so both
        // paths are made full and compared without case.
        if (_from.Kind == DatabaseKind.Sqlite)
            return string.Equals(Path.GetFullPath(_from.Profile.Database), Path.GetFullPath(_to.Profile.Database), StringComparison.OrdinalIgnoreCase);

        // Where a dialect holds one database per connection, two connections to one host and port
        // are only the same server for this copy if every table is in the database being copied
        // into.
        return _from.Profile.Host.Equals(_to.Profile.Host, StringComparison.OrdinalIgnoreCase)
            && _from.Profile.EffectivePort == _to.Profile.EffectivePort
            && (!_from.Dialect.OneDatabasePerConnection || _tables.All(table => table.Database == _database));
    }

    /// <summary>
    /// Shows how far the copy has got: the progress bar is of the whole copy, this table being done,
    /// and what it is doing with it is said.
    /// </summary>
    void Show(CopyProgress progress, string table, int number)
    {
        // Progress and log lines can arrive after the form is gone, and writing to disposed
        // controls would throw.
        if (IsDisposed) return;

        _doing.Text = $"{table}: {progress.Doing}" + (progress.Total > 0 ? $" ({progress.Rows:N0} of {progress.Total:N0})" : "");

        // A table with no total counts as not begun; the part is held at 1 so a count past the
        // total cannot run ahead.
        var part = progress.Total > 0 ? Math.Min(1, (double)progress.Rows / progress.Total) : 0;

        // The bar covers every table: with 4 tables, a maximum of 100, table number 1 and half its
        // rows done, it shows (1 + 0.5) * 100 / 4 = 37.
        _progress.Value = (int)Math.Min(_progress.Maximum, (number + part) * _progress.Maximum / _tables.Count);
    }

    void Write(string line)
    {
        if (IsDisposed) return;

        _log.AppendText(line + "\r\n");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_stop is { } cancel)
        { // Waited for, not thrown away; the table that was being moved is as it was, and the ones done stay.
            cancel.Cancel();
            // Closing is held off while the copy stops; closing again after it has stopped goes
            // through.
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
