namespace ValroVel.Server.Storage;

/// <summary>One saved version of the widget's design: its settings (JSON) and compiled CSS, a draft or the published one.</summary>
internal sealed record DesignVersion(
    long Id,
    long Version,
    string Config,
    string Css,
    string? Note,
    string Status,
    long? CreatedBy,
    string? CreatedByName,
    long CreatedAt,
    long? PublishedAt);
