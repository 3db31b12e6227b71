namespace Remote.App;

/// <summary>
/// A page on the connections strip.
/// </summary>
internal interface IStripPage
{
	/// <summary>What the tile reads.</summary>
	string Title { get; }

	/// <summary>On while the page is the one being worked on.</summary>
	bool Marked { get; }
	/// <summary>How the tile's edge is drawn.</summary>
	PageMark Mark { get; }
	/// <summary>Never dragged away nor closed.</summary>
	bool Fixed { get; }
	/// <summary>The tile's tooltip.</summary>
	string Tip { get; }
	/// <summary>Raised when what the tile shows has changed.</summary>
	event Action Changed;

	/// <summary>
	/// The picture the tile is drawn with, when the page has one; null by default.
	/// </summary>
	Image? Picture => null;
}
