using Remote.Sessions;
using Remote.Ssh;

namespace Remote.App;

/// <summary>
/// What a session asks while it connects - whether to trust the server's key, the answers to its
/// questions, a password or a passphrase - asked in this program's windows, on the window's own thread,
/// whichever thread the session is on.  What the server says before signing in goes to the given
/// callback.  Nothing is asked while the program runs headless: each question is then left unanswered.
/// </summary>
internal sealed class UiPrompts(Control? owner, Action<string> said) : ISessionPrompts
{
	public void Banner(string text) => said(text);

	public async Task<bool> AcceptHostKeyAsync(HostKeyQuestion question, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var where = question.Port == 22 ? question.Host : question.Host + ":" + question.Port;
		var text = question.Status == HostKeyStatus.Changed
			? $"The key of {where} is not the one it had before.\r\n\r\nNow: {question.Key.Type} {question.Key.Sha256Fingerprint}\r\n" +
			  string.Concat(question.Known.Select(known => $"Before: {known.Type} {known.Sha256Fingerprint}\r\n")) +
			  "\r\nThis happens when the server was set up again, and also when someone stands between this computer and it. Trust the new key, and keep it in place of the old one?"
			: $"{where} is not known yet. Its key is\r\n\r\n{question.Key.Type} {question.Key.Sha256Fingerprint}\r\n\r\nTrust it, and keep it for the next time?";
		return await OnWindow(window => Dialogs.Confirm(window, text, danger: question.Status == HostKeyStatus.Changed, defaultYes: question.Status != HostKeyStatus.Changed), false);
	}

	public Task<string?[]?> AnswersAsync(string title, SshPromptRequest request, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var instruction = string.Join("\r\n\r\n", new[] { request.Name, request.Instruction }.Where(line => line.Trim().Length > 0));
		return OnWindow<string?[]?>(window =>
		{
			if (Dialogs.Headless) return null;
			using var dialog = new AnswersDialog(title, instruction, [.. request.Prompts]);
			return dialog.ShowDialog(window) == DialogResult.OK ? dialog.Answers : null;
		}, null);
	}

	/// <summary>A password or passphrase; <paramref name="retry"/> says the one before was wrong.</summary>
	public Task<string?> SecretAsync(string title, string prompt, bool retry = false, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		return OnWindow(window =>
		{
			if (Dialogs.Headless) return null;
			using var dialog = new AnswersDialog(title, retry ? "That was not right: try again." : "", new SshPrompt(prompt, false));
			return dialog.ShowDialog(window) == DialogResult.OK ? dialog.Answers[0] : null;
		}, (string?)null);
	}

	/// <summary>Asks on the thread of the owner's window, or of the program's first window when there is
	/// no owner; a window gone before it could ask gives <paramref name="gone"/>.</summary>
	private async Task<T> OnWindow<T>(Func<IWin32Window?, T> ask, T gone)
	{
		Control? window = owner is { IsDisposed: false, IsHandleCreated: true } ? owner : Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.IsHandleCreated);
		if (window is null) return ask(null);
		var answer = gone;
		return await Ui.Ask(window, () => { answer = ask(window.FindForm() ?? window); return true; }) ? answer : gone;
	}
}
