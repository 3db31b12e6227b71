namespace Sms.Twilio;

// An attachment of a message: its name, content type and bytes.
public sealed record Attachment(string Name, string ContentType, byte[] Data);
