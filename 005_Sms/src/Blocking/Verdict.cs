using Sms.Phones;

namespace Sms.Blocking;

/// <summary>Whether a sender is held out, and the parts a view needs to say so.</summary>
public sealed record Verdict(bool Blocked, string Reason, string Code, Country? Country, bool Named)
{
    /// <summary>Not blocked, which a window shows nothing at all for.</summary>
    public static readonly Verdict Through = new(false, "", "", null, Named: false);
}
