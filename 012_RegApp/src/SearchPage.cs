/*
 * Lets the user search the registry, runs each search in the background and lists what it finds.
 * Start builds a SearchQuery from the find box, the place picked in the drop-down and the check
 * boxes, then awaits RegistrySearch.RunAsync. While that runs, a 120 ms timer calls Collect, which
 * moves hits from the search's queue into _hits and grows the virtual list, whose rows Item builds
 * on demand. _search is set only while a run is in progress: Running and Toggle read it, and Start
 * compares it by reference so that a run replaced by a newer one leaves the screen alone. Opening
 * a hit raises Go with its key and value name.
 */
using System.Diagnostics;
using Reg.Searching;

namespace Reg.App;

/// <summary>The find bar and what it found.</summary>
internal sealed class SearchPage : UserControl
{
    /// <summary>
    /// Set by Start and cleared when its run ends, so null means nothing is running.
    /// </summary>
    private RegistrySearch? _search;
    /// <summary>
    /// Each Start makes a new source and cancels the old one, which stops any earlier run.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private RegPath? _current;

    internal ListView ShotList => _list;

    private readonly TextBox _text = new() { Width = 300 };
    private readonly Button _go = new() { Text = "Search", Width = 90, Height = 26 };
    private readonly ComboBox _where = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly CheckBox _keys = new() { Text = "Keys", AutoSize = true };
    private readonly CheckBox _values = new() { Text = "Value names", AutoSize = true };
    private readonly CheckBox _data = new() { Text = "Data", AutoSize = true };
    private readonly CheckBox _case = new() { Text = "Match case", AutoSize = true };
    private readonly CheckBox _whole = new() { Text = "Whole name or data", AutoSize = true };
    private readonly CheckBox _regex = new() { Text = "Regular expression", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Ui.Muted };

    private readonly ListView _list = new()
    {
        View = View.Details,
        VirtualMode = true,
        FullRowSelect = true,
        HideSelection = false,
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None
    };

    /// <summary>
    /// Results copied on the UI thread. The virtual list reads rows by index, so VirtualListSize
    /// must follow this count.
    /// </summary>
    private readonly List<SearchHit> _hits = [];
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so Collect can touch _hits and the list without
    /// locking, adding hits in batches.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 120 };
    /// <summary>
    /// Replaced on each Start, so the status shows the time of the current run only.
    /// </summary>
    private Stopwatch _watch = new();

    public SearchPage(AppSettings settings)
    {
        _keys.Checked = settings.SearchKeys;
        _values.Checked = settings.SearchValues;
        _data.Checked = settings.SearchData;
        _case.Checked = settings.SearchCase;
        _whole.Checked = settings.SearchWhole;
        _regex.Checked = settings.SearchRegex;

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(6, 6, 6, 0)
        };
        bar.Controls.Add(new Label
        {
            Text = "Find",
            AutoSize = true,
            Margin = new Padding(3, 7, 3, 3)
        });
        bar.Controls.Add(_text);
        bar.Controls.Add(_go);
        bar.Controls.Add(new Label
        {
            Text = "in",
            AutoSize = true,
            Margin = new Padding(9, 7, 3, 3)
        });
        bar.Controls.Add(_where);
        bar.SetFlowBreak(_where, true);
        bar.Controls.Add(new Label
        {
            Text = "Look at",
            AutoSize = true,
            Margin = new Padding(3, 4, 3, 3)
        });
        foreach (var box in new[] { _keys, _values, _data, _case, _whole, _regex })
        {
            box.Margin = new Padding(3, 3, 9, 3);
            bar.Controls.Add(box);
        }

        // The break after the last check box puts the status label on a row of its own.
        bar.SetFlowBreak(_regex, true);
        bar.Controls.Add(_status);

