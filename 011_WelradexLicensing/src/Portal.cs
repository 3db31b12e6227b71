namespace Welradex.Licensing;

/// <summary>The license portal, where licences (the free one too) are got and managed.</summary>
public static class Portal
{
    /// <summary>The portal's address, as messages show it.</summary>
    public static string DisplayUrl => "https://license.example";
}
