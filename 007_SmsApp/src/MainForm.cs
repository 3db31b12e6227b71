/*
 * Builds the whole window in the constructor, then keeps it in step with the services: change
 * events from the messages, blocking, contacts, accounts, license and sync are posted to the
 * window's thread and mostly end in ShowAll. ShowAll rebuilds the conversation list, and through
 * ShowConversation and ShowCompose it also rebuilds the right-hand side. Drafts, chosen pictures
 * and the not yet kept new conversation live only in this form, keyed by the list entry's Key, and
 * they feed sending, closing and the restart checks through Unsent. Sending, deleting at Twilio
 * and fetching pictures go through the sync service asynchronously. Updates are wired apart in
 * WireUpdates, and a restart onto a new version is done by closing the window with StartAgain set.
 */
using System.Runtime.InteropServices;
using Sms.Accounts;
using Sms.Blocking;
using Sms.Licensing;
using Sms.Messages;
using Sms.Phones;
using Sms.Syncing;
using Sms.Twilio;
using Sms.Updating;
using Welradex.About;
using Welradex.Licensing;

namespace Sms.App;

/// <summary>
/// The main window: conversations on the left and the chosen one on the right,
/// with a box for the message and a Send button. Twilio is asked again through
/// the sync, or by hand (Check now, and F5); a status bar and a tray icon say
/// what happened.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Every store, setting, log, sync, license and update service is reached through this object.
    /// On close the form stops the sync but does not dispose the services.
    /// </summary>
    private readonly AppServices _services;

    // Menu and toolbar.
    private readonly MenuStrip _menu;
    private readonly Panel _toolbar;
    private readonly Button _new;
    /// <summary>
    /// Items are either the plain string "All numbers" or a NewMessageDialog.LineItem. Only a
    /// LineItem yields a number, so the string stands for no filter at all.
    /// </summary>
    private readonly ComboBox _numberFilter;
    private readonly TextBox _search;
    private readonly Button _syncNow;

    // The conversations.
    private readonly SplitContainer _split;
    /// <summary>
    /// Many methods branch on _blockedView.Checked: it decides which messages are listed, whether
    /// the compose box shows, and whether the block button blocks or lets through.
    /// </summary>
    private readonly RadioButton _conversationsView, _blockedView;
    private readonly ConversationList _list;

    // The header of the right side.
    private readonly Panel _header;
    private readonly Label _title, _subtitle;
    private readonly Button _nameButton, _blockButton, _deleteButton;

    // The conversation and what is to be said next.
    private readonly ThreadView _thread;
    private readonly Panel _compose;
    /// <summary>
    /// Its Pasting callback is set to PastePictures in BuildRight, so Ctrl+V inside the box can
    /// take clipboard pictures before text.
    /// </summary>
    private readonly ComposeBox _text;
    private readonly Label _count, _from;
    private readonly Button _send;
    private readonly Label _notice;

    // Status bar; tray menu.
    private readonly StatusStrip _status;
    private readonly ToolStripStatusLabel _state;
    private readonly ToolStripStatusLabel _license, _updateNote, _updateLink;
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Built in BuildThreadMenu; OpenNow reads its Visible flag to tell whether a restart would
    /// close an open menu.
    /// </summary>
    private readonly ContextMenuStrip _threadMenu;

    // The list is redrawn 150ms after the last change; the state line is
    // said again every 30 seconds; the license's scheduled check runs every
    // 15 minutes; the note of an update goes after a minute.
    private readonly System.Windows.Forms.Timer _refresh;
    private readonly System.Windows.Forms.Timer _clock;
    private readonly System.Windows.Forms.Timer _licenseCheck;
    private readonly System.Windows.Forms.Timer _updateNoteGoes;

    /// <summary>What has been typed but not sent, kept for as long as the program runs.</summary>
    private readonly Dictionary<string, string> _drafts = new();

    /// <summary>
    /// Pictures chosen for the next message, per conversation: a message
    /// takes 10 pictures at most.
    /// </summary>
    private readonly Dictionary<string, List<Attachment>> _attached = new();
    private readonly Button _addPicture;
    private readonly FlowLayoutPanel _strip;

    /// <summary>Messages Twilio was asked about and has no pictures of.</summary>
    private readonly HashSet<string> _noMedia = new(StringComparer.Ordinal);

    /// <summary>
    /// The entry on the right, or null when nothing is shown. Its Key indexes _drafts and
    /// _attached, so every draft and picture operation follows this field.
    /// </summary>
    private ListEntry? _shown;

    /// <summary>A new message's destination before it has any of its own messages.</summary>
    private ListEntry? _newConversation;

    /// <summary>
    /// Set by Notify to the last arrival's line and party joined by a bar. Clicking the balloon
    /// passes it to ShowAll as the key of the entry to select.
    /// </summary>
    private string? _notified;
    /// <summary>
    /// _exiting is set only by ExitProgram, so that closing neither hides to the tray nor asks
    /// about unsent messages. _sending makes a second SendAsync return at once while one is in
    /// flight.
    /// </summary>
    private bool _exiting, _sending;

    /// <summary>What the link beside the update note does.</summary>
    private Action? _updateChoice;

    /// <summary>A restart was chosen on About, and waits for About to close.</summary>
    private bool _restartAfterAbout;

    /// <summary>Whether the program looks for updates by itself.</summary>
    public bool KeepsUpToDate { get; init; }

    /// <summary>
    /// Set while the window closes to start the program again on a new
    /// version; closing then does not go to the tray (OnFormClosing).
    /// </summary>
    public bool StartAgain { get; private set; }

    /// <summary>
    /// Creates every control first, then sizes the form, builds each area, adds the top-level
    /// controls, and finally subscribes to the services. Subscribing last means no change event can
    /// reach a control that does not exist yet.
    /// </summary>
    public MainForm(AppServices services)
    {
        _services = services;

        // --- Menu -------------------------------------------------------
        _menu = new MenuStrip();

        _new = new Button { Text = "&New message", AutoSize = true };
        _numberFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _search = new TextBox { PlaceholderText = "Search names and numbers" };
        _syncNow = new Button { Text = "Check now", AutoSize = true };
        _toolbar = new Panel { Dock = DockStyle.Top };

        _split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        _conversationsView = new RadioButton { Text = "Conversations", Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter, Checked = true, FlatStyle = FlatStyle.Flat };
        _blockedView = new RadioButton { Text = "Blocked", Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat };
        _list = new ConversationList { Dock = DockStyle.Fill };

        _header = new Panel { Dock = DockStyle.Top };
        _title = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
        _subtitle = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
        _nameButton = new Button { Text = "Name...", AutoSize = true };
        _blockButton = new Button { Text = "Block", AutoSize = true };
        _deleteButton = new Button { Text = "Delete...", AutoSize = true };

        _thread = new ThreadView { Dock = DockStyle.Fill };

        _compose = new Panel { Dock = DockStyle.Bottom };
        _text = new ComposeBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle };
        _count = new Label { AutoSize = true };
        _from = new Label { AutoSize = true, UseMnemonic = false };
        _send = new Button { Text = "&Send" };
        _notice = new Label { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Visible = false, UseMnemonic = false };

        _status = new StatusStrip { SizingGrip = true };
        _state = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _license = new ToolStripStatusLabel { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        _tray = new NotifyIcon();
        _threadMenu = new ContextMenuStrip();

        _refresh = new System.Windows.Forms.Timer { Interval = 150 };
        _clock = new System.Windows.Forms.Timer { Interval = 30000 };
        _licenseCheck = new System.Windows.Forms.Timer { Interval = 15 * 60 * 1000 };

        _addPicture = new Button { Text = "&Picture..." };
        _strip = new FlowLayoutPanel { WrapContents = false, AutoScroll = true };
        _updateNote = new ToolStripStatusLabel { Visible = false };
        _updateLink = new ToolStripStatusLabel { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false };
        _updateNoteGoes = new System.Windows.Forms.Timer { Interval = 60000 };

        // --- Form -------------------------------------------------------
        SuspendLayout();
        // The sizes set in code are 96-dpi values, and Dpi scaling enlarges them on denser
        // screens; for example, the 1080×700 client size becomes 1620×1050 at 144 dpi.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Ui.BaseFont;
        Text = "Welradex SMS";
        Icon = Ui.AppIcon;
        ClientSize = new Size(1080, 700);
        MinimumSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form see key events before the focused control does.
        KeyPreview = true;

        BuildMenu();
        BuildToolbar();
        BuildLeft();
        BuildRight();
        BuildStatus();
        BuildTray();

        // Docking is laid out from the last control added back to the first. So the status strip
        // takes the bottom, the menu the top, the toolbar goes under the menu, and the split,
        // added first, fills what is left.
        Controls.Add(_split);
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        Controls.Add(_status);
        MainMenuStrip = _menu;
        ResumeLayout(false);
        PerformLayout();
        // Runs after layout and before the window is shown, so the saved splitter width and bounds
        // are applied to the finished controls and StartPosition can still be changed to Manual.
        RestorePlacement();
        // Must follow BuildStatus, because it inserts the update labels in front of the license
        // label.
        WireUpdates();

        // The timer is used one shot at a time: each tick stops it before redrawing, and Later
        // restarts it on every change, so a burst of changes gives a single ShowAll.
        _refresh.Tick += (_, _) => { _refresh.Stop(); ShowAll(); };
        _clock.Tick += (_, _) => ShowState();
        _licenseCheck.Tick += async (_, _) => await _services.License.RunScheduledAsync();

        // These stores' Changed events go through Later, which posts to the window's thread and
        // collapses bursts into one redraw.
        _services.Messages.Changed += Later;
        _services.Blocking.Changed += Later;
        _services.Contacts.Changed += Later;
        // Account and license changes redraw at once rather than after the delay, because they
        // also refill the number box or relabel the license before the list is drawn.
        _services.Accounts.Changed += () => Ui.Post(this, () =>
        {
            FillNumbers();
            ShowAll();
        });
        _services.License.Changed += () => Ui.Post(this, () =>
        {
            ShowLicenseState();
            ShowAll();
        });

        // A sync report is handled on the window's thread: the state line is updated, and a
        // balloon is shown for arrivals.
        _services.Sync.Synced += report => Ui.Post(this, () => Synced(report));

        // Runs once the window first appears. The list is filled before the sync starts, so the
        // first report has something to update.
        Shown += async (_, _) =>
        {
            FillNumbers();
            ShowAll();
            ShowLicenseState();

            _services.Sync.Start();
            _clock.Start();
            _licenseCheck.Start();

            // Without an account, setting one up comes first.
            if (_services.Accounts.Account is null && !Dialogs.Headless)
                OpenAccount();

            // OpenAccount is modal, so this scheduled license check waits until any account dialog
            // above it has closed.
            await _services.License.RunScheduledAsync();
        };
    }

    // ----- Menus ----------------------------------------------------

    private void BuildMenu()
    {
        var file = new ToolStripMenuItem("&File");
        // The shortcut keys given to Item work from anywhere in the window, including while focus
        // is in the compose box.
        file.DropDownItems.Add(Item("&New message", (_, _) => NewMessage(), Keys.Control | Keys.N));
        file.DropDownItems.Add(Item("&Check Twilio now", (_, _) => CheckNow(), Keys.F5));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("&Twilio account...", (_, _) => OpenAccount()));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", (_, _) => ExitProgram()));

        var edit = new ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(Item("&Find", (_, _) => _search.Focus(), Keys.Control | Keys.F));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("&Preferences...", (_, _) => OpenPreferences()));

        var messages = new ToolStripMenuItem("&Messages");
        messages.DropDownItems.Add(Item("&Name this number...", (_, _) => NameParty()));
        messages.DropDownItems.Add(Item("&Block this sender", (_, _) => BlockParty(), Keys.Control | Keys.B));
        messages.DropDownItems.Add(Item("&Mark everything read", (_, _) => MarkAllRead()));
        messages.DropDownItems.Add(new ToolStripSeparator());
        messages.DropDownItems.Add(Item("&Delete the conversation from this computer...", (_, _) => DeleteShown()));

        var blocking = new ToolStripMenuItem("&Blocking");
        // Checking a view's radio button fires its CheckedChanged handler, which clears the shown
        // conversation and redraws; these items therefore need nothing more.
        blocking.DropDownItems.Add(Item("Blocked &messages", (_, _) => _blockedView.Checked = true, Keys.Control | Keys.Shift | Keys.M));
        blocking.DropDownItems.Add(Item("&Conversations", (_, _) => _conversationsView.Checked = true, Keys.Control | Keys.Shift | Keys.C));
        blocking.DropDownItems.Add(new ToolStripSeparator());
        // The number is the page of BlockingDialog to open on; Block by country passes 2.
        blocking.DropDownItems.Add(Item("Blocked &senders and countries...", (_, _) => OpenBlocking(0), Keys.Control | Keys.Shift | Keys.B));
        blocking.DropDownItems.Add(Item("Block by c&ountry...", (_, _) => OpenBlocking(2)));
        blocking.DropDownItems.Add(Item("Block a &number...", (_, _) => BlockNumber()));

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("&Manual", (_, _) => Ui.Open("https://docs.example/sms/docs"), Keys.F1));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(Item("License &agreement", (_, _) => ShowText(LicenseAgreement.Text)));
        help.DropDownItems.Add(Item("&Third-party notices", (_, _) => ShowText(LicenseAgreement.ThirdParty)));
        help.DropDownItems.Add(Item("Open the &data folder", (_, _) => Ui.Open(_services.Directory)));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(Item("A&bout Welradex SMS", (_, _) => ShowAbout()));

        _menu.Items.AddRange([file, edit, messages, blocking, help]);
    }

    /// <summary>
    /// ShortcutKeys is set only when a key is given, so items without one keep no shortcut.
    /// </summary>
    private static ToolStripMenuItem Item(string text, EventHandler click, Keys keys = Keys.None)
    {
        var item = new ToolStripMenuItem(text, null, click);
        if (keys != Keys.None) item.ShortcutKeys = keys;
        return item;
    }

    // ----- The box above the conversations ----------------------------

    private void BuildToolbar()
    {
        _toolbar.Height = 42;
        _toolbar.Padding = new Padding(8, 7, 8, 5);

        // Fills whatever _syncNow, docked right and added after it, leaves free; the later control
        // is docked first.
        var left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };

        _new.AutoSize = false;
        _new.Size = new Size(116, 28);
        _new.Margin = new Padding(0, 0, 10, 0);
        _new.Click += (_, _) => NewMessage();

        _numberFilter.Width = 200;
        _numberFilter.Margin = new Padding(0, 3, 10, 0);
        // This also runs when FillNumbers sets SelectedItem. Comparing with the saved ShowNumber
        // keeps a refill from saving the settings again, and "All numbers" is saved as an empty
        // string.
        _numberFilter.SelectedIndexChanged += (_, _) =>
        {
            string number = (_numberFilter.SelectedItem as NewMessageDialog.LineItem)?.Number ?? "";
            if (number != _services.Settings.ShowNumber)
                _services.Save(_services.Settings with { ShowNumber = number });
            ShowAll();
        };

        _search.Width = 240;
        _search.Margin = new Padding(0, 3, 10, 0);
        _search.TextChanged += (_, _) => ShowAll();
        // Escape clears the search, and the TextChanged handler then redraws the full list; Down
        // moves into the list, so the keyboard can go from search to conversations.
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) _search.Clear();
            else if (e.KeyCode == Keys.Down) _list.Focus();
        };

        _syncNow.AutoSize = false;
        _syncNow.Size = new Size(100, 28);
        _syncNow.Dock = DockStyle.Right;
        _syncNow.Click += (_, _) => CheckNow();

        left.Controls.AddRange([_new, _numberFilter, _search]);

        _toolbar.Controls.Add(left);
        _toolbar.Controls.Add(_syncNow);
    }

    // ----- Left -----------------------------------------------------

    private void BuildLeft()
    {
        // Two equal columns hold the Conversations and Blocked buttons; they are radio buttons
        // drawn as buttons, so only one can be checked.
        var views = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 34,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(6, 2, 6, 4),
        };
        views.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        views.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        foreach (var view in new[] { _conversationsView, _blockedView })
        {
            view.Dock = DockStyle.Fill;
            view.Margin = new Padding(2, 0, 2, 0);
            view.FlatAppearance.BorderColor = Ui.Border;
            view.FlatAppearance.CheckedBackColor = Ui.Selected;
            // Both buttons raise CheckedChanged on a switch, one as it unchecks and one as it
            // checks. The Checked test makes only the newly checked one clear _shown and redraw,
            // once.
            view.CheckedChanged += (_, _) =>
            {
                if (view.Checked)
                {
                    _shown = null;
                    ShowAll();
                }
            };
            views.Controls.Add(view);
        }

        // A selection made by the user scrolls the thread to its newest message; redraws from
        // ShowAll pass false instead.
        _list.SelectedIndexChanged += (_, _) =>
        {
            ShowConversation(_list.Current, true);
        };
        // Enter moves to the compose box and is marked handled, so the list does not act on it;
        // Delete opens the delete confirmation for the selected conversation.
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                _text.Focus();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete) DeleteShown();
        };

        var listMenu = new ContextMenuStrip();
        listMenu.Items.Add("Name this number...", null, (_, _) => NameParty());
        listMenu.Items.Add("Block this sender", null, (_, _) => BlockParty());
        listMenu.Items.Add("Copy the number", null, (_, _) => CopyParty());
        listMenu.Items.Add(new ToolStripSeparator());
        listMenu.Items.Add("Delete from this computer...", null, (_, _) => DeleteShown());
        // The row under the cursor is selected before the menu opens, so its items act on that
        // conversation through _shown. A right click on empty space opens no menu. Items[1] is the
        // block item, renamed for the blocked view.
        listMenu.Opening += (_, e) =>
        {
            int index = _list.IndexFromPoint(_list.PointToClient(Cursor.Position));
            if (index < 0)
            {
                e.Cancel = true;
                return;
            }
            _list.SelectedIndex = index;
            listMenu.Items[1].Text = _blockedView.Checked ? "Unblock this sender" : "Block this sender";
        };
        _list.ContextMenuStrip = listMenu;

        // The list is added before the views bar, so the bar docks to the top first and the list
        // fills the rest.
        _split.Panel1.Controls.Add(_list);
        _split.Panel1.Controls.Add(views);
    }

    // ----- Right ----------------------------------------------------

    private void BuildRight()
    {
        _header.Height = 58;
        _header.BackColor = Ui.Surface;
        _title.Font = new Font(Ui.BaseFont.FontFamily, 12f, FontStyle.Bold);
        _title.Dock = DockStyle.Top;
        _title.Height = 26;
        _subtitle.ForeColor = Ui.Muted;
        _subtitle.Dock = DockStyle.Top;
        _subtitle.Height = 20;
        _subtitle.Padding = new Padding(1, 0, 0, 0);

        // Both labels dock to the top, and _title, added last, is docked first; the title
        // therefore sits above the subtitle.
        var titles = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 7, 8, 0) };
        titles.Controls.Add(_subtitle);
        titles.Controls.Add(_title);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(0, 14, 8, 0),
        };
        // Each button gets the same size and spacing, and a click runs the action paired with it,
        // whichever conversation is shown at that moment.
        foreach ((Button button, Action click) in new (Button, Action)[]
        {
            (_nameButton, NameParty), (_blockButton, BlockParty), (_deleteButton, DeleteShown)
        })
        {
            button.AutoSize = false;
            button.Size = new Size(84, 28);
            button.Margin = new Padding(0, 0, 6, 0);
            button.Click += (_, _) => click();
            buttons.Controls.Add(button);
        }

        _header.Controls.Add(titles);
        _header.Controls.Add(buttons);

        // 110 is the height without pictures; ShowAttached switches it to 186 while the picture
        // strip is visible.
        _compose.Height = 110;
        _compose.Padding = new Padding(12, 8, 12, 8);
        _compose.BackColor = Ui.Surface;
        _text.Font = new Font(Ui.BaseFont.FontFamily, 10f);
        _text.Location = new Point(12, 28);
        _text.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _from.Location = new Point(12, 7);
        _from.ForeColor = Ui.Muted;
        _count.ForeColor = Ui.Muted;
        _count.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _send.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _send.Size = new Size(88, 30);
        _addPicture.Size = new Size(88, 30);
        _addPicture.Click += (_, _) => ChoosePictures();
        // PastePictures returns true only when the clipboard held pictures; otherwise the box
        // pastes text as usual.
        _text.Pasting = PastePictures;
        new ToolTip().SetToolTip(_addPicture, "Send pictures with the message (an MMS). Pictures can also be pasted (Ctrl+V) or dropped here.");
        _strip.Visible = false;
        _compose.Controls.AddRange([_from, _count, _strip, _text, _addPicture, _send]);
        // Places the children by hand, from the bottom right: Send in the corner, Picture above
        // it, then the strip if visible, and the text box below that down to the bottom. Taking
        // Ui.Px as 1:1, a 110-high panel puts Send's top at 110−30−10=70 and the text at 28 with
        // height 72. At 186 with the strip, the text starts at 28+70+6=104, again with height 72.
        _compose.Layout += (_, _) =>
        {
            int right = _compose.ClientSize.Width;
            _send.Location = new Point(right - _send.Width - Ui.Px(12), _compose.ClientSize.Height - _send.Height - Ui.Px(10));
            _addPicture.Location = new Point(_send.Left, _send.Top - _addPicture.Height - Ui.Px(6));
            int top = Ui.Px(28);
            if (_strip.Visible)
            {
                _strip.Location = new Point(Ui.Px(12), top);
                _strip.Size = new Size(_send.Left - Ui.Px(22), Ui.Px(70));
                top += _strip.Height + Ui.Px(6);
            }
            _text.Location = new Point(Ui.Px(12), top);
            _text.Size = new Size(_send.Left - Ui.Px(22), _compose.ClientSize.Height - top - Ui.Px(10));
            _count.Location = new Point(right - _count.Width - Ui.Px(12), Ui.Px(7));
        };

        // Both the panel and the text box accept drops, so files can be dropped anywhere in the
        // compose area.
        _compose.AllowDrop = _text.AllowDrop = true;
        foreach (Control box in new Control[] { _compose, _text })
        {
            // The copy cursor shows when at least one dropped file is sendable. The drop itself
            // filters again, so only sendable files reach AddPictures.
            box.DragEnter += (_, e) => e.Effect = e.Data?.GetData(DataFormats.FileDrop) is string[] dropped && dropped.Any(Pictures.CanSend)
                ? DragDropEffects.Copy : DragDropEffects.None;
            box.DragDrop += (_, e) =>
            {
                if (e.Data?.GetData(DataFormats.FileDrop) is string[] dropped)
                    AddPictures(dropped.Where(Pictures.CanSend));
            };
        }
        // Keeps the shown conversation's draft current on every edit, and removes it when the box
        // is emptied, so Unsent does not count an empty box.
        _text.TextChanged += (_, _) =>
        {
            ShowCount();
            if (_shown is not null)
            {
                if (_text.Text.Length > 0) _drafts[_shown.Key] = _text.Text;
                else _drafts.Remove(_shown.Key);
            }
        };
        // Enter alone sends. Shift+Enter falls through to the box's own newline, since
        // AcceptsReturn is set. Ctrl+Enter inserts a newline by hand. SuppressKeyPress stops the
        // Enter character from also reaching the box.
        _text.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift && !e.Control)
            {
                e.SuppressKeyPress = true;
                await SendAsync();
            }
            else if (e.KeyCode == Keys.Enter && e.Control)
            {
                e.SuppressKeyPress = true;
                _text.SelectedText = Environment.NewLine;
            }
        };
        _send.Click += async (_, _) => await SendAsync();
        // Stays disabled until ShowCount finds text or pictures to send.
        _send.Enabled = false;

        // Where no message may be sent: the conversation is there all the
        // same, to read what was sent and received, and this says why not.
        _notice.Height = 40;
        _notice.Padding = new Padding(14, 0, 14, 0);
        _notice.BackColor = Ui.Surface;

        _thread.Empty = "Choose a conversation, or write a new message (Ctrl+N).";
        // Gives the view one of three answers per message: an empty list for messages Twilio was
        // found to have no pictures of, the stored files when there are any, and null otherwise.
        _thread.FilesOf = m => _noMedia.Contains(m.Sid) ? [] : _services.Media.Files(m.Sid) is { Count: > 0 } files ? files : null;
        // The returned task is not awaited here; FetchMediaAsync catches its own expected failures
        // and retries later.
        _thread.MediaNeeded += m => FetchMediaAsync(m);
        _thread.FileClicked += path =>
        {
            // Ui.Open returns false when the file could not be opened, and the path is then shown
            // so it can be opened by hand.
            if (!Ui.Open(path)) Dialogs.Warn(this, $"Windows has no program to open it with. It is {path}");
        };

        BuildThreadMenu();

        // The header, added last, docks to the top first. The compose panel takes the bottom, the
        // notice sits above it, and the thread fills the middle. The notice and the compose panel
        // are shown one at a time by ShowCompose.
        _split.Panel2.Controls.Add(_thread);
        _split.Panel2.Controls.Add(_notice);
        _split.Panel2.Controls.Add(_compose);
        _split.Panel2.Controls.Add(_header);

        // Saves the width in 96-dpi units, so that RestorePlacement can scale it back with Ui.Px;
        // for example, 420 pixels at 144 dpi is saved as 420×96/144 = 280. Moves while minimized
        // are not saved.
        _split.SplitterMoved += (_, _) =>
        {
            if (WindowState != FormWindowState.Minimized)
                _services.Save(_services.Settings with { ListWidth = (int)Math.Round(_split.SplitterDistance * 96f / CurrentAutoScaleDimensions.Width) });
        };
    }

    private void BuildThreadMenu()
    {
        // Shared by all the items: Opening sets it to the message under the cursor, so each item
        // acts on the message right-clicked, not on the list's selection.
        StoredMessage? at = null;

        var copy = new ToolStripMenuItem("&Copy the text", null, (_, _) =>
        {
            if (at is not null && at.Body is { Length: > 0 }) Clipboard.SetText(at.Body);
        });
        var pictures = new ToolStripMenuItem("Open the &pictures' folder", null, (_, _) =>
        {
            if (at is not null && _services.Media.Files(at.Sid) is { Count: > 0 } files)
                Ui.Open(Path.GetDirectoryName(files[0]));
        });
        var details = new ToolStripMenuItem("&Details...", null, (_, _) =>
        {
            if (at is not null) Dialogs.Info(this, Details(at));
        });
        // Removes the message only from the local store; the confirmation says a later sync of
        // that day brings it back.
        var deleteHere = new ToolStripMenuItem("Delete from this &computer", null, (_, _) =>
        {
            if (at is not null && Dialogs.Confirm(this, "Delete this message from this computer? It stays in the Twilio account, and comes back if Twilio is asked for its day again.", false))
            {
                _services.DeleteHere([at]);
                SaveMessages();
            }
        });
        // Asks its own stronger confirmation inside DeleteEverywhereAsync, because ask is passed
        // as true.
        var deleteTwilio = new ToolStripMenuItem("Delete from this computer and from &Twilio...", null, async (_, _) =>
        {
            if (at is not null) await DeleteEverywhereAsync([at], true);
        });

        _threadMenu.Items.AddRange([copy, pictures, details, new ToolStripSeparator(), deleteHere, deleteTwilio]);
        // The menu opens only over a message. Copy needs text, the folder item shows only when
        // pictures are stored, and Twilio deletion is offered only for messages neither already
        // deleted there nor still pending.
        _threadMenu.Opening += (_, e) =>
        {
            at = _thread.At(_thread.PointToClient(Cursor.Position));
            if (at is null)
            {
                e.Cancel = true;
                return;
            }
            copy.Enabled = at.Body.Length > 0;
            pictures.Visible = _services.Media.Has(at.Sid);
            deleteTwilio.Enabled = !at.DeletedAtTwilio && !at.Pending;
        };
        _thread.ContextMenuStrip = _threadMenu;
    }

    // ----- Status bar, tray -------------------------------------------

    private void BuildStatus()
    {
        // The license label is a link, and clicking it opens About, where the license is shown and
        // can be changed.
        _license.LinkColor = _license.ActiveLinkColor = _license.VisitedLinkColor = Ui.Accent;
        _license.Click += (_, _) => ShowAbout();
        _status.Items.AddRange([_state, _license]);
    }

    private void BuildTray()
    {
        _tray.Icon = Ui.AppIcon ?? SystemIcons.Application;
        _tray.Text = "Welradex SMS";
        // In headless runs the tray icon stays hidden, and Notify never shows a balloon.
        _tray.Visible = !Dialogs.Headless;

        var menu = new ContextMenuStrip();
        menu.Items.Add("&Open", null, (_, _) => Restore());
        menu.Items.Add("&New message", null, (_, _) => { Restore(); NewMessage(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("E&xit", null, (_, _) => ExitProgram());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => Restore();
        // Switching to Conversations clears the shown entry. ShowAll then selects the conversation
        // of the last balloon, if one was shown.
        _tray.BalloonTipClicked += (_, _) =>
        {
            Restore();
            if (_notified is not null)
            {
                _conversationsView.Checked = true;
                ShowAll(_notified);
            }
        };
    }

    // ----- Updating ----------------------------------------------------

    /// <summary>
    /// Gathers changes: the list is drawn again 150ms after the last one, on
    /// the window's own thread.
    /// </summary>
    private void Later()
    {
        // Stop then Start restarts the 150ms wait. Changes at 0, 100 and 200ms thus give one
        // ShowAll at about 350ms, and it runs on the window's thread whichever thread raised the
        // change.
        Ui.Post(this, () =>
        {
            _refresh.Stop();
            _refresh.Start();
        });
    }

    /// <summary>The number whose conversations are being shown, or null for all of them.</summary>
    private string? FilterNumber => (_numberFilter.SelectedItem as NewMessageDialog.LineItem)?.Number;

    /// <summary>
    /// Fills the box that chooses whose conversations are shown: one number,
    /// or all of them. It is shown only where there is more than one.
    /// </summary>
    private void FillNumbers()
    {
        // The account's numbers first, in the order the account chose them.
        var numbers = _services.Accounts.Account?.InOrder.Select(n => n.Number).ToList() ?? [];

        // Then whatever a message arrived at that the account has no number of.
        foreach (string line in _services.Messages.Lines.Where(l => !numbers.Contains(l)))
            numbers.Add(line);

        // The saved number is chosen again after the refill. When it is no longer among the items,
        // the box falls back to "All numbers", and the selection handler then saves that.
        string? keep = _services.Settings.ShowNumber;
        _numberFilter.BeginUpdate();
        _numberFilter.Items.Clear();
        _numberFilter.Items.Add("All numbers");
        foreach (string number in numbers)
            _numberFilter.Items.Add(new NewMessageDialog.LineItem(number));
        // The cast to object lets the null from FirstOrDefault fall back to the string item, since
        // the two have different types.
        _numberFilter.SelectedItem = _numberFilter.Items.OfType<NewMessageDialog.LineItem>()
            .FirstOrDefault(l => l.Number == keep) as object ?? "All numbers";
        _numberFilter.EndUpdate();
        // With one number or none there is nothing to choose, so the box is hidden.
        _numberFilter.Visible = numbers.Count > 1;
    }

    /// <summary>Fills the list of conversations from what is kept, and the right side with the chosen one.</summary>
    private void ShowAll(string? select = null)
    {
        // Returns at once on a disposed form, because posted work and timer ticks call this.
        if (IsDisposed) return;
        // Only the account's own numbers count here; several decides whether each list note also
        // names the receiving line.
        bool several = (_services.Accounts.Account?.Numbers.Count ?? 0) > 1;

        string find = _search.Text.Trim();

        // All numbers' conversations, or only those of the number chosen above.
        string? number = FilterNumber;
        ContactBook contacts = _services.Contacts;

        List<ListEntry> entries;
        if (_blockedView.Checked)
        {
            // One entry per line and sender, with its unread count fixed at 0. The reason and time
            // come from the group's first message, and the note counts the messages, as in "1
            // message" or "3 messages". The search looks at the sender only.
            entries = _services.Messages.BlockedMessages(number)
                .GroupBy(m => (m.Line, m.Party))
                .Select(g => new ListEntry(g.Key.Line, g.Key.Party, contacts.Display(g.Key.Party), g.First().Blocked ?? "", g.First().Time, 0, $"{g.Count()} message{(g.Count() == 1 ? "" : "s")}"))
                .Where(e => find.Length == 0 || contacts.Matches(e.Party, find))
                .ToList();
            _list.Empty = find.Length > 0 ? "Nothing blocked matches." : "No message has been blocked.";
        }
        else
        {
            // Blocked senders are left out through IsBlocked. A conversation matches the search by
            // its sender's name or number, or by its last message's text, ignoring case.
            entries = _services.Messages.Conversations(number, _services.Blocking.IsBlocked)
                .Where(c => find.Length == 0 || contacts.Matches(c.Party, find) || c.Last.Body.Contains(find, StringComparison.CurrentCultureIgnoreCase))
                .Select(c => new ListEntry(c.Line, c.Party, contacts.Display(c.Party), Snippet(c.Last), c.Last.Time, c.Unread, Note(c.Party, c.Line, several)))
                .ToList();

            // A conversation begun with New message is kept nowhere until its
            // first message is sent, so it is listed here.
            if (_newConversation is { } begun && !entries.Any(e => e.Key == begun.Key))
                entries.Insert(0, begun with { Title = contacts.Display(begun.Party) });

            // The empty-list text depends on the case: no account, a search with no match, or
            // simply no messages yet.
            _list.Empty = _services.Accounts.Account is null ? "Set up the Twilio account to begin: File, Twilio account."
                : find.Length > 0 ? "No conversation matches."
                : "No messages yet. They show here as they come in; New message writes one.";
        }

        // After the list is filled, the first entry is selected only in the conversation view,
        // when nothing was selected, no key was asked for and nothing was shown; a deliberate
        // empty selection is kept.
        _list.Show(entries, select);
        if (_list.Current is null && entries.Count > 0 && select is null && _shown is null && !_blockedView.Checked)
            _list.SelectedIndex = 0;
        // Passing false keeps a redraw from scrolling the thread; only a user's selection scrolls
        // it to the end.
        ShowConversation(_list.Current, false);

        // The title counts unread messages over every number, whatever the filter shows; the
        // Blocked button likewise counts blocked messages over all lines, as in "Blocked (4)".
        int unread = _services.Messages.UnreadCount(_services.Blocking.IsBlocked, null);
        Text = unread > 0 ? $"Welradex SMS ({unread})" : "Welradex SMS";
        _blockedView.Text = _services.Messages.BlockedMessages(null).Count is int held and > 0 ? $"Blocked ({held})" : "Blocked";
    }

    /// <summary>What a conversation's list entry says of its last message.</summary>
    private static string Snippet(StoredMessage message)
    {
        // Line breaks become spaces, so the snippet fits one list line. An outgoing, undelivered
        // message with 2 pictures and the text "hi" reads "You: (not delivered) 2 pictures: hi".
        string text = message.Body.ReplaceLineEndings(" ");

        // A message with pictures says how many, before its words.
        if (message.Media > 0)
        {
            string pictures = message.Media == 1 ? "A picture" : $"{message.Media} pictures";
            text = text.Length == 0 ? pictures : $"{pictures}: {text}";
        }
        else if (text.Length == 0) text = "(no text)";
        return (message.Outgoing ? "You: " : "") + (message.Failed ? "(not delivered) " : "") + text;
    }

    /// <summary>What is said of a conversation beyond its name: the country, and where there are several numbers, which one.</summary>
    private static string Note(string party, string line, bool several)
    {
        // With a single number, only the country code is returned, which may be empty. With
        // several, the last four characters of the receiving line's display form are added after
        // an arrow, as in "GB  → " followed by those four.
        string country = Countries.Of(party)?.Code ?? "";
        if (!several) return country;
        string prefix = country.Length > 0 ? country + "  → " : "→ ";
        string to = PhoneNumber.Display(line);
        return prefix + to[^4..];
    }

    private void ShowConversation(ListEntry? entry, bool toEnd)
    {
        // Compares keys, so two nulls count as no change, and a redraw of the same conversation
        // keeps its box and scroll position.
        bool changed = entry?.Key != _shown?.Key;

        // What was being written is not lost by picking another one.
        if (changed && _shown is not null && _text.Text.Length > 0)
            _drafts[_shown.Key] = _text.Text;

        // Set before the compose box is refilled, so the TextChanged from loading a draft is
        // stored under the new conversation's key.
        _shown = entry;
        // With nothing shown, the header buttons, compose box and notice are hidden, and the
        // thread is emptied; in the blocked view the title explains that view instead.
        if (entry is null)
        {
            _title.Text = _blockedView.Checked ? "Blocked messages" : "";
            _subtitle.Text = _blockedView.Checked ? "Messages from blocked senders are kept here, out of the conversations." : "";
            _thread.Empty = _blockedView.Checked ? "" : _services.Accounts.Account is null
                ? "Set up the Twilio account to begin: File, Twilio account."
                : "Choose a conversation, or write a new message (Ctrl+N).";
            _thread.Show(Array.Empty<StoredMessage>(), true);
            _nameButton.Visible = _blockButton.Visible = _deleteButton.Visible = false;
            _compose.Visible = false;
            _notice.Visible = false;
            return;
        }

        string party = entry.Party;
        ContactBook contacts = _services.Contacts;
        var country = Countries.Of(party);

        _title.Text = contacts.Display(party);
        var details = new List<string>();
        // The raw number goes in the subtitle when a name replaces it in the title, or when the
        // sender is not an E.164 number. The parts are then joined with dots, ending with the line
        // the messages came to.
        if (contacts.NameOf(party) is not null || !PhoneNumber.IsE164(party)) details.Add(PhoneNumber.Display(party));
        details.Add(country?.Name ?? (PhoneNumber.IsE164(party) ? "country unknown" : "a short code or a sender's name"));
        details.Add($"on {PhoneNumber.Display(entry.Line)}");
        _subtitle.Text = string.Join("  ·  ", details);

        _nameButton.Visible = _blockButton.Visible = _deleteButton.Visible = true;

        IReadOnlyList<StoredMessage> messages;
        if (_blockedView.Checked)
        {
            // Only this sender's blocked messages on this line are shown, oldest first. The button
            // says Unblock when the sender is on the block list, and Let through when something
            // else held it back.
            messages = _services.Messages.BlockedMessages(entry.Line).Where(m => m.Party == party).OrderBy(m => m.Time).ToList();
            _blockButton.Text = _services.Blocking.IsBlocked(party) ? "Unblock" : "Let through";
            _thread.ShowReasons = true;
            _compose.Visible = false;
            _notice.Visible = false;
        }
        else
        {
            messages = _services.Messages.Thread(entry.Line, party);
            _blockButton.Text = "Block";
            _thread.ShowReasons = false;
            // Passes changed, so the draft and pictures are reloaded only when a different
            // conversation comes up.
            ShowCompose(entry, changed);

            // A conversation shown while the window has the focus is read.
            if (ContainsFocus && entry.Unread > 0)
            {
                _services.Messages.MarkRead(entry.Line, party);
                SaveMessages();
            }
        }

        _thread.Empty = _blockedView.Checked ? "" : $"No messages yet: write the first one below.";
        // Scrolls to the newest message only when the caller asked for it and the conversation is
        // a different one.
        _thread.Show(messages, toEnd && changed);
        _header.PerformLayout();
    }

    /// <summary>
    /// Whether a message may be sent from the chosen conversation: the box
    /// for it, or a notice saying why not.
    /// </summary>
    private void ShowCompose(ListEntry entry, bool changed)
    {
        // The checks run in order: no account, then a line the account no longer has, then the
        // license's Refusal for the line. A null result lets the box show. A sender that is not
        // E.164 overrides all of these, since it cannot be answered.
        string? notice = _services.Accounts.Account is { } account
            ? account.Numbers.Any(n => n.Number == entry.Line) ? _services.Licensed.Refusal(entry.Line)
            : $"{PhoneNumber.Display(entry.Line)} is no longer one of the numbers chosen under File, Twilio account: nothing is sent from it."
            : "No Twilio account is set up: File, Twilio account.";

        if (!PhoneNumber.IsE164(entry.Party))
            notice = "A short code or a sender's name cannot be answered: it cannot receive messages.";

        _compose.Visible = notice is null;
        _notice.Visible = notice is not null;
        _notice.Text = notice ?? "";
        _notice.ForeColor = Ui.Muted;
        _from.Text = $"From {PhoneNumber.Display(entry.Line)}";

        // The draft and pictures are loaded only on a change of conversation, so a redraw never
        // overwrites what is being typed; the caret is put at the end.
        if (changed)
        {
            _text.Text = _drafts.TryGetValue(entry.Key, out string? draft) ? draft : "";
            _text.SelectionStart = _text.Text.Length;
            ShowAttached();
        }

        // Pictures are allowed unless a send is running or the account lists this line with Mms
        // off. A line the account does not list still leaves the button enabled.
        _addPicture.Enabled = !_sending
            && _services.Accounts.Account?.Numbers.FirstOrDefault(n => n.Number == entry.Line) is not { Mms: false };
    }

    /// <summary>A fresh report from Twilio: the state, and a balloon for what arrived.</summary>
    private void Synced(SyncReport report)
    {
        // The state line is said again for every report, and a balloon is shown only when
        // something arrived.
        ShowState();
        if (report.Arrived.Count > 0) Notify(report.Arrived);
    }

    private void ShowState()
    {
        if (IsDisposed) return;
        // Three cases: no report yet, which reads as waiting or as no account; a report with a
        // problem, red for unauthorized and the busy colour otherwise; or a summary such as
        // "Checked Twilio at 9:05 for 2 numbers; 3 blocked in that round".
        SyncReport? last = _services.Sync.Last;
        if (last is null)
        {
            _state.Text = _services.Accounts.Account is null ? "No Twilio account is set up." : "Asking Twilio...";
            _state.ForeColor = Ui.Muted;
            return;
        }
        if (last.Problem is { } problem)
        {
            _state.Text = problem;
            _state.ForeColor = last.Unauthorized ? Ui.Bad : Ui.Busy;
            return;
        }

        // The count is of the numbers the license keeps in service, not of every number on the
        // account.
        int numbers = _services.Licensed.InService.Count;
        _state.Text = $"Checked Twilio at {last.At.ToLocalTime():t} for {numbers} number{(numbers == 1 ? "" : "s")}"
            + (last.Blocked.Count > 0 ? $"; {last.Blocked.Count} blocked in that round" : "");
        _state.ForeColor = Ui.Muted;
    }

    private void ShowLicenseState()
    {
        // Reads, for example, "Free license: 1 number out of service", or a tier name when the
        // license is valid.
        AppLicense license = _services.License.Current;
        SmsEntitlements entitlements = license.Entitlements;
        LicensedNumbers licensed = _services.Licensed;
        _license.Text = (license.Valid ? $"{entitlements.TierName} license" : "Free license")
            + (licensed.Unlicensed.Count > 0 ? $": {licensed.Unlicensed.Count} number{(licensed.Unlicensed.Count == 1 ? "" : "s")} out of service" : "");
    }

    private void Notify(IReadOnlyList<StoredMessage> arrived)
    {
        // && binds tighter than ||. So the method returns when notices are off, when the window is
        // visible, not minimized and focused, or in headless runs.
        if (!_services.Settings.Notify || Visible && WindowState != FormWindowState.Minimized
            && ContainsFocus || Dialogs.Headless) return;

        // Synced calls this only with a non-empty list, so arrived[^1] always exists; its line and
        // party are remembered for a click on the balloon.
        StoredMessage last = arrived[^1];
        List<string> senders = arrived.Select(m => m.Party).Distinct().ToList();
        _notified = $"{last.Line}|{last.Party}";

        // With one sender, the balloon is titled with its name and shows the snippet, prefixed by
        // the count when more than one message came. With several senders, it names the first
        // three and adds "..." beyond that.
        string title = senders.Count == 1 ? _services.Contacts.Display(last.Party) : $"{arrived.Count} new messages";
        string text = senders.Count == 1
            ? arrived.Count == 1 ? Snippet(last) : $"{arrived.Count} new messages: {Snippet(last)}"
            : $"From {string.Join(", ", senders.Take(3).Select(_services.Contacts.Display))}{(senders.Count > 3 ? ", ..." : "")}";

        // Text over 200 characters is cut to 200, and "..." is added.
        _tray.ShowBalloonTip(8000, title, text.Length > 200 ? text[..200] + "..." : text, ToolTipIcon.None);
    }

    // ----- Sending ----------------------------------------------------

    private async Task SendAsync()
    {
        // Returns quietly while a send runs, with nothing shown, in the blocked view, or with
        // neither text nor pictures. The body is trimmed, so whitespace alone sends nothing.
        if (_sending) return;
        ListEntry? entry = _shown;
        if (entry is null || _blockedView.Checked) return;
        string body = _text.Text.Trim();
        // The spread makes a copy, so pictures added or removed while the send is under way do not
        // change what goes out.
        var files = _attached.TryGetValue(entry.Key, out List<Attachment>? chosen)
            ? [.. chosen] : new List<Attachment>();
        if (body.Length == 0 && files.Count == 0) return;

        if (_services.Blocking.IsBlocked(entry.Party)
            && !Dialogs.Confirm(this, $"{_services.Contacts.Display(entry.Party)} is blocked: what it sends is kept out of the conversations. Send it a message anyway?", false))
            return;

        // Refuses pictures only when the account lists this line with Mms off; the text must then
        // be sent without them.
        if (files.Count > 0 && _services.Accounts.Account?.Numbers.FirstOrDefault(n => n.Number == entry.Line) is { } owning && !owning.Mms)
        {
            Dialogs.Warn(this, $"{PhoneNumber.Display(entry.Line)} cannot send pictures: Twilio says it has no MMS. Take the pictures off the message to send its text.");
            return;
        }

        // The text box is made read-only and the buttons are disabled until the finally block, so
        // nothing is edited or sent twice meanwhile.
        _sending = true;
        _send.Enabled = _addPicture.Enabled = false;
        _strip.Enabled = false;
        _text.ReadOnly = true;
        _state.ForeColor = Ui.Muted;
        _state.Text = "Sending...";
        // A Progress created on the window's thread reports back to that thread, so the sync's
        // steps can write to the status label.
        var step = new Progress<string>(s => _state.Text = s);

        try
        {
            // The draft, pictures and any placeholder conversation are cleared only after the send
            // succeeds; on failure they stay, for another try.
            await _services.Sync.SendAsync(entry.Line, entry.Party, body, files, step);

            _drafts.Remove(entry.Key);
            _attached.Remove(entry.Key);
            ShowAttached();
            _text.ReadOnly = false;
            // The box is cleared only if the same conversation is still shown, since the list can
            // change during the await. ShowAll then selects the sent conversation, which the store
            // now holds.
            if (_shown?.Key == entry.Key) _text.Clear();
            // The conversation now has a kept message, so the placeholder from New message is
            // dropped, and the list does not show it twice.
            if (_newConversation?.Key == entry.Key) _newConversation = null;
            ShowAll(entry.Key);
            _thread.ScrollToEnd();
            ShowState();

            // Twilio is asked again a few seconds later, for what became of
            // the message.
            _ = Task.Delay(3000).ContinueWith(_ => _services.Sync.Nudge(), TaskScheduler.Default);
        }
        catch (Exception ex) when (ex is TwilioException or InvalidOperationException)
        {
            // Only Twilio and invalid-operation failures are reported here, with the draft and
            // pictures left in place.
            ShowState();
            Dialogs.Warn(this, $"The message was not sent: {ex.Message}");
        }
        finally
        {
            // Runs after success or failure: unlocks the box, and ShowCount decides again whether
            // Send may be enabled.
            _sending = false;
            _text.ReadOnly = false;
            _addPicture.Enabled = _strip.Enabled = true;
            ShowCount();
            _text.Focus();
        }
    }

    /// <summary>
    /// Says how long the next message is, or how many pictures it carries,
    /// and whether it may be sent.
    /// </summary>
    private void ShowCount()
    {
        // With 2 pictures and "Hello" typed, the count reads "2 pictures, 5 characters: one MMS".
        // Without pictures, it shows what Segments.Of makes of the text.
        int pictures = _shown is not null && _attached.TryGetValue(_shown.Key, out List<Attachment>? chosen) ? chosen.Count : 0;
        _count.Text = pictures > 0
            ? (pictures == 1 ? "1 picture" : $"{pictures} pictures")
                + (_text.Text.Length > 0 ? $", {_text.Text.Length} characters" : "") + ": one MMS"
            : Segments.Of(_text.Text).ToString();

        // A message can be its pictures on their own, with nothing said.
        _send.Enabled = !_sending && (_text.Text.Trim().Length > 0 || pictures > 0);
        // _count is auto-sized, so its width changes with its text; a new layout keeps it flush
        // with the right edge.
        _compose.PerformLayout();
    }

    // ----- Pictures ----------------------------------------------------

    /// <summary>Lets pictures be chosen from files for the next message.</summary>
    private void ChoosePictures()
    {
        // Several files can be chosen at once; each still goes through Pictures.FromFile, which
        // may refuse it.
        using var choose = new OpenFileDialog
        {
            Title = "Pictures to send",
            Filter = "Pictures (*.jpg; *.jpeg; *.png; *.gif; *.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp",
            Multiselect = true,
        };
        if (choose.ShowDialog(this) == DialogResult.OK) AddPictures(choose.FileNames);
    }

    /// <summary>Takes the clipboard's pictures into the next message; true when there were any (Ctrl+V).</summary>
    private bool PastePictures()
    {
        // Returns false when there is no compose box to paste into, so Ctrl+V then does its usual
        // paste.
        if (_shown is null || _blockedView.Checked || !_compose.Visible) return false;

        try
        {
            IReadOnlyList<Attachment> taken = Pictures.FromClipboard();
            if (taken.Count == 0) return false;

            // A disabled picture button stops the attach, and a warning about MMS is shown
            // instead.
            if (!_addPicture.Enabled)
                Dialogs.Warn(this, $"{PhoneNumber.Display(_shown.Line)} cannot send pictures: Twilio says it has no MMS.");
            else Attach(taken);
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Dialogs.Warn(this, $"What was copied could not be read as a picture: {ex.Message}");
        }
        // Returns true even after a warning, so the keystroke counts as handled and no text paste
        // follows.
        return true;
    }

    /// <inheritdoc />
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+V where nothing takes text pastes pictures into the open
        // conversation's next message.
        if (keyData == (Keys.Control | Keys.V) && ActiveControl is not TextBoxBase
            && FindFocused(this) is not (TextBoxBase or ComboBox) && PastePictures())
            return true;

        // Any other key, or a Ctrl+V the pictures did not take, is handled as usual, so text boxes
        // and combo boxes paste as they always do.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Follows ActiveControl down through nested containers to the innermost one. For example, a
    /// text box inside the split container is found, although the form's own ActiveControl may be
    /// the container.
    /// </summary>
    private static Control? FindFocused(ContainerControl container)
    {
        Control? current = container.ActiveControl;
        while (current is ContainerControl inner && inner.ActiveControl is { } deeper)
            current = deeper;
        return current;
    }

    /// <summary>Adds pictures from files, and says of any that cannot be taken rather than dropping them silently.</summary>
    private void AddPictures(IEnumerable<string> files)
    {
        // A file that cannot be read is warned about on its own, and the rest are still added.
        List<Attachment> pictures = [];
        foreach (string file in files)
        {
            try { pictures.Add(Pictures.FromFile(file)); }
            catch (InvalidOperationException ex) { Dialogs.Warn(this, ex.Message); }
        }
        Attach(pictures);
    }

    private void Attach(IReadOnlyList<Attachment> pictures)
    {
        // Does nothing with no conversation shown, in the blocked view, or with no pictures; the
        // list for a conversation is created on its first picture.
        if (_shown is null || _blockedView.Checked || pictures.Count == 0) return;
        List<Attachment> chosen = _attached.TryGetValue(_shown.Key, out List<Attachment>? kept)
            ? kept : _attached[_shown.Key] = [];

        foreach (Attachment picture in pictures)
        {
            // The limit of 10 is checked before each picture. With 8 chosen and 4 offered, 2 are
            // added, one warning is shown and the other 2 are dropped.
            if (chosen.Count >= 10)
            {
                Dialogs.Warn(this, "A message takes 10 pictures at most.");
                break;
            }
            chosen.Add(picture);
        }
        ShowAttached();
        _text.Focus();
    }

    /// <summary>Says again what is chosen to be sent, one small picture to a box, each of them taken off on its own.</summary>
    private void ShowAttached()
    {
        // The old boxes are disposed with their thumbnails, because images hold unmanaged memory
        // and a box left alive would paint its freed image.
        foreach (Control box in _strip.Controls.Cast<Control>().ToList())
            using (box.BackgroundImage) box.Dispose();
        // Done after disposing each box, so the strip is empty before the new boxes are added.
        _strip.Controls.Clear();

        // pictures is the very list kept in _attached, so the remove button below edits the stored
        // choice directly.
        var pictures = _shown is not null && _attached.TryGetValue(_shown.Key, out List<Attachment>? chosen)
            ? chosen : [];

        foreach (Attachment picture in pictures)
        {
            Image? small = null;
            try
            {
                using var original = Image.FromStream(new MemoryStream(picture.Data));
                // The thumbnail is 64 wide, with its height in proportion. A 1200×800 picture
                // gives 64×800/1200 = 42, by integer division. Math.Max keeps both the divisor and
                // the height at least 1. If decoding fails, small stays null, and the box shows
                // only its colour.
                small = original.GetThumbnailImage(Ui.Px(64), Math.Max(1, original.Height * Ui.Px(64) / Math.Max(1, original.Width)), () => false, 0);
            }
            catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException) { }

            var box = new Panel
            {
                Size = new Size(Ui.Px(64), Ui.Px(64)),
                Margin = new Padding(0, 0, Ui.Px(6), 0),
                BackgroundImage = small,
                BackgroundImageLayout = ImageLayout.Zoom,
                BackColor = Ui.ReceivedBubble,
            };

            var take = new Button
            {
                Text = "×",
                Size = new Size(Ui.Px(20), Ui.Px(20)),
                Location = new Point(Ui.Px(44), 0),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
            };
            take.FlatAppearance.BorderSize = 0;
            // Each button captures its own attachment and, when clicked, removes it and draws the
            // strip again.
            Attachment gone = picture;
            take.Click += (_, _) =>
            {
                pictures.Remove(gone);
                ShowAttached();
            };

            box.Controls.Add(take);
            // The tooltip gives the size in kilobytes with no decimals; 153,600 bytes reads "150
            // KB".
            new ToolTip().SetToolTip(box, $"{picture.Name}, {picture.Data.Length / 1024.0:0} KB");
            _strip.Controls.Add(box);
        }

        // The compose panel changes height only when the strip appears or goes, so repeated calls
        // do not keep resizing it.
        bool showing = pictures.Count > 0;
        if (_strip.Visible != showing)
        {
            _strip.Visible = showing;
            _compose.Height = Ui.Px(showing ? 186 : 110);
        }
        ShowCount();
    }

    /// <summary>
    /// Fetches an MMS's pictures from Twilio when the conversation shown
    /// needs them; a message Twilio has none of is remembered.
    /// </summary>
    private async Task FetchMediaAsync(StoredMessage message)
    {
        try
        {
            // An empty answer is remembered in _noMedia, so FilesOf returns an empty list for that
            // message and it is not asked about again.
            if ((await _services.Sync.MediaAsync(message)).Count == 0) _noMedia.Add(message.Sid);
        }
        catch (Exception ex) when (ex is TwilioException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The pictures are asked for again in a minute.
            _services.Log($"the pictures of {message.Sid} could not be fetched: {ex.Message}");
            // After a failure, the view is told to ask again in a minute, on the window's thread,
            // and the method returns without redrawing.
            _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ => Ui.Post(this, () => _thread.AskAgain(message.Sid)), TaskScheduler.Default);
            return;
        }

        // After a successful fetch, the view redraws with the stored pictures, unless the window
        // has been closed meanwhile.
        if (!IsDisposed) _thread.MediaChanged();
    }

    // ----- New message, and the rest of Messages --------------------

    private void NewMessage()
    {
        // The dialog proposes the shown conversation's line or, failing that, the filtered number.
        // It returns unless OK was pressed and both numbers are set.
        using var dialog = new NewMessageDialog(_services, _shown?.Line ?? FilterNumber);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.To is not { } to || dialog.From is not { } from) return;

        // Switching to Conversations and clearing the search makes sure the chosen conversation
        // can be listed and selected.
        _conversationsView.Checked = true;
        _search.Clear();
        string chosen = _services.Contacts.Display(to);
        // Used only as a placeholder until the first message is sent; when a kept conversation
        // already exists, that one is selected instead.
        var entry = new ListEntry(from, to, chosen, "New message", DateTimeOffset.Now, 0, Countries.Of(to)?.Code ?? "");

        // Nothing of it is kept until the first message is written: asking
        // twice leaves no second, empty conversation behind.
        if (_services.Messages.Thread(from, to).Count == 0) _newConversation = entry;

        var filter = FilterNumber;
        // When the filter shows another number, it is reset to All numbers, which saves that
        // choice and redraws, so the new conversation is not hidden.
        if (filter is not null && filter != from) _numberFilter.SelectedIndex = 0;

        ShowAll(entry.Key);
        _text.Focus();
    }

    /// <summary>
    /// The state line says "Asking Twilio..." until the next sync report replaces it.
    /// </summary>
    private void CheckNow()
    {
        _state.Text = "Asking Twilio...";
        _state.ForeColor = Ui.Muted;
        _services.Sync.Nudge();
    }

    private void NameParty()
    {
        if (_shown is null) return;
        using var dialog = new PromptDialog("Name", $"A name for {PhoneNumber.Display(_shown.Party)}:",
            _services.Contacts.NameOf(_shown.Party) ?? "", "Shown in place of the number. Empty: the number again.");
        // Saving a name raises the contacts' change, which redraws the list and header through
        // Later.
        if (dialog.ShowDialog(this) == DialogResult.OK) _services.Contacts.Name(_shown.Party, dialog.Value);
    }

    private void CopyParty()
    {
        // Copies the raw party as kept, not its display form.
        if (_shown is not null) Clipboard.SetText(_shown.Party);
    }

    /// <summary>
    /// In the blocked view this lets the sender through; in the conversation view it blocks it.
    /// Either way it works on the shown conversation.
    /// </summary>
    private void BlockParty()
    {
        if (_shown is null) return;
        ListEntry entry = _shown;
        string who = entry.Party;
        string name = _services.Contacts.Display(who);

        if (_blockedView.Checked)
        {
            // A sender held back by its country's block is let through by
            // putting it on the list of allowed senders, and that is said.
            Verdict decided = _services.Blocking.ByCountry(who, _services.License.Entitlements);
            string says = decided.Blocked
                ? $"Let {name} through? Its country is blocked ({decided.Country?.Name ?? "it cannot be told"}): it goes on the list of allowed senders, which no country blocks. Its blocked messages go back into its conversation."
                : $"Unblock {name}? Its blocked messages go back into its conversation.";

            if (!Dialogs.Confirm(this, says, false)) return;
            _services.Blocking.Unblock(who, decided.Blocked);
            _services.Messages.MarkUnblocked(who);
            _services.Log($"{who} unblocked" + (decided.Blocked ? " and allowed against its country" : ""));
            SaveMessages();
            // After unblocking, the view goes back to conversations and selects the sender's
            // conversation, which now holds its former blocked messages.
            _conversationsView.Checked = true;
            ShowAll(entry.Key);
            return;
        }

        // The confirmation mentions deletion at Twilio only when the blocking rules ask for it.
        // Past messages are moved to the blocked view too, and the conversation is hidden
        // afterwards.
        if (!Dialogs.Confirm(this, $"Block {name}? What it sends is kept out of the conversations, in Blocking, Blocked messages{(_services.Blocking.Rules.DeleteAtTwilio ? ", and deleted from the Twilio account" : "")}. What it sent before goes there too.", false)) return;
        _services.Blocking.Block(who, "number", "");
        _services.Messages.MarkBlocked(who, "Blocked by hand");
        _services.Log($"{who} blocked by hand");
        SaveMessages();
        _shown = null;
        ShowAll();
    }

    private void BlockNumber()
    {
        using var dialog = new PromptDialog("Block a number", "Phone number, short code or sender's name:", "",
            "A number may be written as you would dial it from here; it is kept in its international form.");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value.Trim() is not { Length: > 0 } typed) return;

        // A number typed as dialled is put in international form with the default calling code.
        // Text that does not normalize, such as a short code or sender name, is kept as typed.
        string who = PhoneNumber.Normalize(typed, _services.DefaultCallingCode) ?? typed;
        // Past messages are marked and saved only when Block reports the sender as newly added;
        // the confirmation is shown in both cases.
        if (_services.Blocking.Block(who, "number", ""))
        {
            _services.Messages.MarkBlocked(who, "Blocked by hand");
            _services.Log($"{who} blocked by hand");
            SaveMessages();
        }
        Dialogs.Info(this, $"{PhoneNumber.Display(who)} is blocked.");
    }

    private void MarkAllRead()
    {
        // Covers every number whatever the filter shows, skips blocked senders, and saves once at
        // the end.
        foreach (Conversation conversation in _services.Messages.Conversations(null, _services.Blocking.IsBlocked)
            .Where(c => c.Unread > 0))
            _services.Messages.MarkRead(conversation.Line, conversation.Party);
        SaveMessages();
    }

    private void DeleteShown()
    {
        if (_shown is not { } entry) return;
        IReadOnlyList<StoredMessage> messages = _blockedView.Checked
            ? _services.Messages.BlockedMessages(entry.Line).Where(m => m.Party == entry.Party).ToList()
            : _services.Messages.Thread(entry.Line, entry.Party);

        // Nothing kept to delete: this is the conversation started with New
        // message, not kept until written.
        if (messages.Count == 0)
        {
            _newConversation = null;
            ShowAll();
            return;
        }

        // The dialog is told whether any message still exists at Twilio, and offers deleting there
        // on that basis.
        using var confirm = new DeleteDialog(_services.Contacts.Display(entry.Party), messages.Count, messages.Any(m => !m.DeletedAtTwilio));
        if (confirm.ShowDialog(this) != DialogResult.OK) return;

        // The Twilio deletion is not awaited; DeleteEverywhereAsync is passed ask as false, since
        // the dialog has already confirmed.
        if (confirm.AtTwilio)
            _ = DeleteEverywhereAsync(messages, ask: false);
        else
        {
            _services.DeleteHere(messages);
            SaveMessages();
            _shown = null;
            ShowAll();
        }
    }

    private async Task DeleteEverywhereAsync(IReadOnlyList<StoredMessage> messages, bool ask = true)
    {
        if (ask && !Dialogs.Confirm(this, "Delete from this computer and from the Twilio account? A message deleted from Twilio cannot be had back.", true))
            return;

        _state.Text = "Deleting from the Twilio account...";

        try
        {
            // Pending messages are left out of the Twilio request but deleted locally with the
            // rest. If the request throws, nothing is deleted here, and the failure is reported.
            int gone = await _services.Sync.DeleteAtTwilioAsync(messages.Where(m => !m.Pending).ToList());
            _services.DeleteHere(messages);
            SaveMessages();
            _services.Log($"{gone} message{(gone == 1 ? "" : "s")} deleted from the Twilio account");
            _shown = null;
            ShowAll();
            ShowState();
        }
        catch (Exception ex) when (ex is TwilioException or InvalidOperationException)
        {
            ShowState();
            Dialogs.Warn(this, $"Not everything was deleted from the Twilio account: {ex.Message}\r\n\r\nWhat was deleted there is marked so; the messages are still on this computer.");
        }
    }

    private string Details(StoredMessage message)
    {
        // The status line adds the view's wording in parentheses only when it differs from the raw
        // status.
        var lines = new List<string>
        {
            message.Outgoing
                ? $"Sent from {PhoneNumber.Display(message.From)} to {PhoneNumber.Display(message.To)}"
                : $"From {PhoneNumber.Display(message.From)} to {PhoneNumber.Display(message.To)}",
            $"When: {message.Time.ToLocalTime():F}",
            $"Twilio's SID: {message.Sid}",
            $"Status: {message.Status}{(ThreadView.StatusText(message) is { Length: > 0 } said && said != message.Status ? $" ({said})" : "")}",
            $"Parts: {message.Parts}",
        };

        var country = Countries.Of(message.Party);
        if (country is not null) lines.Add($"The other party's country: {country.Name}");
        // The blocked reason is followed by a note when the message was also deleted at Twilio.
        if (message.Blocked is { } why) lines.Add($"Blocked: {why}" + (message.DeletedAtTwilio ? "; deleted from the Twilio account" : ""));
        return string.Join("\r\n", lines);
    }

    // ----- Account, Blocking, Preferences, the rest -------------------

    private void OpenAccount()
    {
        // The numbers, list and license label are refreshed whatever the dialog's result, since
        // the account may have changed either way.
        using var dialog = new AccountDialog(_services);
        dialog.ShowDialog(this);
        FillNumbers();
        ShowAll();
        ShowLicenseState();
    }

    private void OpenBlocking(int page)
    {
        using var dialog = new BlockingDialog(_services, page);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        BlockRules before = _services.Blocking.Rules;
        BlockRules after = dialog.Result;
        // The new rules replace the old ones before messages are moved.
        _services.Blocking.Replace(after);

        // Senders taken off the list get their messages back; senders put on
        // it have theirs moved to Blocked messages.
        foreach (BlockedSender removed in before.Blocked.Where(b => !after.Blocked.Any(a => string.Equals(a.Sender, b.Sender, StringComparison.OrdinalIgnoreCase))))
            _services.Messages.MarkUnblocked(removed.Sender);
        foreach (BlockedSender added in after.Blocked.Where(a => !before.Blocked.Any(b => string.Equals(a.Sender, b.Sender, StringComparison.OrdinalIgnoreCase))))
            _services.Messages.MarkBlocked(added.Sender, added.Why);

        SaveMessages();
        _services.Log($"blocking changed: {after.Blocked.Count} blocked, {after.Allowed.Count} allowed, {after.Countries.Count} countries ({after.Mode}){(after.DeleteAtTwilio ? ", deleted at Twilio" : "")}");
        ShowAll();
    }

    private void OpenPreferences()
    {
        using var dialog = new PreferencesDialog(_services.Settings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The sync is nudged after saving, so it acts on the new preferences without waiting for
        // its next round.
        _services.Save(dialog.Result);
        _services.Sync.Nudge();
    }

    private void ShowAbout()
    {
        // The About window is given CheckForUpdatesAsync as its callback, and the About window
        // itself is passed in as the owner of any question.
        using var about = new AboutWindow(new SmsAbout(_services, owner => CheckForUpdatesAsync(owner)));
        about.ShowDialog(this);
        ShowLicenseState();

        // A restart chosen on About waits for About to close (RestartNow).
        if (_restartAfterAbout)
        {
            // The flag is cleared before Relaunch, so a cancelled close does not leave a restart
            // waiting for the next About.
            _restartAfterAbout = false;
            Relaunch();
        }
    }

    private void ShowText(LegalText text)
    {
        using var dialog = new TextDialog(text.Title, text.ToPlainText(88));
        dialog.ShowDialog(this);
    }

    /// <summary>Saves the messages; a problem with the file is logged.</summary>
    private void SaveMessages()
    {
        // Only file and permission errors are logged; any other exception reaches the caller.
        try { _services.Messages.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _services.Log($"the messages could not be saved: {ex.Message}");
        }
    }

    // ----- Screenshots --------------------------------------------------

    internal void ShowForShots(string key, string? draft)
    {
        // Shows a conversation by key, optionally with text already typed, for screenshots.
        _conversationsView.Checked = true;
        ShowAll(key);
        if (draft is not null) _text.Text = draft;
    }

    /// <summary>
    /// Adds a picture to the next message; null takes all chosen pictures off.
    /// </summary>
    internal void AttachForShots(Attachment? picture)
    {
        if (picture is null)
        {
            // Null clears the pictures of every conversation, not only the shown one.
            _attached.Clear();
            ShowAttached();
            return;
        }
        Attach([picture]);
    }

    internal void ShowBlockedForShots(string key)
    {
        // Opens the blocked view on the sender with this key.
        _blockedView.Checked = true;
        ShowAll(key);
    }

    /// <summary>
    /// Shows an installed version waiting for a restart in the status bar;
    /// null clears the update note.
    /// </summary>
    internal void ShowUpdateForShots(string? version)
    {
        if (version is null)
        {
            // Two empty strings hide both the note and the link, and remove the link's action.
            ShowUpdate("", "", null);
            return;
        }
        ShowWaiting(version);
    }

    // ----- Lifetime ---------------------------------------------------

    protected override bool ShowWithoutActivation => Dialogs.Headless;

    private void Restore()
    {
        // Show comes first, so a window hidden to the tray comes back before its minimized state
        // is undone and it is brought to the front.
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitProgram()
    {
        // With _exiting set, Close neither hides to the tray nor asks about unsent messages.
        _exiting = true;
        Close();
    }

    protected override void OnActivated(EventArgs e)
    {
        // Activation counts as reading the shown conversation, which ShowConversation skips while
        // the window lacks the focus.
        base.OnActivated(e);

        // The conversation shown is read once the window comes to the front.
        if (_shown is { } front && !_blockedView.Checked && front.Unread > 0)
        {
            _services.Messages.MarkRead(front.Line, front.Party);
            SaveMessages();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs the window handle, so it runs only once the handle exists.
        Ui.TitleBar(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closed by hand, the window goes to the tray where the settings ask
        // for it; exiting and a restart on a new version really close it.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting && !StartAgain && _services.Settings.CloseToTray && !Dialogs.Headless)
        {
            // Cancelling the close and hiding keeps the program running in the tray, with the sync
            // still going.
            e.Cancel = true;
            Hide();
            return;
        }

        // Asked only on a user's close, not for Exit or a restart. For example, a draft in
        // conversation A and pictures in A and B count as 2 unsent, since the keys are united.
        if (!StartAgain && !_exiting && Unsent > 0 && e.CloseReason == CloseReason.UserClosing
            && !Dialogs.Confirm(this, $"{Unsent} message{(Unsent == 1 ? " is" : "s are")} written and not sent. Close anyway?", false))
        {
            e.Cancel = true;
            _exiting = false;
            return;
        }

        // Placement is saved only once the close goes ahead.
        SavePlacement();
        base.OnFormClosing(e);
    }

    /// <summary>Conversations with words or pictures waiting to be sent.</summary>
    private int Unsent => _drafts.Keys.Union(_attached.Where(a => a.Value.Count > 0).Select(a => a.Key)).Count();

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The tray icon is hidden before it is disposed, the timers are disposed, and the sync is
        // stopped, so nothing is left polling after the window goes.
        _tray.Visible = false;
        _tray.Dispose();
        _refresh.Dispose();
        _clock.Dispose();
        _licenseCheck.Dispose();
        _services.Sync.Stop();
        base.OnFormClosed(e);
    }

    private void RestorePlacement()
    {
        // The saved width is scaled to the screen and held between 200 and 560; at 96 dpi a saved
        // 900 opens at 560.
        _split.SplitterDistance = Math.Clamp(Ui.Px(_services.Settings.ListWidth), Ui.Px(200), Ui.Px(560));

        // The setting holds left, top, width, height and a maximized flag, separated by commas.
        // Anything with another shape is ignored, and the window then stays centred.
        string[] parts = _services.Settings.Window.Split(',');
        if (parts.Length == 5
            && parts.Take(4).All(p => int.TryParse(p, out _)))
        {
            var bounds = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            // Bounds are used only if they overlap a screen's working area and are at least
            // 400×300; the maximized flag applies even when the bounds were refused.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)) && bounds.Width >= 400 && bounds.Height >= 300)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
            }

            if (parts[4] == "1")
                WindowState = FormWindowState.Maximized;
        }
    }

    private void SavePlacement()
    {
        // While maximized or minimized, RestoreBounds keeps the normal size, so the next start can
        // restore it.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _services.Save(_services.Settings with
        {
            Window = $"{bounds.Left},{bounds.Top},{bounds.Width},{bounds.Height},{(WindowState == FormWindowState.Maximized ? 1 : 0)}",
        });
    }

    // ----- Updating -----------------------------------------------------

    /// <summary>The update note and link in the status bar, and the looking for updates.</summary>
    private void WireUpdates()
    {
        SmsUpdates updates = _services.Updates;

        _updateLink.LinkColor = _updateLink.ActiveLinkColor = _updateLink.VisitedLinkColor = Ui.Accent;
        // Both are inserted at the license label's current index. The result is state, note, link,
        // then license.
        _status.Items.Insert(_status.Items.IndexOf(_license), _updateNote);
        _status.Items.Insert(_status.Items.IndexOf(_license), _updateLink);

        _updateLink.Click += (_, _) => _updateChoice?.Invoke();
        _updateNoteGoes.Tick += (_, _) =>
        {
            _updateNoteGoes.Stop();
            _updateNote.Visible = false;
        };

        // Update notices may come from a background look, so they are handled on the window's
        // thread.
        updates.Changed += notice => Ui.Post(this, () => Updated(notice));

        // A change of whether to look for updates takes effect at once.
        _services.SettingsChanged += () =>
        {
            // Nothing is started for a window that is closed or about to restart.
            if (KeepsUpToDate && !IsDisposed && !StartAgain)
                updates.Look(_services.Settings.AutomaticUpdates);
        };

        Shown += (_, _) =>
        {
            // After an update, a note shows the new version for a minute; _updateNoteGoes hides
            // it.
            string? updated = updates.UpdatedFrom;
            if (updated is not null && !updates.Stalled)
            {
                _services.Log($"updated from version {updated} to {SmsLicensing.Version}");
                ShowUpdate($"Updated to version {SmsLicensing.Version}", "", null);
                _updateNoteGoes.Start();
            }

            if (KeepsUpToDate) updates.Look(_services.Settings.AutomaticUpdates);
        };

        FormClosed += (_, _) =>
        {
            // The looking is stopped when the window closes, whatever KeepsUpToDate says.
            updates.Look(false);
            _updateNoteGoes.Dispose();
        };
    }

    /// <summary>
    /// What a restart would interrupt: messages written and not sent or being
    /// sent, and other windows open, a menu open, or this window unable to
    /// take the focus.
    /// </summary>
    private OpenWork OpenNow()
    {
        // Counts the program's other visible windows.
        int other = Application.OpenForms.Cast<Form>().Count(f => f != this && f.Visible);

        bool menu = MainMenuStrip?.Items.OfType<ToolStripMenuItem>().Any(item => item.Pressed) == true;

        // The context menus are not forms of their own.
        bool popup = menu || (_list.ContextMenuStrip?.Visible ?? false) || _threadMenu.Visible;

        // The first figure counts unsent conversations plus one for a send in flight; the second
        // counts other windows plus one when a menu is open or this window cannot take the focus.
        // A draft during a send, with a menu open and no other window, gives 2 and 1.
        return new OpenWork(Unsent + (_sending ? 1 : 0), other + (popup || !CanFocus ? 1 : 0));
    }

    /// <summary>What the periodic look for updates has decided.</summary>
    private void Updated(UpdateNotice notice)
    {
        // Ignored once the window is closed or closing for a restart.
        if (IsDisposed || StartAgain) return;

        if (notice.Step == UpdateStep.Refused)
        {
            // A refused install shows an availability link whose click explains why the new
            // version was not put in place.
            ShowUpdate("", $"Version {notice.Version} is available", () =>
                Dialogs.Warn(this, NotReplaced(notice.Message)));
            return;
        }

        // An installed version restarts at once only when MayRelaunch finds nothing open;
        // otherwise it waits, with a Restart now link.
        if (notice.Step == UpdateStep.Installed && _services.Updates.MayRelaunch(OpenNow()))
        {
            _services.Log($"nothing is open: starting again on version {notice.Version}");
            Relaunch();
            return;
        }

        if (notice.Step == UpdateStep.Installed)
            ShowWaiting(notice.Version);
    }

    /// <summary>
    /// offered is false, so Restart now asks only when messages would be lost.
    /// </summary>
    private void ShowWaiting(string version) => ShowUpdate(
        $"Version {version} is installed and starts with the next launch", "Restart now", () => RestartNow(offered: false));

    private void ShowUpdate(string note, string link, Action? choice)
    {
        // The pending countdown is stopped, so a note shown now is not hidden by an earlier one's
        // timer.
        _updateNoteGoes.Stop();
        _updateNote.Text = note;
        _updateNote.Visible = note.Length > 0;
        _updateLink.Text = link;
        _updateLink.Visible = link.Length > 0;
        _updateChoice = choice;
    }

    /// <summary>What is said when the new version could not be put in place.</summary>
    private static string NotReplaced(string why) =>
        $"The new version could not be put in place: {why}\r\n\r\n" +
        "Where the program is in a folder only an administrator may write to, start it as administrator for the update, or run \"sms.exe --update\" from an elevated prompt.";

    /// <summary>
    /// Closes the window to start again on the new version. Where the closing
    /// was cancelled, the window stays as it was.
    /// </summary>
    private void Relaunch()
    {
        // StartAgain is set before Close, so OnFormClosing neither hides to the tray nor asks
        // about drafts. If the window is still there afterwards, the close was cancelled, and the
        // flag is cleared again.
        StartAgain = true;
        Close();

        if (!IsDisposed) StartAgain = false;
    }

    private void RestartNow(bool offered, IWin32Window? owner = null)
    {
        // With unsent messages, the user always confirms losing them. With none, a confirmation is
        // asked only when the restart was offered rather than chosen.
        string says = $"Version {_services.Updates.Installed} is installed and starts with the next launch of the program.";
        int losing = Unsent;
        IWin32Window? shown = owner ?? this;

        if (losing > 0 && !Dialogs.Confirm(shown, $"{says} Restart now and lose the {losing} message{(losing == 1 ? "" : "s")} written and not sent?", true))
            return;
        if (losing == 0 && offered && !Dialogs.Confirm(shown, $"{says} Restart now?", false))
            return;

        // Asked from another window (About): it is closed first, and the
        // restart follows once it has (ShowAbout).
        if (owner is Form about && !ReferenceEquals(about, this))
        {
            // About is closed first, and ShowAbout runs Relaunch once its modal loop has returned.
            _restartAfterAbout = true;
            about.Close();
            return;
        }

        Relaunch();
    }

    /// <summary>
    /// Looks for a new version and offers to install it, returning what is to
    /// be said of the answer; a failure is thrown.
    /// </summary>
    internal async Task<string> CheckForUpdatesAsync(IWin32Window owner)
    {
        SmsUpdates updates = _services.Updates;

        // The update key is fetched before looking, with the license service passed in.
        await SmsUpdates.FetchKeyAsync(_services.License);

        UpdateResult look = await updates.CheckAsync();
        // An empty answer is returned if the window closed during the await.
        if (IsDisposed) return "";

        string? installed = updates.Installed;
        // A version already installed and waiting, with nothing newer found, is offered for a
        // restart instead of being installed again.
        if (installed is not null && (!look.Available || look.Manifest?.Version == installed))
        {
            ShowWaiting(installed);
            RestartNow(offered: true, owner);
            return $"Version {installed} is installed and starts with the next launch.";
        }

        // Without an update key and without a license, nothing is installed, and the message says
        // how to activate.
        if (!updates.HasKey && !_services.License.Current.Licensed)
            return "Updates come with the license, and this copy is not activated: activate it with Change license key (the free license is enough).";

        // When nothing is available, a failure is thrown with its message as a sentence, so About
        // shows it as an error; otherwise the message is returned as the answer.
        if (!look.Available)
            return look.Failed ? throw new InvalidOperationException(Sentence(look.Message)) : Sentence(look.Message);

        string version = look.Manifest!.Version;
        // Filled only when the license's updates ended before the newest version, and names the
        // update end date and that newer version.
        string covered = look.Newest is null ? ""
            : $" It is the newest your license runs: its updates ended on {_services.License.Current.Signed?.UpdatesUntil:d}, and version {look.Newest.Version} was made after.";

        if (!Dialogs.Confirm(owner, $"Version {version} is available (this is {look.Current}).{covered} Install it now? The program starts again on it.", false))
            return $"Version {version} is available.";

        // Installs only after the user agreed; declining returns an answer naming the available
        // version.
        UpdateNotice result = await updates.InstallAsync();
        if (IsDisposed) return "";

        if (result.Step == UpdateStep.Refused)
        {
            Dialogs.Warn(owner, NotReplaced(result.Message));
            return $"Version {version} could not be put in place.";
        }
        // A step other than Installed or Refused is reported: Failed as an exception, anything
        // else as a sentence.
        if (result.Step != UpdateStep.Installed)
            return result.Step == UpdateStep.Failed ? throw new InvalidOperationException(Sentence(result.Message)) : Sentence(result.Message);

        // A completed install shows the waiting note, then asks for the restart in About's name.
        ShowWaiting(result.Version);
        RestartNow(offered: false, owner);
        return $"Version {result.Version} is installed and starts with the next launch.";
    }

    /// <summary>
    /// Capitalizes the first letter and adds a full stop, so "no update found" becomes "No update
    /// found."
    /// </summary>
    private static string Sentence(string message) =>
        char.ToUpperInvariant(message[0]) + message[1..] + ".";
}
