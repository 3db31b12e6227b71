/*
 * Stores each message's attachments in media/<sid> under the given directory. Keep writes the new
 * set into a sibling "<sid>.new" folder. It then deletes the old folder, moves the staging folder
 * into place and lists the result. Folder throws ArgumentException for an empty SID or one with
 * anything but ASCII letters and digits.
 */
namespace Sms.Messages;
public sealed class MediaCache(string directory)
{
    private readonly string _root = Path.Combine(directory, "media");
    public IReadOnlyList<string> Files(string sid)
    {
        string folder = Folder(sid);
        if(!Directory.Exists(folder)) return [];
        // Sorting is by name, ignoring case, so with ten or more files "10.png" comes before
        // "2.jpg".
        return [.. Directory.EnumerateFiles(folder).Where(f => !f.EndsWith(".new", StringComparison.Ordinal)).Order(StringComparer.OrdinalIgnoreCase)];
    }
    public bool Has(string sid) => Files(sid).Count > 0;
    public IReadOnlyList<string> Keep(string sid, IReadOnlyList<(string ContentType, byte[] Content)> files)
    {
        string folder = Folder(sid); string staging = folder + ".new";
        // Leftover staging content is cleared first, so files from an earlier run cannot mix in.
        if(Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        for(int i = 0; i < files.Count; i++)
            File.WriteAllBytes(Path.Combine(staging, (i + 1) + Extension(files[i].ContentType)), files[i].Content);
        if(Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.Move(staging, folder);
        return Files(sid);
    }
    /// <summary>
    /// IO and access errors are swallowed. An invalid SID still throws, because Folder runs before
    /// the try's catch can apply.
    /// </summary>
    public void Delete(string sid) { try { if(Directory.Exists(Folder(sid))) Directory.Delete(Folder(sid), true); } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { } }
    public static bool IsPicture(string path)
    { string x = Path.GetExtension(path).ToLowerInvariant(); return x is ".jpg" or ".png" or ".gif" or ".bmp"; }
    /// <summary>
    /// Parameters after ';' are dropped and case ignored: "Image/JPEG; name=a" gives ".jpg".
    /// Unknown types give ".bin".
    /// </summary>
    public static string Extension(string contentType) => contentType.ToLowerInvariant().Split(';')[0].Trim() switch
    { "image/jpeg" or "image/jpg" => ".jpg", "image/png" => ".png", "image/gif" => ".gif", "image/bmp" => ".bmp",
      "image/webp" => ".webp", "image/heic" => ".heic", "video/mp4" => ".mp4", "video/3gpp" => ".3gp",
      "audio/mpeg" => ".mp3", "audio/amr" => ".amr", "text/vcard" or "text/x-vcard" => ".vcf", "text/calendar" => ".ics",
      "application/pdf" => ".pdf", "text/plain" => ".txt", _ => ".bin" };
    /// <summary>
    /// Only jpg, jpeg, png and gif map back. Every other extension, .bmp included, gives
    /// application/octet-stream.
    /// </summary>
    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", _ => "application/octet-stream" };
    private string Folder(string sid) => sid.All(char.IsAsciiLetterOrDigit) && sid.Length > 0
        ? Path.Combine(_root, sid) : throw new ArgumentException("not a message's SID: " + sid);
}
