namespace ValroVel.Server.Storage;

/// <summary>
/// A visitor record. Most contact details are nullable —
/// a brand-new visitor hasn't typed anything yet. <see cref="DisplayName"/>
/// falls back from name → email → phone → id.
/// </summary>
internal sealed record Visitor(
    long Id,
    string Channel,
    string? Phone,
    string? Name,
    string? Email,
    string? Ip,
    string? UserAgent,
    string? Language,
    string? Timezone,
    long FirstSeen,
    long LastSeen,
    long PageViews,
    string? ContactPhone = null,
    long? MergedInto = null)
{
    /// <summary>
    /// The visitor's phone number across every place it can live: the
    /// <see cref="Phone"/> field first, else the contact phone.
    /// </summary>
    public string? AnyPhone => string.IsNullOrEmpty(Phone) ? ContactPhone : Phone;

    public string DisplayName
    {
        get
        {
            // Empty strings count as missing, so a blank name falls through to email.
            if (!string.IsNullOrEmpty(Name)) return Name!;
            if (!string.IsNullOrEmpty(Email)) return Email!;
            // AnyPhone is used here, so a contact phone counts when Phone is empty.
            if (!string.IsNullOrEmpty(AnyPhone)) return AnyPhone!;
            // Never empty: with no details, Id 42 yields "Visitor 42".
            return "Visitor " + Id;
        }
    }
}