        _list.Columns.Add("Key", Ui.Px(420));
        _list.Columns.Add("Value", Ui.Px(180));
        _list.Columns.Add("Type", Ui.Px(110));
        _list.Columns.Add("Data", Ui.Px(320));
        _list.Columns.Add("Found in", Ui.Px(90));
        _list.SmallImageList = Icons.Make();
        // Virtual mode asks for each row as it is drawn, and Item builds it from _hits.
        _list.RetrieveVirtualItem += (_, e) => e.Item = Item(e.ItemIndex);
        _list.DoubleClick += (_, _) => Open();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Open();
                e.Handled = true;
            }
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Go to", null, (_, _) => Open());
        menu.Items.Add("Copy the key's path", null, (_, _) =>
        {
            if (SelectedHit is { } hit)
                Clipboard.SetText(hit.Key.ToString());
        });
        // One line per hit, joined with CRLF. A hit on the default value of key K gives "K
        // (Default)", and a hit on a key name gives just "K".
        menu.Items.Add("Copy every path found", null, (_, _) =>
        {
            if (_hits.Count > 0)
                Clipboard.SetText(string.Join("\r\n", _hits.Select(h =>
                    h.Key + (h.ValueName is { } name ? "  " + (name.Length == 0 ? "(Default)" : name) : ""))));
        });
        _list.ContextMenuStrip = menu;

        // Docking works from the last added control back, so the top bar takes its strip first and
        // the list fills what remains.
        Controls.Add(_list);
        Controls.Add(bar);

        // The same button starts a search or stops the one running.
        _go.Click += (_, _) => Toggle();
        _text.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter always starts a new search; Start cancels any run already going.
                // SuppressKeyPress keeps the key from reaching the text box.
                Start();
                e.SuppressKeyPress = true;
            }
        };
        _timer.Tick += (_, _) => Collect();

        // No key is current yet, so the drop-down holds only "Everywhere" and the hives.
        Places(null);
    }

    /// <summary>Raised when a find is opened, to move to it in the tree.</summary>
    public event Action<RegPath, string?>? Go;

    /// <summary>What is selected in the list at this moment.</summary>
    public SearchHit? SelectedHit =>
        _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _hits.Count
            ? _hits[_list.SelectedIndices[0]]
            : null;

    /// <summary>True while there is something to stop.</summary>
    public bool Running => _search is not null;

    /// <summary>Take back what was last asked for, for the next session.</summary>
    public void Remember(AppSettings settings, Action<AppSettings> save) =>
        save(settings with
        {
            SearchKeys = _keys.Checked,
            SearchValues = _values.Checked,
            SearchData = _data.Checked,
            SearchCase = _case.Checked,
            SearchWhole = _whole.Checked,
            SearchRegex = _regex.Checked
        });

    /// <summary>Rebuild the list of places to look, keeping the selection if it still exists.</summary>
    public void Places(RegPath? current)
    {
        _current = current;
        var selected = _where.SelectedItem as Place;
        // Items are "Everywhere" with a null path, then "Under" the current key if that key is not
        // a hive, then one item per hive.
        _where.Items.Clear();
        _where.Items.Add(new Place("Everywhere (each part once)", null));
        if (current is { IsHive: false })
            _where.Items.Add(new Place("Under " + current.Short, current));
        foreach (var hive in RegPath.AllHives)
            _where.Items.Add(new Place($"{hive}", hive));
        // A previous "Under" choice moves to the new current key at index 1 if there is one. A
        // previous hive choice is found again by path. Anything else falls back to "Everywhere".
        // For example, "Under" with no current key now matches no hive and becomes "Everywhere".
        var keep = selected?.Text.StartsWith("Under", StringComparison.Ordinal) == true && current is { IsHive: false }
            ? _where.Items[1]
            : _where.Items.Cast<Place>().FirstOrDefault(p => selected?.Path is { IsHive: true } s && s.Equals(p.Path)) ??
              _where.Items[0];
        _where.SelectedItem = keep;
    }

    /// <summary>Fill in the find box and search.</summary>
    public void Find(string text, RegPath? under = null)
    {
        _text.Text = text;
        if (under is not null)
            Under(under);
        Start();
    }

    /// <summary>Aim the search at a key and everything under it.</summary>
    public void Under(RegPath under)
    {
        Places(under);
        // A key that is not a hive matches the new "Under" item. A hive matches its own hive item.
        if (_where.Items.Cast<Place>().FirstOrDefault(p => p.Path?.Equals(under) == true) is { } found)
            _where.SelectedItem = found;
    }

    /// <summary>Put the cursor where it can be typed straight away.</summary>
    public void FocusText()
    {
        _text.Focus();
        _text.SelectAll();
    }

    private void Toggle()
    {
        // While a search runs the button only cancels, and Start's finally block puts the screen
        // back.
        if (_search is not null)
        {
            _cancel?.Cancel();
            return;
        }

        Start();
    }

    /// <summary>
    /// async void suits its use as an event handler. Everything after the await resumes on the UI
    /// thread.
    /// </summary>
    private async void Start()
    {
        if (_text.Text.Length == 0)
        {
            _text.Focus();
            return;
        }

        // With none of the three targets ticked there would be nothing to look at, so all three
        // are ticked.
        if (!_keys.Checked && !_values.Checked && !_data.Checked)
            _keys.Checked = _values.Checked = _data.Checked = true;

        var query = new SearchQuery
        {
            Text = _text.Text,
            KeyNames = _keys.Checked,
            ValueNames = _values.Checked,
            Data = _data.Checked,
            MatchCase = _case.Checked,
            Whole = _whole.Checked,
            Regex = _regex.Checked,
            Under = (_where.SelectedItem as Place)?.Path is { } under ? [under] : []
        };
        RegistrySearch search;
        try
        {
            // A bad pattern throws here, before any state changes, so a search already running
            // carries on.
            search = new RegistrySearch(query);
        }
        catch (ArgumentException e)
        {
            Dialogs.Error(this, "The regular expression is not one: " + e.Message);
            return;
        }

        // The earlier run's finally block will then see that _search is no longer its own and skip
        // the reset.
        _cancel?.Cancel();
        _cancel = new CancellationTokenSource();
        _hits.Clear();
        // Emptying the list first means no row is asked for from a stale index.
        _list.VirtualListSize = 0;
        _search = search;
        _go.Text = "Stop";
        _watch = Stopwatch.StartNew();
        _timer.Start();
        try
        {
            await search.RunAsync(_cancel.Token);
        }
        finally
        {
            // Only the run that is still current may stop the timer and restore the button.
            if (ReferenceEquals(_search, search))
            {
                _timer.Stop();
                // This collects hits queued after the last tick. It must run before _search is
                // cleared, because Collect returns early when _search is null.
                Collect();
                _watch.Stop();
                var stopped = _cancel.IsCancellationRequested;
                _search = null;
                _go.Text = "Search";
                ShowStatus(search, stopped ? "Stopped" : "Done");
            }
        }
    }

    private void Collect()
    {
        var search = _search;
        if (search is null)
            return;
        var before = _hits.Count;
        while (search.Hits.TryDequeue(out var hit))
            _hits.Add(hit);
        // The size is set only when it changed, so the list is not refreshed on every empty tick.
        if (_hits.Count != before)
            _list.VirtualListSize = _hits.Count;
        ShowStatus(search, "Searching");
    }

    private void ShowStatus(RegistrySearch search, string state)
    {
        _status.ForeColor = state == "Searching" ? Ui.Busy : Ui.Muted;
        // For example "Searching: 1,204 found in 5,000 keys and 12,310 values, 1.5 s". The counts
        // use group separators from the current culture.
        _status.Text = $"{state}: {_hits.Count:N0} found in {search.KeysSearched:N0} keys and " +
                       $"{search.ValuesSearched:N0} values, {_watch.Elapsed.TotalSeconds:0.0} s" +
                       (search.Denied > 0
                           ? $"; {search.Denied:N0} keys this user may not read were passed over"
                           : "") +
                       (search.Truncated ? $"; stopped at {RegistrySearch.MaxHits:N0} found" : "");
    }

    private ListViewItem Item(int index)
    {
        // The list may ask for a row past the end while its size changes, so it gets a blank row
        // with five cells.
        if (index >= _hits.Count)
            return new ListViewItem(new[] { "", "", "", "", "" });
        var hit = _hits[index];
        // A null value name means a key hit and shows as blank. An empty name is the default
        // value.
        var name = hit.ValueName is { } n ? n.Length == 0 ? "(Default)" : n : "";
        return new ListViewItem(
        [
            hit.Key.ToString(),
            name,
            hit.Type is { } t ? RegValue.TypeName(t) : "",
            hit.Data ?? "",
            hit.Kind switch
            {
                HitKind.Key => "Key",
                HitKind.ValueName => "Value name",
                _ => "Data"
            }
        ])
        {
            // Key hits get a folder. Hits on the three string types get the text icon, and every
            // other value hit gets the binary icon.
            ImageIndex = hit.Kind == HitKind.Key ? Icons.Folder : hit.Type is RegType.String or RegType.ExpandString or RegType.MultiString
                ? Icons.Text
                : Icons.Binary
        };
    }

    private void Open()
    {
        if (SelectedHit is { } hit)
            Go?.Invoke(hit.Key, hit.ValueName);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // This cancels any running search, and disposing the timer stops further Collect
            // calls.
            _cancel?.Cancel();
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <param name="Path">null for everywhere; one part for the record as a whole.</param>
    private sealed record Place(string Text, RegPath? Path)
    {
        /// <summary>
        /// The drop-down shows an item through ToString, so it shows Text.
        /// </summary>
        public override string ToString() => Text;
    }
}
