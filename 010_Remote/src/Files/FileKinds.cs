using Remote.Editing;

namespace Remote.Files;

/// <summary>The kind of a path, from its name: the extension or the name itself. No file is
/// read for this.</summary>
public static class FileKinds
{
    /// <summary>Kinds settled by the extension.</summary>
    private static readonly Dictionary<string, FileKind> ByExtension = Extensions(
        (FileKind.Image, "png jpg jpeg gif bmp webp ico tif tiff avif heic svg psd"),
        (FileKind.Archive, "zip gz tgz tar bz2 tbz2 xz txz 7z rar zst deb rpm jar war iso cab apk"),
        (FileKind.Pdf, "pdf"),
        (FileKind.Key, "pem key crt cer csr pub p12 pfx jks asc gpg ppk"),
        (FileKind.Binary, "exe dll so bin o a dylib class pyc msi img dat db sqlite sqlite3 mdb"),
        (FileKind.Media, "mp3 wav ogg flac m4a mp4 mkv avi mov webm"),
        (FileKind.Document, "doc docx xls xlsx ppt pptx odt ods odp rtf"),
        (FileKind.TypeScript, "ts tsx"),
        (FileKind.Text, "txt log csv tsv text nfo"));

    /// <summary>These are settled by the whole name rather than by an extension: `id_rsa` has
    /// none.</summary>
    private static readonly Dictionary<string, FileKind> ByName = Extensions(
        (FileKind.Key, "id_rsa id_ed25519 id_ecdsa id_dsa authorized_keys known_hosts"),
        (FileKind.Text, "readme license licence copying changelog authors notice todo passwd group shadow"));

    /// <summary>
    /// Languages missing here read as FileKind.File, which Of(name, language) treats as no answer.
    /// </summary>
    private static readonly Dictionary<CodeLanguage, FileKind> ByLanguage = new()
    {
        [CodeLanguage.Shell] = FileKind.Shell,
        [CodeLanguage.Php] = FileKind.Php,
        [CodeLanguage.Ini] = FileKind.Config,
        [CodeLanguage.Conf] = FileKind.Config,
        [CodeLanguage.Yaml] = FileKind.Config,
        [CodeLanguage.Toml] = FileKind.Config,
        [CodeLanguage.Json] = FileKind.Json,
        [CodeLanguage.Xml] = FileKind.Xml,
        [CodeLanguage.Html] = FileKind.Html,
        [CodeLanguage.Css] = FileKind.Css,
        [CodeLanguage.JavaScript] = FileKind.JavaScript,
        [CodeLanguage.Python] = FileKind.Python,
        [CodeLanguage.Perl] = FileKind.Perl,
        [CodeLanguage.Ruby] = FileKind.Ruby,
        [CodeLanguage.Lua] = FileKind.Lua,
        [CodeLanguage.Sql] = FileKind.Sql,
        [CodeLanguage.Dockerfile] = FileKind.Docker,
        [CodeLanguage.Makefile] = FileKind.Make,
        [CodeLanguage.Markdown] = FileKind.Markdown,
        [CodeLanguage.Diff] = FileKind.Diff,
        [CodeLanguage.PowerShell] = FileKind.PowerShell,
        [CodeLanguage.Batch] = FileKind.Batch,
        [CodeLanguage.C] = FileKind.C,
        [CodeLanguage.CSharp] = FileKind.CSharp,
        [CodeLanguage.Java] = FileKind.Java,
        [CodeLanguage.Go] = FileKind.Go,
        [CodeLanguage.Rust] = FileKind.Rust,
    };

    /// <summary>
    /// Lists are split on single spaces. An extension listed twice takes the kind listed last.
    /// </summary>
    private static Dictionary<string, FileKind> Extensions(params (FileKind Kind, string Extensions)[] kinds)
    {
        // Keyed case-sensitively: ".log" and ".LOG" are read as the same kind because the name
        // lower-cases once, not because the lookup does.
        var map = new Dictionary<string, FileKind>(StringComparer.Ordinal);
        foreach (var (kind, extensions) in kinds)
            foreach (var extension in extensions.Split(' '))
                map[extension] = kind;
        return map;
    }

    public static FileKind Of(string name)
    {
        // Both separators count, so Windows and Unix paths give the same leaf.
        var path = name.Replace('\\', '/');
        // Lower-cased once here, which is why the case-sensitive maps still match "README" or
        // ".PNG".
        var leaf = path[(path.LastIndexOf('/') + 1)..].ToLowerInvariant();
        // Whole names come before extensions, so "id_rsa" and "license" are decided here.
        if (ByName.TryGetValue(leaf, out var kind))
            return kind;

        // dot > 0 keeps a leading-dot name like ".bashrc" from counting as an extension. For
        // "a.tar.gz" only "gz" is looked up, which gives Archive.
        var dot = leaf.LastIndexOf('.');
        if (dot > 0 && ByExtension.TryGetValue(leaf[(dot + 1)..], out kind))
            return kind;

        // Names neither table knows go to language detection by name.
        return Of(CodeLanguage.Detect(leaf));
    }

    /// <summary>The file's own kind, with what is known about its contents as well. A content
    /// reading that finds nothing leaves the name's answer in place rather than blanking it.</summary>
    public static FileKind Of(string name, CodeLanguage language)
    {
        var byName = Of(name);
        // A TypeScript or Image name keeps its kind whatever the content says.
        if (language == CodeLanguage.Plain || byName is FileKind.TypeScript or FileKind.Image)
            return byName;
        var read = Of(language);
        // Content that maps to no kind leaves the name's answer in place.
        return read == FileKind.File ? byName : read;
    }

    /// <summary>The kind a file's own reading of its content gives it, or
    /// <see cref="FileKind.File"/> when the content is not what any of them read.</summary>
    public static FileKind Of(CodeLanguage language)
        => ByLanguage.TryGetValue(language, out var kind) ? kind : FileKind.File;
}

/// <summary>
/// The kind of a file, for its icon and how it opens. File is no particular kind; the rest follow it without
/// gaps, since the app numbers its icons by them.
/// </summary>
public enum FileKind
{
    File,
    Image,
    Archive,
    Pdf,
    Key,
    Binary,
    Media,
    Document,
    TypeScript,
    Text,
    Shell,
    Php,
    Config,
    Json,
    Xml,
    Html,
    Css,
    JavaScript,
    Python,
    Perl,
    Ruby,
    Lua,
    Sql,
    Docker,
    Make,
    Markdown,
    Diff,
    PowerShell,
    Batch,
    C,
    CSharp,
    Java,
    Go,
    Rust,
    // The app's own: a database file it opens itself.
    Database,
}
