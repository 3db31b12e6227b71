namespace Sms.Twilio;

/// <summary>One message, as Twilio saw it.</summary>
public sealed record TwilioMessage(
	string Sid,
	string From,
	string To,
	string Body,
	string Status,
	string Direction,
	DateTimeOffset? DateSent,
	DateTimeOffset DateCreated,
	int NumMedia,
	int NumSegments,
	int? ErrorCode,
	string? ErrorMessage,
	string? Price,
	string? PriceUnit)
{
	/// <summary>True for a message that came in rather than one that went out.</summary>
	public bool Inbound => Direction == "inbound";

	/// <summary>When the message was sent, or failing that, when Twilio recorded it.</summary>
	public DateTimeOffset Time => DateSent ?? DateCreated;
}
