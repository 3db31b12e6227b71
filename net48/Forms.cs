// Windows Forms members of newer .NET that .NET Framework's lacks. There is no dark mode there: the colour mode stays
// Classic whatever is asked, and a text box keeps its placeholder text without showing it.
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
