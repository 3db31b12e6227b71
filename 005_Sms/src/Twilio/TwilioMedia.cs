namespace Sms.Twilio;

/// <summary>An attachment a message refers to, located at <see cref="Uri"/>.</summary>
public sealed record TwilioMedia(string Sid, string ContentType, string Uri);
