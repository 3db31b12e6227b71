namespace ValroVel.Server.Storage;

/// <summary>A file uploaded for the widget's design (a logo, a background, a sound), served at /assets/{FileName}.</summary>
internal sealed record Asset(long Id, string Name, string ContentType, long Size, string Sha256, long? CreatedBy, long CreatedAt)
{
    // The name the asset pattern takes: the id, the start of the SHA-256 and the type's extension.
    public string FileName => $"{Id}-{Sha256[..8]}.{(ContentType == "image/jpeg" ? "jpg" : ContentType["image/".Length..])}";
}
