namespace Sms.Phones;

/// <summary>One country within a calling-code group.</summary>
public sealed record Country(string Code, string Name, string CallingCode)
{
    /// <summary>
    /// Renders as the name followed by the shared calling code, e.g. "Canada (+1)". A country
    /// matched by a longer prefix such as 1204 still shows its shared code, not that prefix.
    /// </summary>
    public override string ToString() => Name + " (+" + CallingCode + ")";
}
