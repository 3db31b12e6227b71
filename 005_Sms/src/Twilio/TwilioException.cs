namespace Sms.Twilio;

/// <summary>A failure talking to Twilio. <see cref="Status"/> is the HTTP status, or zero
/// when there was no response at all; <see cref="Code"/> is Twilio's own error code, when the
/// failure body carried one.</summary>
public sealed class TwilioException(int status, int? code, string message, Exception? inner = null)
	: Exception(message, inner)
{
	/// <summary>The HTTP status of the failed request, or zero when there was no response.</summary>
	public int Status { get; } = status;

	/// <summary>Twilio's own error code, when the failure body carried one.</summary>
	public int? Code { get; } = code;

	/// <summary>
	/// True when the credentials themselves are the problem: a 401 or 403 that carries no
	/// Twilio error code, or carries 20003 or 20005.
	/// </summary>
	public bool Unauthorized => Status is 401 or 403 && Code is null or 20003 or 20005;

	/// <summary>True when no response came back at all.</summary>
	public bool Network => Status == 0;
}
