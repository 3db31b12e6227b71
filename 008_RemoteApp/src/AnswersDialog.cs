using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// Questions asked in one box, each with a line to answer it on: what a server asks while signing in, a
/// password, or a name the program needs.  A question that is not to be echoed hides what is typed.
/// </summary>
internal sealed class AnswersDialog : Form
{
	private readonly List<TextBox> _boxes = [];

	public AnswersDialog(string title, string instruction, params SshPrompt[] prompts)
	{
		Ui.BeginInit(this, title, 420, 0);
		var y = 14;
		// The instruction, when there is one, stands above the questions, as tall as its words need.
		if (instruction.Trim().Length > 0)
		{
			var said = new Label { Text = instruction.Trim(), Location = new Point(14, y), MaximumSize = new Size(392, 0), AutoSize = true };
			Controls.Add(said);
			y += said.PreferredHeight + 10;
		}
		foreach (var prompt in prompts)
		{
			Controls.Add(new Label { Text = prompt.Text.Trim(), Location = new Point(14, y), Size = new Size(392, 18), AutoEllipsis = true });
			var box = Ui.NewText(14, y + 20, 392, "", secret: !prompt.Echo);
			_boxes.Add(box);
			Controls.Add(box);
			y += 52;
		}
		ClientSize = new Size(ClientSize.Width, y + 48);
		Ui.OkCancel(this);
		Ui.EndInit(this);
	}

	/// <summary>What was typed, one answer for each question, in their order.</summary>
	public string[] Answers => [.. _boxes.Select(box => box.Text)];

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		Ui.TitleBar(this);
	}
}
