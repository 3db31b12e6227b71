/*
 * Feeds escape sequences and text to TerminalEmulator through Write, then checks cells, cursor
 * position, screen text and search results. Rows given to the At helper count from the top of the
 * visible screen. Find reports line numbers that also count the scrollback.
 */
using Remote.Terminal;

namespace Remote.Tests;

public class TerminalTests
{
    /// <summary>
    /// GetLine indexes the scrollback and the screen as one list, so adding ScrollbackCount turns a
    /// screen row into an index in that list.
    /// </summary>
    private static Cell At(TerminalEmulator terminal, int row, int column) => terminal.GetLine(terminal.ScrollbackCount + row)[column];

    [Fact]
    public void EscapesSetTextAndAttributes()
    {
        var terminal = new TerminalEmulator(20, 4);
        // SGR 1, 4 and 31 make "Hi" bold, underlined and palette colour 1, and 0 clears them
        // before " there". On the second row, 38;2;1;2;3 sets the colour 0x010203 and 9 adds
        // strikethrough.
        terminal.Write("\e[1;4;31mHi\e[0m there\r\n\e[38;2;1;2;3;9mrgb\e[m");

        // Rows are joined by CRLF, so four rows give three separators, and the two blank rows come
        // out empty.
        Assert.Equal("Hi there\r\nrgb\r\n\r\n", terminal.GetScreenText());
        Assert.Equal(CellFlags.Bold | CellFlags.Underline, At(terminal, 0, 0).Flags);
        Assert.Equal(TerminalColor.Indexed(1), At(terminal, 0, 1).Foreground);
        Assert.Equal(CellFlags.None, At(terminal, 0, 3).Flags);
        Assert.Equal(CellFlags.Strikethrough, At(terminal, 1, 0).Flags);
        Assert.Equal(0x010203, At(terminal, 1, 0).Foreground.Rgb);
    }

    [Fact]
    public void CursorIsSavedAndRestoredPerScreen()
    {
        var terminal = new TerminalEmulator(20, 6);
        // DECSC keeps the position and the attributes; DECRC brings both back.
        terminal.Write("\e[3;5H\e[1m\e7\e[0m\e[1;1Hxx\e8y");
        // CSI 3;5H is one-based, so the saved spot is row 2, column 4. ESC 8 brings back that spot
        // and the bold, so "y" lands there in bold and the cursor moves on to column 5.
        Assert.Equal((2, 5), (terminal.CursorRow, terminal.CursorColumn));
        Assert.Equal(CellFlags.Bold, At(terminal, 2, 4).Flags);

        // CSI s / u do the same.
        terminal.Write("\e[4;2H\e[s\e[6;6H\e[u");
        Assert.Equal((3, 1), (terminal.CursorRow, terminal.CursorColumn));

        // 1049 saves the cursor on the way in, restores it on the way out, and the primary screen
        // comes back unchanged.
        terminal.Write("\e[?1049h");
        Assert.True(terminal.AlternateScreenActive);
        // ESC 7 here saves row 0, column 9, so "!" follows "alternate". That save does not replace
        // the one 1049 made, because leaving still restores row 3, column 1.
        terminal.Write("\e[1;1Halternate\e7\e[5;5H\e8!");
        Assert.Equal("alternate!", terminal.GetScreenText().Split("\r\n")[0]);
        terminal.Write("\e[?1049l");
        Assert.False(terminal.AlternateScreenActive);
        Assert.Equal((3, 1), (terminal.CursorRow, terminal.CursorColumn));
        Assert.Equal("xx", terminal.GetScreenText().Split("\r\n")[0]);
    }

    [Fact]
    public void WideAndCombiningCharactersTakeTheirColumns()
    {
        var terminal = new TerminalEmulator(10, 3);
        terminal.Write("漢a e\u0301");

        Assert.Equal(CellFlags.Wide, At(terminal, 0, 0).Flags & CellFlags.Wide);
        Assert.Equal(CellFlags.WideTail, At(terminal, 0, 1).Flags & CellFlags.WideTail);
        Assert.Equal('a', At(terminal, 0, 2).Rune);
        // The accent joins the e and takes no column of its own.
        Assert.Equal(5, terminal.CursorColumn);
        Assert.Equal("漢a e\u0301", terminal.GetScreenText().Split("\r\n")[0]);

        // A wide character that does not fit in the last column wraps whole.
        terminal.Write("\e[2;10H漢");
        Assert.Equal('漢', At(terminal, 2, 0).Rune);
    }

    [Fact]
    public void SearchFindsTextInTheScrollbackAndAcrossWrappedLines()
    {
        var terminal = new TerminalEmulator(10, 3);
        // Eight CRLF lines and a 16-character line that wraps into two make ten lines. With three
        // rows on screen, seven go to the scrollback.
        for (int i = 0; i < 8; i++) terminal.Write($"line {i}\r\n");
        terminal.Write("0123456789needle");

        Assert.Equal(7, terminal.ScrollbackCount);
        var hit = Assert.Single(terminal.Find("LINE 2"));
        Assert.Equal((2, 0, 6), (hit.Line, hit.Column, hit.Length));
        Assert.Empty(terminal.Find("LINE 2", caseSensitive: true));

        var across = Assert.Single(terminal.Find("89ne"));
        Assert.Equal((8, 8, 9, 2), (across.Line, across.Column, across.EndLine, across.EndColumn));
    }
}
