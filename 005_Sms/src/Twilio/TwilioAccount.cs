namespace Sms.Twilio;

/// <summary>A Twilio account.</summary>
public sealed record TwilioAccount(
	string Sid,
	string FriendlyName,
	string Status,
	string Type);
