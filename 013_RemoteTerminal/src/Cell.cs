using System.Runtime.InteropServices;
namespace Remote.Terminal
{
	/// <summary>One cell of an emulated row.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct Cell
	{
		/// <summary>
		/// Zero and a space both read as blank; the right half of a wide character is told apart by
		/// WideTail, not by its rune.
		/// </summary>
		public readonly int Rune;

		public readonly CellFlags Flags;

		public readonly TerminalColor Foreground;

		public readonly TerminalColor Background;

		public Cell(int rune, CellFlags flags, TerminalColor foreground, TerminalColor background)
		{
			Rune = rune;
			Flags = flags;
			Foreground = foreground;
			Background = background;
		}

		/// <summary>True when this cell has nothing on it.</summary>
		/// <remarks>A wide character's right half is never blank.</remarks>
		public bool IsBlank => (Rune is 0 or ' ') && (Flags & CellFlags.WideTail) == 0;

		/// <summary>The pad cell — no rune and no attributes at all.</summary>
		internal bool IsUntouched => Rune == 0 && (ushort)Flags == 0 && Foreground.IsDefault && Background.IsDefault;
	}
}
