/*
 * Holds one-byte codes: seven channel numbers from 0x00 to 0x06, then groups of message codes that
 * restart at 0x01.
 */
namespace Remote.Link;

public static class Channels
{
	public const byte Session = 0x00;
	public const byte Screen = 0x01;
	public const byte Input = 0x02;
	public const byte Clipboard = 0x03;
	public const byte Files = 0x04;
	public const byte Manage = 0x05;
	public const byte Shell = 0x06;
	/// <summary>
	/// Codes repeat across groups, so SessionJson, ScreenLayout and InputMouse are all 0x01 and
	/// compare equal.
	/// </summary>
	public const byte SessionJson = 0x01;
	public const byte ScreenLayout = 0x01;
	public const byte ScreenH264 = 0x02;
	public const byte ScreenTiles = 0x03;
	public const byte ScreenCursorShape = 0x04;
	public const byte ScreenCursorPosition = 0x05;
	/// <summary>
	/// ScreenAck and ScreenKeyFrame are 0x10 and 0x11, apart from the Screen codes 0x01 to 0x05.
	/// </summary>
	public const byte ScreenAck = 0x10;
	public const byte ScreenKeyFrame = 0x11;
	public const byte InputMouse = 0x01;
	public const byte InputWheel = 0x02;
	public const byte InputKey = 0x03;
	public const byte InputText = 0x04;
	public const byte InputRelative = 0x05;
	public const byte InputReleaseAll = 0x06;
	public const byte ClipboardText = 0x01;
	public const byte ClipboardImage = 0x02;
	public const byte ClipboardFiles = 0x03;
	/// <summary>
	/// Request, Answer, Data and End have no group prefix.
	/// </summary>
	public const byte Request = 0x01;
	public const byte Answer = 0x02;
	public const byte Data = 0x03;
	public const byte End = 0x04;
	public const byte ShellOpen = 0x01;
	public const byte ShellData = 0x02;
	public const byte ShellResize = 0x03;
	public const byte ShellExit = 0x04;
}
