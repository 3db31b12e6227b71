namespace Remote.Terminal
{
	/// <summary>A terminal color — either left to the application's own default, a slot in the
	/// 256-color palette, or a 24-bit true color.</summary>
	public readonly struct TerminalColor : System.IEquatable<TerminalColor>
	{
		/// <summary>High byte marking a palette slot; the low byte is the index. Zero is the
		/// default, values in neither kind are reserved.</summary>
		private const int IndexedKind = 0x01000000;

		/// <summary>High byte marking a true color; the low three bytes are the RGB.</summary>
		private const int RgbKind = 0x02000000;

		// Default | Indexed(0..255) | Rgb(0x00RRGGBB), in the high byte.
		private readonly int _value;

		/// <summary>
		/// Every public factory masks its input, so index 300 wraps to slot 44 and red 256 becomes
		/// 0 rather than touching the kind byte.
		/// </summary>
		private TerminalColor(int value) => _value = value;

		/// <summary>The application's default foreground or background.</summary>
		public static TerminalColor Default => default;

		/// <summary>A slot in the 256-color palette (0-255).</summary>
		public static TerminalColor Indexed(int index) => new(IndexedKind | (index & 0xFF));

		/// <summary>A 24-bit true color.</summary>
		public static TerminalColor FromRgb(int red, int green, int blue)
			=> new(RgbKind | ((red & 0xFF) << 16) | ((green & 0xFF) << 8) | (blue & 0xFF));

		/// <summary>A 24-bit true color, given as 0xRRGGBB.</summary>
		public static TerminalColor FromRgb(int rgb) => new(RgbKind | (rgb & 0xFFFFFF));

		/// <summary>
		/// Only the all-zero value is the default, which makes default(TerminalColor) and a zeroed
		/// cell both count as default.
		/// </summary>
		public bool IsDefault => _value == 0;

		/// <summary>
		/// The high byte alone picks the kind, so any palette slot or RGB value, even black, is
		/// never equal to the default.
		/// </summary>
		public bool IsIndexed => (_value & unchecked((int)0xFF000000)) == IndexedKind;

		public bool IsRgb => (_value & unchecked((int)0xFF000000)) == RgbKind;

		/// <summary>The 0-255 palette slot, or -1 when <c>IsIndexed</c> is false.</summary>
		public int Index => IsIndexed ? _value & 0xFF : -1;

		/// <summary>The 0xRRGGBB value, or -1 when <c>IsRgb</c> is false.</summary>
		public int Rgb => IsRgb ? _value & 0xFFFFFF : -1;

		/// <summary>
		/// Every bit counts: a reserved high byte is never equal to an indexed or RGB color with
		/// the same low bytes.
		/// </summary>
		public bool Equals(TerminalColor other) => _value == other._value;

		public override bool Equals(object? obj) => obj is TerminalColor other && Equals(other);

		public override int GetHashCode() => _value;

		public static bool operator ==(TerminalColor left, TerminalColor right) => left._value == right._value;

		public static bool operator !=(TerminalColor left, TerminalColor right) => left._value != right._value;

		/// <summary>
		/// A reserved value falls through to the RGB form and prints its low three bytes.
		/// </summary>
		public override string ToString() => IsDefault ? "default" : IsIndexed ? $"index {Index}" : $"#{Rgb:X6}";
	}
}
