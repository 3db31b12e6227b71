namespace Sms.Twilio;

/// <summary>A phone number an account owns on Twilio's side.</summary>
public sealed record TwilioNumber(
	string Sid,
	string PhoneNumber,
	string FriendlyName,
	bool Sms,
	bool Mms);
