namespace Sms.Twilio;

/// <summary>What to ask Twilio for. Every part is optional and combines with the others.</summary>
public sealed record MessageQuery(
	string? To = null,
	string? From = null,
	DateOnly? SentOnOrAfter = null,
	int PageSize = 100);
