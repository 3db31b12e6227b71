using Remote.Database;
using Remote.Scripting;
using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// Scripts and batches, from the Tools menu: the scripts of this computer, written and checked as they are typed;
/// and a batch - servers, each with the script to run on it - run together, so many at once, in a run window of
/// its own.
/// </summary>
internal sealed class AutomationForm : Form
{
	private readonly AppServices _services;
	private readonly ListBox _scripts = new() { Dock = DockStyle.Fill, IntegralHeight = false };
	private readonly ScriptEditor _editor = new() { Dock = DockStyle.Fill };
	private readonly Label _problem = new() { AutoSize = true };
	private readonly Button _save = Ui.NewButton("Save", 0, 0, 88);
	private readonly ListView _steps = new()
	{
		Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true,
	};
	private readonly NumericUpDown _atOnce = new() { Minimum = 1, Maximum = 32, Value = 4, Width = Ui.Px(56) };
	private readonly CheckBox _stopOnFailure = new() { Text = "Stop at the first failure", AutoSize = true };
	/// <summary>The script in the editor, and its text as last kept; null while none is open.</summary>
	private string? _open;
	private string _saved = "";
	private bool _choosing;

	public AutomationForm(AppServices services)
	{
		_services = services;
		Ui.BeginInit(this, "Scripts and batches", 900, 600, false);
		MinimumSize = new Size(Ui.Px(640), Ui.Px(400));
		ShowInTaskbar = false;
		var tabs = new TabControl { Dock = DockStyle.Fill };
		tabs.TabPages.Add(ScriptsPage());
		tabs.TabPages.Add(BatchPage());
		Controls.Add(tabs);
		Ui.EndInit(this);
		FillScripts();
		if (_scripts.Items.Count > 0) _scripts.SelectedIndex = 0;
		else Open(null);
	}

