/*
 * StoredMessage is the locally saved form of a Twilio message, written as JSON. The derived
 * properties Line, Party, Pending and Failed are not saved. FromTwilio builds one from a fetched
 * message. Update refreshes it from a later fetch and reports whether the status, time, error code
 * or body changed. Copy gives a shallow clone. Conversation pairs a line and party with its last
 * message and two counts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Sms.Twilio;
namespace Sms.Messages;
public sealed class StoredMessage
{
    public string Sid { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Outgoing { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset Time { get; set; }
    public int Parts { get; set; } = 1;
    public int Media { get; set; }
    public int? ErrorCode { get; set; }
    public string? Error { get; set; }
    public bool Read { get; set; } = true;
    public string? Blocked { get; set; }
    public bool DeletedAtTwilio { get; set; }
    /// <summary>
    /// Line is our own number: From when outgoing, To when incoming. Party is the other side.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Line => Outgoing ? From : To;
    [System.Text.Json.Serialization.JsonIgnore] public string Party => Outgoing ? To : From;
    /// <summary>
    /// The 'is' pattern binds tighter than &amp;&amp;, so this requires Outgoing and one of the
    /// listed statuses.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Pending => Outgoing && Status is "accepted" or "scheduled" or "queued" or "sending";
    [System.Text.Json.Serialization.JsonIgnore] public bool Failed => Outgoing && Status is "failed" or "undelivered" or "canceled";
    public static StoredMessage FromTwilio(TwilioMessage message) => new()
    { Sid = message.Sid, From = message.From, To = message.To, Body = message.Body, Outgoing = !message.Inbound,
      Status = message.Status, Time = message.Time, Parts = Math.Max(1, message.NumSegments), Media = message.NumMedia,
      ErrorCode = message.ErrorCode, Error = message.ErrorMessage };

    internal bool Update(TwilioMessage message)
    {
        // Only these four fields count as a change. A different error text, part count or media
        // count alone returns false.
        bool changed = Status != message.Status || Time != message.Time || ErrorCode != message.ErrorCode || Body != message.Body;
        Status = message.Status; Time = message.Time; ErrorCode = message.ErrorCode; Error = message.ErrorMessage; Body = message.Body;
        // Media never shrinks: a stored 2 stays 2 when a later fetch reports 0.
        Parts = Math.Max(1, message.NumSegments); Media = Math.Max(Media, message.NumMedia);
        return changed;
    }
    internal StoredMessage Copy() => (StoredMessage)MemberwiseClone();
}
public sealed record Conversation(string Line, string Party, StoredMessage Last, int Unread, int Count);
