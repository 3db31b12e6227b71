using Reg.Explaining;

namespace Reg.App;

/// <summary>The values of a key: name, type, data, and what they mean.</summary>
internal sealed class ValueList : ListView
{
    /// <summary>
    /// Bumped on each Show, so background work for an older key stops and never repaints the list.
    /// </summary>
    int _generation;
    List<RegValue> _values = [];
    string[] _meanings = [];

    public ValueList()
    {
        View = View.Details;
        VirtualMode = true;
        FullRowSelect = true;
        HideSelection = false;
        LabelEdit = true;
        BorderStyle = BorderStyle.None;
        SmallImageList = Icons.Make();
        Columns.Add("Name", Ui.Px(200));
        Columns.Add("Type", Ui.Px(130));
        Columns.Add("Data", Ui.Px(320));
        Columns.Add("Meaning", Ui.Px(280));
        RetrieveVirtualItem += (_, e) => e.Item = Item(e.ItemIndex);
    }

    /// <summary>The key being shown.</summary>
    public RegPath? Key { get; private set; }
    /// <summary>Why the values can not be shown, if they can not.</summary>
    public string? Problem { get; private set; }
    /// <summary>The values shown.</summary>
    public IReadOnlyList<RegValue> Values => _values;
    /// <summary>
    /// Indices are checked against the list, since the selection may lag behind a new set of
    /// values.
    /// </summary>
    public RegValue? Selected => SelectedIndices.Count > 0 && SelectedIndices[0] < _values.Count ? _values[SelectedIndices[0]] : null;
    /// <summary>
    /// The value of a label edit's index. Mono's virtual list hands -1 (it looks the row up among fresh ones); the row
    /// edited is then the one selected.
    /// </summary>
    public RegValue? Edited(int index) => index < 0 ? Selected : index < _values.Count ? _values[index] : null;
    public List<RegValue> SelectedValues => SelectedIndices.Cast<int>().Where(i => i < _values.Count).Select(i => _values[i]).ToList();

    ListViewItem Item(int index)
    {
        // Virtual mode may ask for a row past the end during a refill; it gets a blank row.
        if (index >= _values.Count) return new ListViewItem(["", "", "", ""]);
        var v = _values[index];
        var item = new ListViewItem([v.ShownName, RegValue.TypeName(v.Type), v.Display, _meanings[index] ?? ""])
        { ImageIndex = v.IsText || v.Type == RegType.MultiString ? Icons.Text : Icons.Binary };
        // A meaning that starts with a warning sign is shown in the warning colour alone.
        if (_meanings[index]?.StartsWith('⚠') == true) { item.UseItemStyleForSubItems = false; item.SubItems[3].ForeColor = Ui.Bad; }
        return item;
    }

    /// <summary>Shows the values of a key, and what the well-known ones mean, filled in after.</summary>
    public void Show(RegPath? key, string? select = null)
    {
        Key = key; Problem = null;
        var values = new List<RegValue>();
        if (key is not null)
            try
            {
                using var k = Reg.Native.RegKey.Open(key);
                values = k?.Values() ?? [];
                if (k is null) Problem = "The key is not there (any more).";
            }
            catch (Reg.Native.RegistryException e) { Problem = e.Message; }
        // (Default) first, then the rest by name regardless of case.
        values.Sort((a, b) => a.IsDefault ? -1 : b.IsDefault ? 1 : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // (Default) is always shown, even when never set: unset, it reads as empty,
        // and that is exactly what it is until there is a value to enter.
        if (key is not null && Problem is null && (values.Count == 0 || !values[0].IsDefault))
            values.Insert(0, new RegValue("", RegType.String, []));
        // Meanings start empty, one slot for each value, and fill in while the list is already
        // shown.
        _values = values; _meanings = new string[values.Count];
        SelectedIndices.Clear();
        VirtualListSize = values.Count;
        Invalidate();
        if (select is not null)
        {
            int i = values.FindIndex(v => v.Name.Equals(select, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) { SelectedIndices.Add(i); FocusedItem = Items[i]; EnsureVisible(i); }
        }
        // What the values mean is worked out in the background, with the list on
        // screen all the while, and shown once it is there.
        int generation = ++_generation;
        // The work writes into this array, not the field, so a later Show gets a fresh array the
        // work never touches.
        var meanings = _meanings;
        if (key is not null)
            System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < values.Count && generation == _generation; i++)
                {
                    var v = values[i];
                    if (v.IsDefault && v.Data.Length == 0) continue;
                    meanings[i] = Explainer.Meaning(key, v);
                }
                // The repaint goes back to the UI thread, and only if no newer Show has started.
                Ui.Post(this, () => { if (generation == _generation) Invalidate(); });
            });
    }

    public void Reload()
    {
        string? name = Selected?.Name;
        // The selection is found again by name, since the reloaded values are new objects.
        Show(Key, name);
    }

    /// <summary>What is said of one of the values, once said.</summary>
    public string? MeaningOf(RegValue value)
    {
        int i = _values.IndexOf(value);
        return i < 0 || i >= _meanings.Length ? null : _meanings[i];
    }

    /// <summary>Starts the inline editing of one of the values' names.</summary>
    public void BeginRename(RegValue value)
    {
        int i = _values.IndexOf(value);
        if (i >= 0) Items[i].BeginEdit();
    }
}
