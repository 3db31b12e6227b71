/*
 * Tests NoteStore against a temporary folder, using a protector that only tags base64 text with a
 * key name. A note is saved sealed into notes.json and read back by a new store with the same key.
 * A store with another key can see that notes exist but cannot read them or save over them.
 */
using Remote.Notes;
using Remote.Sessions;

namespace Remote.Tests;

/// <summary>Session notes kept in notes.json, sealed by the secret protector, and read back.</summary>
public sealed class NotesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it together with everything
    /// inside.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("remote-notes-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A protector whose sealed text another one cannot open, as another user's would be.</summary>
    private sealed class Keyed(string key) : ISecretProtector
    {
        /// <summary>
        /// This is not encryption: Unprotect throws for text tagged with another key, which is the
        /// only behaviour the test needs.
        /// </summary>
        public string Protect(string secret) => key + ":" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(secret));

        public string Unprotect(string sealedSecret) => sealedSecret.StartsWith(key + ":", StringComparison.Ordinal)
            ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sealedSecret[(key.Length + 1)..]))
            : throw new InvalidOperationException("another key");
    }

    [Fact]
    public void KeepsNotesAndReadsThemBackOnlyWithTheirKey()
    {
        Guid server = Guid.NewGuid();
        NoteStore store = new(_folder, new Keyed("mine"));
        store.Save(server, new ServerNote { Body = "## Disk layout\n- [ ] check /var", Format = NoteFormat.Checklist, Category = "Runbook", OnHover = true });
        // The title's text is missing from the file, which shows that the body went through
        // Protect before it was written.
        Assert.DoesNotContain("Disk layout", File.ReadAllText(Path.Combine(_folder, "notes.json")));

        // A fresh store over the same folder has to read the note from disk.
        ServerNote note = Assert.Single(new NoteStore(_folder, new Keyed("mine")).OnHover(server));
        // DisplayTitle is taken from the "## Disk layout" heading.
        Assert.Equal(("Disk layout", "Runbook"), (note.DisplayTitle, note.Category));

        NoteStore other = new(_folder, new Keyed("theirs"));
        Assert.True(other.Has(server));
        Assert.False(other.Readable(server));
        Assert.Empty(other.Of(server));
        // Saving with a key that cannot open the existing notes throws the protector's exception.
        Assert.Throws<InvalidOperationException>(() => other.Save(server, new ServerNote { Body = "over it" }));
    }
}
