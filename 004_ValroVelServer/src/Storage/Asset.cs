namespace ValroVel.Server.Storage;

/// <summary>A file uploaded for the widget's design (a logo, a background, a sound), served at /assets/{FileName}.</summary>
internal sealed record Asset(long Id, string Name, string ContentType, long Size, string Sha256, long? CreatedBy, long CreatedAt)
{
    public string FileName => $"{Id}-{Name}";
}