	private TabPage ScriptsPage()
	{
		var page = new TabPage("Scripts") { Padding = new Padding(Ui.Px(6)) };
		var made = Ui.NewButton("New...", 0, 0, 72);
		var renamed = Ui.NewButton("Rename...", 0, 0, 72);
		var deleted = Ui.NewButton("Delete", 0, 0, 72);
		made.Click += (_, _) => NewScript();
		renamed.Click += (_, _) => RenameScript();
		deleted.Click += (_, _) => DeleteScript();
		var tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Ui.Px(40) };
		tools.Controls.AddRange([made, renamed, deleted]);
		var left = new Panel { Dock = DockStyle.Left, Width = Ui.Px(250) };
		left.Controls.Add(_scripts);
		left.Controls.Add(tools);
		var foot = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(40) };
		foot.Controls.AddRange([_problem, _save]);
		foot.Layout += (_, _) =>
		{
			_save.Location = new Point(foot.ClientSize.Width - _save.Width - Ui.Px(4), Ui.Px(6));
			_problem.Location = new Point(Ui.Px(8), Ui.Px(12));
		};
		var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(6), 0, 0, 0) };
		right.Controls.Add(_editor);
		right.Controls.Add(foot);
		page.Controls.Add(right);
		page.Controls.Add(left);

		_scripts.SelectedIndexChanged += (_, _) =>
		{
			if (_choosing || _scripts.SelectedItem as string == _open) return;
			if (MayLeave()) Open(_scripts.SelectedItem as string);
			else { _choosing = true; _scripts.SelectedItem = _open; _choosing = false; }
		};
		_editor.Edited += Told;
		_editor.Checked += _ => Told();
		_save.Click += (_, _) => Save();
		return page;
	}

	private TabPage BatchPage()
	{
		var page = new TabPage("Batch") { Padding = new Padding(Ui.Px(6)) };
		_steps.Columns.Add("Server", Ui.Px(320));
		_steps.Columns.Add("Script", Ui.Px(240));
		var add = Ui.NewButton("Add servers...", 0, 0, 110);
		var change = Ui.NewButton("Change script...", 0, 0, 110);
		var remove = Ui.NewButton("Remove", 0, 0, 80);
		var run = Ui.NewButton("Run", 0, 0, 88);
		add.Click += (_, _) => AddServers();
		change.Click += (_, _) => ChangeScript();
		remove.Click += (_, _) => { foreach (ListViewItem item in _steps.SelectedItems) _steps.Items.Remove(item); };
		run.Click += (_, _) => Run();
		var tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Ui.Px(44), Padding = new Padding(0, Ui.Px(6), 0, 0) };
		tools.Controls.AddRange([add, change, remove,
			new Label { Text = "At once:", AutoSize = true, Margin = new Padding(Ui.Px(16), Ui.Px(8), 0, 0) }, _atOnce, _stopOnFailure, run]);
		_stopOnFailure.Margin = new Padding(Ui.Px(12), Ui.Px(6), Ui.Px(12), 0);
		page.Controls.Add(_steps);
		page.Controls.Add(tools);
		return page;
	}

	private void FillScripts()
	{
		_choosing = true;
		_scripts.Items.Clear();
		_scripts.Items.AddRange([.. _services.Scripts.Names()]);
		_scripts.SelectedItem = _open;
		_choosing = false;
	}

	/// <summary>Opens a script in the editor, or none.</summary>
	private void Open(string? name)
	{
		var text = "";
		if (name is not null)
			try { text = _services.Scripts.Read(name); }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); name = null; }
		_open = name;
		_saved = text;
		_editor.Script = text;
		_editor.ReadOnly = name is null;
		Told();
	}

	/// <summary>What the foot says: the script's first flaw, or whether it is kept.</summary>
	private void Told()
	{
		var changed = _open is not null && _editor.Script != _saved;
		_save.Enabled = changed;
		Text = "Scripts and batches" + (_open is null ? "" : " - " + _open + (changed ? " *" : ""));
		_problem.ForeColor = _editor.Problem is null ? Ui.Muted : Ui.Bad;
		_problem.Text = _open is null ? "New... makes a script to write."
			: _editor.Problem is { } problem ? $"Line {problem.Line}: {problem.Message}"
			: changed ? "Not saved." : "";
	}

	private bool Save()
	{
		if (_open is null) return true;
		try { _services.Scripts.Write(_open, _editor.Script); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); return false; }
		_saved = _editor.Script;
		Told();
		return true;
	}

	/// <summary>True when leaving the script loses nothing, or only what the user chose to lose.</summary>
	private bool MayLeave()
	{
		if (_open is null || _editor.Script == _saved) return true;
		return Dialogs.Ask(this, $"Save the script {_open} first?") switch
		{
			DialogResult.Yes => Save(),
			DialogResult.No => true,
			_ => false,
		};
	}

	/// <summary>A name for a script, asked for; null when none or a bad one was given.</summary>
	private string? AskName(string title, string value)
	{
		using var dialog = new AnswersDialog(title, "", new SshPrompt("Name of the script:", true));
		dialog.Controls.OfType<TextBox>().First().Text = value;
		if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Answers[0].Trim() is not { Length: > 0 } name) return null;
		if (!SqlScriptStore.IsName(name))
		{
			Dialogs.Warn(this, "A script's name is a file's: it cannot hold \\ / : * ? \" < > |.");
			return null;
		}
		if (_services.Scripts.Names().Contains(name, StringComparer.OrdinalIgnoreCase))
		{
			Dialogs.Warn(this, $"There is a script {name} already.");
			return null;
		}
		return name;
	}

	private void NewScript()
	{
		if (!MayLeave() || AskName("New script", "") is not { } name) return;
		try { _services.Scripts.Write(name, ""); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); return; }
		Open(name);
		FillScripts();
		_editor.Focus();
	}

	private void RenameScript()
	{
		if (_open is not { } name || AskName("Rename the script", name) is not { } to) return;
		try { _services.Scripts.Rename(name, to); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); return; }
		_open = to;
		foreach (ListViewItem item in _steps.Items)
			if (item.Tag is BatchStep step && step.Script == name) Put(item, step with { Script = to });
		FillScripts();
		Told();
	}

	private void DeleteScript()
	{
		if (_open is not { } name || !Dialogs.Confirm(this, $"Delete the script {name}?", danger: true)) return;
		try { _services.Scripts.Delete(name); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); return; }
		Open(null);
		FillScripts();
		if (_scripts.Items.Count > 0) _scripts.SelectedIndex = 0;
	}

	/// <summary>Shows a step of the batch on its row.</summary>
	private void Put(ListViewItem item, BatchStep step)
	{
		item.Tag = step;
		item.SubItems[0].Text = _services.Sessions.Find(step.Session)?.DisplayName ?? "(a session that is gone)";
		item.SubItems[1].Text = step.Script;
	}

	private void AddServers()
	{
		using var dialog = new PickServersDialog(_services, null);
		if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Script is not { } script) return;
		foreach (var session in dialog.Chosen)
		{
			var item = new ListViewItem(["", ""]);
			Put(item, new BatchStep(session, script));
			_steps.Items.Add(item);
		}
	}

	private void ChangeScript()
	{
		var chosen = _steps.SelectedItems.Cast<ListViewItem>().ToList();
		if (chosen.Count == 0 || chosen[0].Tag is not BatchStep first) return;
		using var dialog = new PickServersDialog(_services, first.Script);
		if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Script is not { } script) return;
		foreach (var item in chosen)
			if (item.Tag is BatchStep step) Put(item, step with { Script = script });
	}

	/// <summary>Runs the batch: each step's script, read now, on its saved session, as the license allows.</summary>
	private void Run()
	{
		var jobs = new List<ScriptJob>();
		foreach (var step in _steps.Items.Cast<ListViewItem>().Select(item => item.Tag).OfType<BatchStep>())
		{
			if (_services.Sessions.Find(step.Session) is not { } profile) continue;
			string text;
			try { text = _services.Scripts.Read(step.Script); }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Warn(this, error.Message); return; }
			jobs.Add(new ScriptJob
			{
				Profile = profile, Server = profile.DisplayName, ScriptName = step.Script, ScriptText = text,
				Refusal = _services.Licensed.Refusal(profile),
			});
		}
		if (jobs.Count == 0)
		{
			Dialogs.Info(this, "Add the servers to run on first: Add servers...");
			return;
		}
		new RunForm(_services, $"A batch on {jobs.Count} server{(jobs.Count == 1 ? "" : "s")}", jobs, (int)_atOnce.Value, _stopOnFailure.Checked).Show(this);
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		if (e.CloseReason == CloseReason.UserClosing && !MayLeave()) e.Cancel = true;
		base.OnFormClosing(e);
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		Ui.TitleBar(this);
	}
}
