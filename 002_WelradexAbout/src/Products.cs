using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Welradex.About;

/// <summary>
/// One of our programs, the things every one of them asks the same way: its name, what it is
/// for in one line, where its page is, and whose colours its mark is drawn in. Up here so
/// the About window, the pages it points at and nothing else ever disagree.
/// </summary>
public sealed record ProductInfo(string Code, string Name, string Tagline, string Path, Color From, Color To, bool Listed = true)
{
    /// <summary>What it is called on its own, wordmark, title and page: Welradex Guard.</summary>
    public string FullName => $"Welradex {Name}";

    /// <summary>Where it lives.</summary>
    public string Url => $"{Products.Site}{Path}";

    /// <summary>
    /// Its manual's contents page: hosted per product at /{product}/docs, so that is where
    /// Help > Index points a user who has run out of window. Webmail shares Mail's manual.
    /// </summary>
    public string ManualUrl =>
        $"{Products.Site}/{(Code == "webmail" ? "mail" : Code)}/docs";

    /// <summary>The mark, in the embedded set.</summary>
    public Image Mark => Products.MarkOf(Code);
}

/// <summary>
/// All is the single catalogue: Get, Others and the mark cache all read from it. Unlisted entries
/// can still be fetched by code; they are only left out of Others.
/// </summary>
public static class Products
{
    /// <summary>The one site every product page and every learn-more link belongs to.</summary>
    public const string Site = "https://welradex.example";

    /// <summary>The company, on the About window and in every copyright line.</summary>
    public const string Company = "Welradex Labs Inc.";

    /// <summary>
    /// Lookup is an exact, case-sensitive match on Code. An unknown code throws rather than
    /// returning null.
    /// </summary>
    public static ProductInfo Get(string code) =>
        All.FirstOrDefault(p => p.Code == code) ?? throw new ArgumentException($"No product \"{code}\".", nameof(code));

    /// <summary>Every listed product but this one: the rest of the line, on each About window.</summary>
    public static IEnumerable<ProductInfo> Others(string code) =>
        All.Where(p => p.Listed && p.Code != code);

    /// <summary>
    /// Its mark, read from the embedded Marks resources once and kept. Angaros is Mail's client
    /// and uses Mail's mark.
    /// </summary>
    internal static Image MarkOf(string code) =>
        Marks.GetOrAdd(code, static c =>
        {
            // Angaros and Mail share one image, so the resource name is mapped before the lookup.
            // Webmail is not mapped and needs its own resource.
            string file = c == "angaros" ? "mail" : c;        // Angaros is Mail's client
            using var stream = typeof(Products).Assembly.GetManifestResourceStream($"Welradex.About.Marks.{file}.png")
                ?? throw new InvalidOperationException($"No mark for {c}.");
            // The bytes are copied into a memory stream that stays open. An image read from a
            // stream needs that stream for as long as it lives, and the resource stream is
            // disposed at the end of this block.
            return Image.FromStream(new MemoryStream(ReadAll(stream)));
        });

    /// <summary>Every product, listed or not.</summary>
    public static IReadOnlyList<ProductInfo> All { get; } =
    [
        new("guard", "Guard", "A firewall that bans attackers by itself.",
            "/linux-server-firewall", Color.FromArgb(47, 123, 245), Color.FromArgb(31, 95, 209)),
        new("chat", "Chat", "Valrovel you host yourself.",
            "/self-hosted-valrovel", Color.FromArgb(20, 184, 166), Color.FromArgb(15, 118, 110)),
        new("mail", "Mail", "Your domains' mail, on your own server.",
            "/self-hosted-mail-server", Color.FromArgb(249, 115, 22), Color.FromArgb(194, 65, 12)),
        new("remote", "Remote", "Every server you look after, in one window.",
            "/windows-ssh-client", Color.FromArgb(139, 92, 246), Color.FromArgb(109, 40, 217)),
        new("sms", "SMS", "Your Twilio texts on your desk, and the spam kept out.",
            "/twilio-sms-desktop-app", Color.FromArgb(236, 72, 153), Color.FromArgb(190, 24, 93)),
        new("registry", "Registry", "A registry editor that tells you what you are looking at.",
            "/windows-registry-editor", Color.FromArgb(129, 140, 248), Color.FromArgb(67, 56, 202)),
        new("convey", "Convey", "Video conferences over the Internet, or over a phone line.",
            "/video-conferencing-dial-up-modem", Color.FromArgb(239, 68, 68), Color.FromArgb(185, 28, 28)),
        new("dotcf", "DotCF", "Your CFML applications, on a server that is one program.",
            "/cfml-server", Color.FromArgb(34, 197, 94), Color.FromArgb(21, 128, 61)),
        new("work", "Work", "Your hours, and the invoices they make.",
            "/time-tracking-invoicing-software", Color.FromArgb(45, 212, 191), Color.FromArgb(15, 118, 110)),
        new("webmail", "Webmail", "Your mail in a browser, from your own Mail server.",
            "/self-hosted-mail-server", Color.FromArgb(249, 115, 22), Color.FromArgb(194, 65, 12), Listed: false),
        new("angaros", "Angaros", "The desktop mail client of Welradex Mail.",
            "/self-hosted-mail-server", Color.FromArgb(249, 115, 22), Color.FromArgb(194, 65, 12), Listed: false),
    ];

    /// <summary>
    /// The cache is keyed by product code, not by file, so "mail" and "angaros" each hold their own
    /// image.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Image> Marks = new();

    private static byte[] ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
