// Windows Forms members of newer .NET that .NET Framework's lacks, or Mono's. There is no dark mode there: the colour mode stays
// Classic whatever is asked, a text box keeps its placeholder text without showing it, and a folder dialog opens at
// its initial folder by choosing it. A button that closes a modal form leaves it open, as on .NET, when its Click handler
// sets DialogResult back to None (Button, at the end).
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    internal enum SystemColorMode
    {
        Classic = 0,
        System = 1,
        Dark = 2,
    }

    internal static class FormsPolyfill
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Application)
        {
            public static bool IsDarkModeEnabled => false;

            public static void SetColorMode(SystemColorMode systemColorMode) { }
        }

        extension(Control control)
        {
            /// <summary>.NET Framework 4.7's, which Mono's Windows Forms lacks: logical units at 96 dpi in the screen's.</summary>
            public int LogicalToDeviceUnits(int value)
            {
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(value * graphics.DpiY / 96);
            }
        }

        extension(Control.ControlCollection controls)
        {
            public void AddRange(params Control[] added) => controls.AddRange(added);
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>The description is shown in the dialog, not as its title, whatever is asked.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }

            /// <summary>The folder the dialog opens at: the one it has chosen, until another is chosen.</summary>
            public string InitialDirectory
            {
                get => dialog.SelectedPath;
                set => dialog.SelectedPath = value;
            }
        }

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                }
            }
        }
    }
}

/// <summary>
/// The programs' buttons (this stands before Windows Forms' own for their <c>Button</c>). Mono closes a modal form the
/// moment a button sets its DialogResult, before the button's Click handlers run, so a handler that sets it back to
/// None to keep the form open, as .NET lets it, comes too late. Here the handlers run while the form's close is
/// raised, and a DialogResult set back to None cancels it.
/// </summary>
internal class Button : System.Windows.Forms.Button
{
    protected override void OnClick(EventArgs e)
    {
        var result = DialogResult;
        if (result == DialogResult.None || FindForm() is not { Modal: true } form)
        {
            base.OnClick(e);
            return;
        }
        System.ComponentModel.CancelEventHandler? clicked = null;
        clicked = (_, closing) =>
        {
            form.Closing -= clicked;
            DialogResult = DialogResult.None;
            try { base.OnClick(e); } finally { DialogResult = result; }
            closing.Cancel |= form.DialogResult == DialogResult.None;
        };
        form.Closing += clicked;
        form.DialogResult = result;
    }
}
