/*
 * Supplies the browse grid's custom editors and two detail views. NumberCell reads the current
 * cell's value through the grid's Source delegate. When that value is null or a number within the
 * column's range, it picks NumberEditing and passes the column and value to its Show. DateEditing
 * is filled the same way through its own Show. Both editors raise a _filling flag while loading,
 * so the load does not mark the cell dirty, and both hand their text back to the grid in invariant
 * form. TextValueDialog shows a whole text with its line breaks normalized, and InfoPanel lays out
 * facts on an owner-drawn body that it sizes for scrolling.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;

using Remote.Database;
using Remote.Scripting;

namespace Remote.App
{
    /// <summary>
    /// The browse grid's number cell: where the current value is empty or a number
    /// within the column's range, it is edited in a <see cref="NumberEditing"/> box;
    /// otherwise the grid's own text box is used.</summary>
    internal sealed class NumberCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// The column definition and value of the grid's current row, given only while the grid's
        /// current cell lies in this cell's column; otherwise null. The row comes from
        /// CurrentCellAddress, not from this cell's RowIndex.
        /// </summary>
        private (ColumnDefinition Column, object? Value)? Held
        {
            get
            {
                // Only an EditGrid carries the Source lookup and the column definitions this
                // needs.
                if (DataGridView is not EditGrid grid) return null;
                var (x, y) = (grid.CurrentCellAddress.X, grid.CurrentCellAddress.Y);
                // A negative row means there is no current row, and a cell in another column is
                // not this cell's concern.
                if (y < 0 || x != ColumnIndex ||
                    EditGrid.Of(OwningColumn) is not { } column) return null;
                // When the grid has no Source, the value is null, which EditType still treats as
                // editable in the number box.
                return (column, grid.Source?.Invoke(y, x));
            }
        }

        public override Type EditType
        {
            // A null value picks NumberEditing so a number can be typed into an empty cell. A
            // value such as "abc", or 300 in an unsigned one-byte column, gives Number null and
            // falls back to the grid's text box.
            get => Held is (var column, var value) && (value is null || NumberEditing.Number(value, column) != null)
                ? typeof(NumberEditing) : base.EditType;
        }

        public override void InitializeEditingControl(
            int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            // The base call runs first; Show then loads the number box from the column and value,
            // replacing whatever the formatted value set.
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            // The control is rechecked because the base text box is in use whenever EditType chose
            // it.
            if (DataGridView?.EditingControl is NumberEditing box && Held is (var column, var value))
                box.Show(column, value);
        }
    }

    /// <summary>
    /// Numbers in an up/down box held to the column's range: whole numbers by their
    /// signed or unsigned size, everything else by the limits of <c>decimal</c>.
    /// Where the column fixes no scale, the decimal places follow what is typed.</summary>
    internal sealed class NumberEditing : NumericUpDown, IDataGridViewEditingControl
    {
        /// <summary>
        /// _filling mutes Dirty while Show loads the box; _free means the decimal places follow the
        /// value or the typed text, not a fixed scale.
        /// </summary>
        private bool _filling, _free;

        public NumberEditing()
        {
            BorderStyle = BorderStyle.None;
            TextAlign = HorizontalAlignment.Right;
            ThousandsSeparator = false;
        }

        /// <summary>What the updown may hold: the column's own signed or unsigned
        /// range, or the limits of <c>decimal</c> where there is none.</summary>
        public static (decimal Low, decimal High) Range(ColumnDefinition column)
        {
            // Every kind other than Integer is bounded only by decimal's own limits.
            if (column.Kind != ColumnKind.Integer) return (decimal.MinValue, decimal.MaxValue);
            // Length is taken as a byte count: 1 gives -128..127 or 0..255, 2 and 4 their 16- and
            // 32-bit ranges. Any other length, 8 included, falls to the 64-bit limits, which
            // decimal can hold exactly.
            return column.Length switch
            {
                1 => column.Unsigned ? (0, 255) : (-128, 127),
                2 => column.Unsigned ? (0, 65535) : (-32768, 32767),
                4 => column.Unsigned ? (0, uint.MaxValue) : (int.MinValue, int.MaxValue),
                _ => column.Unsigned ? (0, ulong.MaxValue) : (long.MinValue, long.MaxValue),
            };
        }

        /// <summary>A cell's value as a decimal, or null where it holds no number
        /// or one outside the column's range.  Text is read with invariant digits;
        /// a double is read through its shortest round trip.</summary>
        public static decimal? Number(object? value, ColumnDefinition column)
        {
            // Only long, decimal, bool, double and string are read; any other type, an int
            // included, yields null. A FormatException or OverflowException from the parse also
            // ends as null.
            try
            {
                // A double goes through its "R" text, so 0.1 becomes 0.1m rather than its binary
                // expansion. The bound of 1e27 keeps the parsed value below decimal's maximum.
                // Text "  12.5 " is trimmed and read as 12.5, and true reads as 1.
                return value switch
                {
                    long v   => v,
                    decimal v => v,
                    bool v   => v ? 1 : 0,
                    double v when double.IsFinite(v) && Math.Abs(v) < 1e27
                        => decimal.Parse(v.ToString("R", CultureInfo.InvariantCulture),
                            NumberStyles.Float, CultureInfo.InvariantCulture),
                    string v when decimal.TryParse(v.Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var read) => read,
                    _ => (decimal?) null,
                } is { } number && Range(column) is var (low, high) && number >= low && number <= high
                    ? number : null;
            }
            catch ( Exception caught ) when ( caught is FormatException or OverflowException )
            {
                return null;
            }
        }

        /// <summary>
        /// Loads a value for editing. It must be called after the grid has created the control, as
        /// InitializeEditingControl does.
        /// </summary>
        public void Show(ColumnDefinition column, object? value)
        {
            // Setting DecimalPlaces, the range, Value and Text below all raise change events;
            // _filling keeps them from marking the cell dirty.
            _filling = true;
            var number = value is null ? null : Number(value, column);
            // Places are free for every kind but Integer and Float, and for a Float column whose
            // Scale is zero or less; a Float with scale 2 keeps 2 places.
            _free = column.Kind != ColumnKind.Integer && (
                column.Kind != ColumnKind.Float || column.Scale <= 0);
            // Free places come from the value's own scale: 12.50m shows 2 places and a null value
            // 0. The cap of 28 is the largest scale a decimal has.
            DecimalPlaces = column.Kind == ColumnKind.Integer ? 0
                : _free ? Math.Min(28, (int) (number?.Scale ?? 0))
                : Math.Min(28, column.Scale);
            (Minimum, Maximum) = Range(column);
            // Number already kept the value within range; the clamp covers the null case, where 0
            // stands in as the box's value.
            Value = Math.Clamp(number ?? 0, Minimum, Maximum);
            // A null value shows as blank text, which EditingControlFormattedValue returns as "",
            // so an empty cell stays empty.
            if (number is null) Text = "";
            _filling = false;
            // Cleared after loading so the grid sees no edit until the user changes something.
            EditingControlValueChanged = false;
        }

        /// <summary>Where decimals are free, the decimal places follow what was
        /// typed rather than a scale the column reported.</summary>
        protected override void ValidateEditText()
        {
            // The text is read in the current culture, as the box displays it. Typing "3.125" in a
            // free column sets 3 places before the base validation reformats the text, so the
            // third digit is not rounded away.
            if (_free && decimal.TryParse(Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var typed))
                DecimalPlaces = Math.Min(28, (int) typed.Scale);
            base.ValidateEditText();
        }

        // ---- IDataGridViewEditingControl --------------------------------------

        public System.Windows.Forms.DataGridView? EditingControlDataGridView { get; set; }
        /// <summary>
        /// Blank text goes back as "", so the cell can be cleared. Otherwise the typed text is
        /// first committed to Value, then given in invariant form: 1234.5 becomes "1234.5" whatever
        /// the culture's separator. The setter ignores what it is given, because values arrive only
        /// through Show.
        /// </summary>
        public object? EditingControlFormattedValue
        {
            get
            {
                if (Text.Trim().Length == 0) return "";
                ValidateEditText();
                return Value.ToString(CultureInfo.InvariantCulture);
            }
            [param: AllowNull]
            set { }
        }
        public int EditingControlRowIndex { get; set; }
        public bool EditingControlValueChanged { get; set; }
        public Cursor EditingPanelCursor => Cursors.Default;
        public bool RepositionEditingControlOnValueChange => false;

        /// <summary>
        /// The box takes the cell's font and colours, so it blends into the cell while editing.
        /// </summary>
        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            Font = dataGridViewCellStyle.Font;
            ForeColor = dataGridViewCellStyle.ForeColor;
            BackColor = dataGridViewCellStyle.BackColor;
        }

        /// <summary>
        /// Home, End and the arrows stay in the box: Up and Down step the value and Left and Right
        /// move the caret, rather than the grid moving cells. Any other key goes to the box only
        /// when the grid does not claim it.
        /// </summary>
        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            var key = keyData & Keys.KeyCode;
            return key is Keys.End or Keys.Home or Keys.Left or Keys.Up
                or Keys.Right or Keys.Down || !dataGridViewWantsInputKey;
        }

        public object? GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
            => EditingControlFormattedValue;

        /// <summary>
        /// With selectAll, the whole text is selected so typing replaces it.
        /// </summary>
        public void PrepareEditingControlForEdit(bool selectAll)
        {
            if (selectAll) Select(0, Text.Length);
        }

        /// <summary>
        /// Marks the edit as changed and tells the grid the current cell is dirty, except while
        /// Show is loading.
        /// </summary>
        private void Dirty()
        {
            if (!_filling)
            {
                EditingControlValueChanged = true;
                EditingControlDataGridView?.NotifyCurrentCellDirty(true);
            }
        }

        /// <summary>
        /// Text is watched as well as Value, because typing changes Text before validation commits
        /// it to Value.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Dirty(); }
        protected override void OnValueChanged(EventArgs e) { base.OnValueChanged(e); Dirty(); }
    }

    /// <summary>
    /// Date, time and moment where the table has them: a picker formatted for the
    /// column's kind, spinning for a time of day, with a check box where the
    /// column takes null.</summary>
    internal sealed class DateEditing : DateTimePicker, IDataGridViewEditingControl
    {
        /// <summary>
        /// The column kind given to the latest Show.
        /// </summary>
        private ColumnKind _kind;
        private bool _filling;
        
        /// <summary>What a cell's value means as a moment: a date at midnight, a
        /// date and time as it is, a time of day on 2000-01-01, and text as the
        /// table's parser reads it; null where it is none of these or lies
        /// outside what the picker can show.</summary>
        public static DateTime? Moment(object? value, ColumnDefinition column)
        {
            // A FormatException raised while reading the value, including inside the nested call
            // for text, is turned into null.
            try
            {
                // A DateOnly becomes midnight of that day. A TimeSpan from zero up to, but not
                // including, one day is placed on 2000-01-01, so 13:05 gives 2000-01-01 13:05,
                // while a negative or longer span gives null. Text goes through TableEdit.Parse,
                // and only a non-string result is read again.
                var found = value switch
                {
                    DateOnly day => day.ToDateTime(TimeOnly.MinValue),
                    DateTime then => then,
                    TimeSpan clock when clock >= TimeSpan.Zero && clock < TimeSpan.FromDays(1)
                        => new DateTime(2000, 1, 1) + clock,
                    string text when text.Trim().Length > 0 =>
                        TableEdit.Parse(text, column) is not string and var parsed ? Moment(parsed, column) : null,
                    _ => (DateTime?) null,
                };
                // MinimumDateTime and MaximumDateTime are the picker's own limits; assigning Value
                // outside them throws, so such moments read as null.
                return found is { } moment && moment >= MinimumDateTime && moment <= MaximumDateTime
                    ? moment : null;
            }
            catch ( FormatException )
            {
                return null;
            }
        }

        /// <summary>
        /// Loads a value for editing: it sets the format for the kind, the spinner and check box,
        /// then the value.
        /// </summary>
        public void Show(ColumnDefinition column, object? value)
        {
            _filling   = true;
            _kind      = column.Kind;
            Format     = DateTimePickerFormat.Custom;
            CustomFormat = _kind switch
            {
                ColumnKind.Date => "yyyy-MM-dd",
                ColumnKind.Time => "HH:mm:ss",
                _ => "yyyy-MM-dd HH:mm:ss",
            };
            // A time of day is edited with up/down spinning instead of a calendar drop-down.
            ShowUpDown = _kind == ColumnKind.Time;
            ShowCheckBox = column.Nullable;
            var moment = value is null ? null : Moment(value, column);
            // When there is no readable moment, a time starts at midnight, a date at today and
            // anything else at the present moment.
            Value   = moment ?? (_kind == ColumnKind.Time ? new DateTime(2000, 1, 1)
                : _kind == ColumnKind.Date ? DateTime.Today : DateTime.Now);
            // The box is unchecked only when the value is null in a nullable column. An unreadable
            // non-null value stays checked, showing its default. ShowCheckBox was set above, so
            // Checked has meaning here.
            Checked = value is not null || !column.Nullable;
            _filling            = false;
            EditingControlValueChanged = false;
        }

        // ---- IDataGridViewEditingControl --------------------------------------

        public System.Windows.Forms.DataGridView? EditingControlDataGridView { get; set; }
        public object? EditingControlFormattedValue
        {
            // An unchecked box goes back as "", which clears the cell. Otherwise the value uses
            // the same custom format in invariant form, so a time gives text such as "13:05:09".
            get => ShowCheckBox && !Checked ? ""
                : Value.ToString(CustomFormat, CultureInfo.InvariantCulture);
            [param: AllowNull]
            set { }
        }
        public int EditingControlRowIndex { get; set; }
        public bool EditingControlValueChanged { get; set; }
        public Cursor EditingPanelCursor => Cursors.Default;
        public bool RepositionEditingControlOnValueChange => false;

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            Font = dataGridViewCellStyle.Font;
            CalendarForeColor = dataGridViewCellStyle.ForeColor;
            CalendarMonthBackground = dataGridViewCellStyle.BackColor;
        }

        /// <summary>
        /// The page, Home, End and arrow keys stay with the picker, which uses them to move within
        /// and change its fields. Any other key goes to the picker only when the grid does not
        /// claim it.
        /// </summary>
        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            var key = keyData & Keys.KeyCode;
            return key is Keys.PageUp or Keys.PageDown or Keys.End or Keys.Home
                or Keys.Left or Keys.Up or Keys.Right or Keys.Down || !dataGridViewWantsInputKey;
        }

        public object? GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
            => EditingControlFormattedValue;

        /// <summary>
        /// Nothing is prepared; the picker has no text selection to set.
        /// </summary>
        public void PrepareEditingControlForEdit(bool selectAll) { }

        /// <summary>
        /// Only changes made after Show mark the cell dirty and tell the grid.
        /// </summary>
        protected override void OnValueChanged(EventArgs eventargs)
        {
            base.OnValueChanged(eventargs);
            if (!_filling)
            {
                EditingControlValueChanged = true;
                EditingControlDataGridView?.NotifyCurrentCellDirty(true);
            }
        }
    }

    /// <summary>
    /// The dialog behind a long text cell's "..." button: the whole value in a
    /// resizable multi-line box, read-only where the cell is.
    /// </summary>
    internal sealed class TextValueDialog : Form
    {
        private readonly TextBox _box;

        public TextValueDialog(string column, string text, bool readOnly)
        {
            // The box accepts Enter and Tab as text and does not wrap, with a fixed-width font, so
            // the text keeps its lines and columns.
            this._box = new()
            {
                Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font      = new Font("Consolas", 10f),
            };
            Ui.BeginInit(this, column, 620, 420, true);
            this._box.SetBounds(12, 12, 596, 356);
            // Breaks are first collapsed to "\n" and then all written as "\r\n", so "a\r\nb\nc"
            // shows three lines. Doing it in this order avoids turning "\r\n" into "\r\r\n".
            this._box.Text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);
            this._box.ReadOnly = readOnly;
            // A read-only dialog has one Close button, which cancels; an editable one has OK
            // beside a Cancel button.
            var accept = new Button
            {
                Text = readOnly ? "Close" : "OK", DialogResult = readOnly ? DialogResult.Cancel : DialogResult.OK,
                Location = new Point(readOnly ? 518 : 422, 380), Size = new Size(90, 28),
            };
            this.Controls.Add(this._box);
            this.Controls.Add(accept);
            if ( !readOnly )
            {
                var cancel = new Button
                {
                    Text = "Cancel", DialogResult = DialogResult.Cancel,
                    Location = new Point(518, 380), Size = new Size(90, 28),
                };
                this.Controls.Add(cancel);
                // CancelButton lets Escape close the dialog without OK; in the read-only case the
                // single Close button fills that role.
                CancelButton = cancel;
            }
            else CancelButton = accept;
            Ui.EndInit(this);
            // Leaves the caret at the start with nothing selected.
            this._box.Select(0, 0);
        }

        /// <summary>The box's text; with <paramref name="windowsLines"/> each break
        /// goes back as the record's carriage return and line feed.</summary>
        public string Value(bool windowsLines)
            => windowsLines ? this._box.Text : this._box.Text.Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// A details panel: a title, a kind, where the object lives and its facts,
    /// each label above its value, scrolling when they outgrow the panel, with a
    /// context menu that copies what it says.</summary>
    internal sealed class InfoPanel : Panel
    {
        public InfoPanel()
        {
            AutoScroll = true;
            BackColor  = Ui.Surface;
            _body = new Body(this);
            Controls.Add(_body);
            var menu = new ContextMenuStrip();
            
            // Copies the panel's Text. An empty text is replaced by a space, because
            // Clipboard.SetText rejects an empty string. An ExternalException, raised when the
            // clipboard cannot be opened, leaves the copy undone.
            menu.Items.Add("Copy", null, ( _, _ ) =>
            {
                try
                {
                    Clipboard.SetText(Text.Length > 0 ? Text : " ");
                }
                catch ( ExternalException )
                {
                }
            });
            
            // The menu sits on the body, which covers the panel, so a right click anywhere finds
            // it; the body disposes it.
            _body.ContextMenuStrip = menu;
        }

        private readonly Body _body;

        /// <summary>The panel's non-empty lines, one fact per line as "label: value".</summary>
        public override string Text
        {
            // Joins title, kind, location lines and "label: value" facts with CRLF, leaving out
            // empty lines and the note. A fact "Rows" of 1200 gives "Rows: 1,200" in a culture
            // that groups with commas. The setter is ignored.
            get => string.Join("\r\n",
                new[] { _body.Title, _body.Kind }
                .Concat(_body.Where)
                .Concat(_body.Facts.Select(fact => fact.Label + ": " + Shown(fact)))
                .Where(line => line.Length > 0));
            [param: AllowNull]
            set { }
        }

        /// <summary>Fills the panel with a title, a kind, the lines saying where
        /// the object is, its facts and an optional note.</summary>
        public void Tell(string title, string kind, IReadOnlyList<string> where,
            IReadOnlyList<TableFact> facts, string note = "")
        {
            (_body.Title, _body.Kind, _body.Where, _body.Facts, _body.Note)
                = (title, kind, where, facts, note);
            // The new content changes the body's height, so it is measured again and repainted.
            _body.Fit();
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // _body is null while this runs before the constructor has assigned it, which the null
            // check allows for.
            _body?.Fit();
        }

        /// <summary>What one fact's value looks like: a byte count as a size
        /// beside its thousands-separated count, other counts separated, and
        /// moments in a fixed format.</summary>
        private static string Shown(TableFact fact) => fact.Value switch
        {
            long bytes when fact.Bytes =>
                ConsoleText.Size(bytes) + "  (" + bytes.ToString("N0", CultureInfo.CurrentCulture) + ")",
            long count => count.ToString("N0", CultureInfo.CurrentCulture),
            DateTime moment => moment.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            DateTimeOffset moment => moment.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
            // Long text is cut to 6000 characters.
            string text when text.Length > 6000 => text[..6000] + "...",
            string text => text,
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            null => "--",
            #pragma warning disable CA1305
            var value => value.ToString() ?? "",
            #pragma warning restore CA1305
        };

        /// <summary>
        /// The owner-drawn content. Its height is set to what the lines need, so the panel's
        /// AutoScroll can scroll it.
        /// </summary>
        private sealed class Body : Control
        {
            private readonly InfoPanel _owner;
            /// <summary>
            /// Title font, disposed with the body.
            /// </summary>
            private readonly Font _title = new(Ui.BaseFont.FontFamily, 11f, FontStyle.Bold);

            public string Title { get; set; } = "";
            public string Kind { get; set; } = "";
            public IReadOnlyList<string> Where { get; set; } = Array.Empty<string>();
            public IReadOnlyList<TableFact> Facts { get; set; } = Array.Empty<TableFact>();
            public string Note { get; set; } = "";

            public Body(InfoPanel owner)
            {
                _owner = owner;
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            }

            /// <summary>
            /// Text wraps at words, and NoPrefix shows "&amp;" as itself instead of as an underline
            /// mark.
            /// </summary>
            private const TextFormatFlags Wrapped = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
                | TextFormatFlags.TextBoxControl;

            /// <summary>
            /// Each line carries its own font, colour and gap above it. The first location line
            /// gets 14 pixels and later ones 3; each fact label gets 14 and its value 3, at the
            /// scale Ui.Px gives.
            /// </summary>
            private IEnumerable<(string Text, Font Font, Color Color, int GapBefore)> Lines()
            {
                yield return (Title, _title, SystemColors.ControlText, Ui.Px(12));
                yield return (Kind, Ui.BaseFont, Ui.Muted, Ui.Px(2));
                var first = true;
                foreach (var place in Where)
                {
                    yield return (place, Ui.BaseFont, SystemColors.ControlText, Ui.Px(first ? 14 : 3));
                    first = false;
                }
                foreach (var fact in Facts)
                {
                    yield return (fact.Label, Ui.BaseFont, Ui.Muted, Ui.Px(14));
                    yield return (Shown(fact), Ui.BaseFont, SystemColors.ControlText, Ui.Px(3));
                }
                if (Note.Length > 0) yield return (Note, Ui.BaseFont, Ui.Muted, Ui.Px(14));
            }

            /// <summary>
            /// Measures and, when given a Graphics, also draws, so Fit and OnPaint wrap the same
            /// way. Text is inset 12 pixels on each side, with at least 60 pixels of width. The
            /// return is the total height plus a 12-pixel bottom margin.
            /// </summary>
            private int Walk(Graphics? graphics, int width)
            {
                var y = 0;
                var area = new Size(Math.Max(Ui.Px(60), width - Ui.Px(24)), int.MaxValue);
                foreach (var (text, font, color, gap) in Lines())
                {
                    // An empty line is skipped along with its gap, so an empty kind or note leaves
                    // no space.
                    if (text.Length == 0) continue;
                    y += gap;
                    var h = TextRenderer.MeasureText(text, font, area, Wrapped);
                    if (graphics is not null)
                        TextRenderer.DrawText(graphics, text, font,
                            new Rectangle(Ui.Px(12), y, area.Width, h.Height), color, Wrapped);
                    y += h.Height;
                }
                return y + Ui.Px(12);
            }

            /// <summary>
            /// Measures at the panel's width first. When the text is too tall and no scroll bar
            /// shows yet, it measures again without the scroll bar's width, since the bar will
            /// narrow the text and may wrap more lines.
            /// </summary>
            public void Fit()
            {
                var width = _owner.ClientSize.Width;
                var height = Walk(null, width);
                if (height > _owner.ClientSize.Height && !_owner.VerticalScroll.Visible)
                    height = Walk(null, width - SystemInformation.VerticalScrollBarWidth);
                // The body is placed at AutoScrollPosition, which is negative while scrolled, so
                // refitting keeps the current scroll offset.
                Bounds = new Rectangle(_owner.AutoScrollPosition.X, _owner.AutoScrollPosition.Y,
                    Math.Max(Ui.Px(60), _owner.ClientSize.Width), height);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // User painting skips the background erase, so the surface is cleared before the
                // lines are drawn.
                e.Graphics.Clear(Ui.Surface);
                Walk(e.Graphics, Width);
            }

            protected override void Dispose(bool disposing)
            {
                // Frees the title font and the copy menu along with the body.
                if (disposing)
                {
                    this._title.Dispose();
                    ContextMenuStrip?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
