using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Remote.App;

/// <summary>
/// A modal box that runs asynchronous work once it is shown. It reports
/// the work's progress text, lets the user cancel, and hands any failure
/// back to the caller.
/// </summary>
internal sealed class WorkDialog : Form
{
    private Exception _failed;
    private bool _done;
    private readonly Label _doing = new() { Location = new(14, 14), Size = new(392, 20), AutoEllipsis = true };
    private readonly ProgressBar _bar = new() { Location = new(14, 42), Size = new(392, 14), Style = ProgressBarStyle.Marquee };
    private readonly CancellationTokenSource _stop = new();

    private WorkDialog(string title, Func<Action<string>, CancellationToken, Task> work)
    {
        Ui.BeginInit(this, title, 420, 106, true);
        ControlBox = false;

        Button cancel = Ui.NewButton("Cancel", ClientSize.Width - 102, ClientSize.Height - 38, 88);
        Controls.AddRange(new Control[] { _doing, _bar, cancel });

        Ui.EndInit(this);
        cancel.Click += delegate
        {
            // Disabling the button makes later clicks do nothing, and the work keeps running until
            // it notices the token.
            cancel.Enabled = false;
            _doing.Text = "Giving it up...";
            _stop.Cancel();
        };
        Shown += async delegate
        {
            // Progress posts that arrive after the work has finished keep the current text, so a
            // late report cannot overwrite the final state. A failure is stored, not thrown, so it
            // reaches the caller after the box closes.
            try { await work(text => Ui.Post(this, () => _doing.Text = _done ? _doing.Text : text), _stop.Token); }
            catch (Exception e) { _failed = e; }
            finally { _done = true; Close(); }
        };

        // The box stays open until the work has finished.
        FormClosing += (_, e) => e.Cancel = !_done;
    }

    public static async Task RunAsync(Control owner, string title, Func<Action<string>, CancellationToken, Task> work)
    {
        if (Dialogs.Headless)
        {
            // Without a screen the work runs with no progress shown.
            await work(_ => { }, CancellationToken.None);
            return;
        }

        using WorkDialog dialog = new(title, work);
        dialog.ShowDialog(owner.FindForm());
        // ShowDialog returns only after the work has ended, because closing is refused until then.
        if (dialog._failed is { } e)
            ExceptionDispatchInfo.Capture(e).Throw();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposed only with the form, after the work has finished, so the token is never used
        // after disposal.
        if (disposing) _stop.Dispose();
        base.Dispose(disposing);
    }
}
