namespace Remote.Terminal
{
	/// <summary>A find hit: where it sits in the buffer and how wide it is.</summary>
	public readonly struct TextMatch
	{
		/// <summary>
		/// Nothing here checks that the end follows the start or that Length matches the span;
		/// callers keep them consistent.
		/// </summary>
		public TextMatch(int line, int column, int length, int endLine, int endColumn)
		{
			Line = line;
			Column = column;
			Length = length;
			EndLine = endLine;
			EndColumn = endColumn;
		}

		/// <summary>Single-line match.</summary>
		public TextMatch(int line, int column, int length) : this(line, column, length, line, column + length)
		{
		}

		public int Line { get; }

		public int Column { get; }

		public int Length { get; }

		/// <summary>The line where the text ends.</summary>
		public int EndLine { get; }

		/// <summary>The column where the text ends.</summary>
		public int EndColumn { get; }

		public override string ToString() => $"{Line}:{Column}+{Length}";
	}
}
