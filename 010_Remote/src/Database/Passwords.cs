namespace Remote.Database;

/// <summary>Makes passwords and says how good one is.</summary>
public static class Passwords
{
    public const string Symbols = "!#$%*+-=?@^_";

    private const string LowerLetters = "abcdefghijklmnopqrstuvwxyz";
    private const string UpperLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string DigitCharacters = "0123456789";
    private const string Alike = "Il1O0o";

    /// <summary>
    /// A random password. With <paramref name="plain"/> the look-alikes are taken out, for
    /// people who read it themselves.
    /// </summary>
    public static string Make(int length, PasswordSets sets, bool plain = false)
    {
        // Clamping to at least 4 leaves room for one character from each of the four sets, so
        // every chosen set is sure to appear.
        length = Math.Clamp(length, 4, 128);
        // Flags outside All, or none at all, fall back to every set rather than yielding nothing
        // to draw from.
        if ((sets & PasswordSets.All) == 0)
        {
            sets = PasswordSets.All;
        }
        var kinds = new List<string>();
        void Take(PasswordSets set, string characters)
        {
            if (sets.HasFlag(set))
            {
                // Only letters and digits lose look-alikes. Symbols contain none of Il1O0o, so
                // they pass through whole.
                kinds.Add(plain ? new string(characters.Where(f => !Alike.Contains(f)).ToArray()) : characters);
            }
        }
        Take(PasswordSets.Lower, LowerLetters);
        Take(PasswordSets.Upper, UpperLetters);
        Take(PasswordSets.Digits, DigitCharacters);
        Take(PasswordSets.Symbols, Symbols);
        //One of each chosen set, the rest anywhere; the whole is then shuffled, so the first
        //characters are not a fingerprint either.
        var any = string.Concat(kinds);
        var made = new char[length];
        for (var at = 0; at < length; at++)
        {
            // The first kinds.Count places take one set each. Every later place draws from all
            // chosen sets together.
            var wanted = at < kinds.Count ? kinds[at] : any;
            made[at] = wanted[System.Security.Cryptography.RandomNumberGenerator.GetInt32(wanted.Length)];
        }
        System.Security.Cryptography.RandomNumberGenerator.Shuffle(made);
        return new string(made);
    }

    /// <summary>
    /// How good a password is. It does not try to guess the password: it takes what it is made
    /// of, and says what it would cost to guess, and warns, in one word or two, if it is made
    /// of something that can be guessed.
    /// </summary>
    public static PasswordVerdict Judge(string password, params string[] known)
    {
        if (password.Length == 0)
        {
            return new PasswordVerdict(0, PasswordStrength.None, "");
        }
        // Unleet keeps the length, so an index into unleeted is also an index into password and
        // counted.
        var unleeted = Unleet(password);
        var counted = new bool[password.Length];
        //A word and its other ways of being typed, would be counted several times over otherwise.
        double cost = 0;
        string? known_among = null;
        var among_password = false;
        // The caller's words come before the common ones. Common words go longest first, so
        // "administrator" claims its span before "admin" can take part of it.
        foreach (var (word, yours) in known
            .Select(word => word.Trim())
            .Where(word => word.Length >= 3)
            .Select(word => (word, yours: true))
            .Concat(Common
                .OrderByDescending(word => word.Length)
                .Select(word => (word, yours: false))))
        {
            var wanted = Unleet(word);
            var at = unleeted.IndexOf(wanted, StringComparison.Ordinal);
            while (at >= 0)
            {
                // A span that overlaps one already counted is skipped, so each character is paid
                // for at most once.
                if (!counted.AsSpan(at, wanted.Length).Contains(true))
                {
                    counted.AsSpan(at, wanted.Length).Fill(true);
                    // A found word costs a fixed 2 bits if it is one of the caller's, or 11 if
                    // common, instead of its length times the alphabet.
                    cost += yours ? 2 : 11;
                    // True only when the first word found at all is one of the caller's. Those are
                    // searched first, so any match of theirs wins.
                    among_password |= yours && known_among == null;
                    known_among ??= word;
                }
                at = unleeted.IndexOf(wanted, at + wanted.Length, StringComparison.Ordinal);
            }
        }
        //The alphabet, of what is left over. What is part of a known word does not get to widen it.
        bool Has(Func<char, bool> kind) => password.Where((_, i) => !counted[i]).Any(kind);
        // Each kind of character present adds its whole class: a lowercase password with digits
        // gives 36, about 5.17 bits a character.
        var pool = (Has(char.IsAsciiLetterLower) ? 26 : 0)
            + (Has(char.IsAsciiLetterUpper) ? 26 : 0)
            + (Has(char.IsAsciiDigit) ? 10 : 0)
            + (Has(c => c < 128 && !char.IsAsciiLetterOrDigit(c)) ? 33 : 0)
            + (Has(c => c >= 128) ? 100 : 0);
        var pool_bits = pool > 0 ? Math.Log2(pool) : 0;
        double unknown_share = 0;
        var repeats = 0;
        var in_a_row = 0;
        for (var at = 0; at < password.Length; at++)
        {
            if (counted[at])
            {
                continue;
            }
            // A character after a counted one, or the first character, is never a step.
            var steps = at > 0 && !counted[at - 1] ? Follows(password[at - 1], password[at]) : 0;
            repeats += steps == 1 ? 1 : 0;
            in_a_row += steps == 2 ? 1 : 0;
            //A character that repeats the one before, or follows it along a row, counts for a
            //quarter only.
            unknown_share += steps > 0 ? 0.25 : 1;
        }
        // Ten different lowercase letters in no order come to 10 × log2(26) ≈ 47 bits, which is
        // Fair.
        var bits = unknown_share * pool_bits + cost;
        var level = bits < 28 ? PasswordStrength.Weak
            : bits < 40 ? PasswordStrength.Poor
            : bits < 60 ? PasswordStrength.Fair
            : bits < 80 ? PasswordStrength.Strong
            : PasswordStrength.Excellent;
        //Short is short.
        if (password.Length < 8 && level > PasswordStrength.Poor)
        {
            level = PasswordStrength.Weak;
        }
        string why;
        // Only the first reason that applies is given, in this order.
        if (among_password)
        {
            why = "It has the name in it.";
        }
        else if (known_among != null)
        {
            why = "It has \"" + known_among + "\" in it, which is among the first things tried.";
        }
        else if (password.Length < 8)
        {
            why = "It is short: " + password.Length + " character" + (password.Length == 1 ? "" : "s") + ".";
        }
        else if (in_a_row * 2 >= password.Length)
        {
            why = "Much of it is characters in a row (abc, 321, qwerty).";
        }
        else if (repeats * 2 >= password.Length)
        {
            why = "Much of it is one character repeated.";
        }
        else if (pool == 10)
        {
            why = "It is digits only.";
        }
        else if (level <= PasswordStrength.Fair && pool <= 26)
        {
            why = "It is letters of one case only.";
        }
        else
        {
            why = "";
        }
        // Bits are rounded for display only. The level was set from the unrounded value.
        return new PasswordVerdict(Math.Round(bits), level, why);
    }

    /// <summary>
    /// The rows of the keyboard, then the digits and the alphabet, each in order.
    /// </summary>
    private static readonly string[] Rows =
    {
        "qwertyuiop",
        "asdfghjkl",
        "zxcvbnm",
        "1234567890",
        "abcdefghijklmnopqrstuvwxyz",
    };

    /// <summary>
    /// 1 if they are the same letter, 2 if they are next to each other in a row, 0 otherwise.
    /// </summary>
    private static int Follows(char before, char now)
    {
        var a = char.ToLowerInvariant(before);
        var b = char.ToLowerInvariant(now);
        // The comparison ignores case, so "aA" counts as a repeat.
        if (a == b)
        {
            return 1;
        }
        foreach (var row in Rows)
        {
            var at = row.IndexOf(a);
            // Either direction counts, so "cba" and "321" are rows too.
            if (at >= 0 && ((at + 1 < row.Length && row[at + 1] == b) || (at > 0 && row[at - 1] == b)))
            {
                return 2;
            }
        }
        return 0;
    }

    /// <summary>The lookalikes a person reaches for instead, backwards.</summary>
    private static string Unleet(string text) => string.Create(text.Length, text.ToLowerInvariant(), (span, from) =>
    {
        // Each character maps to exactly one, so the result has the length of the lowered text.
        for (var at = 0; at < span.Length && at < from.Length; at++)
        {
            span[at] = from[at] switch
            {
                '0' => 'o',
                '1' or '!' or '|' or 'i' => 'l',
                '3' => 'e',
                '4' => 'a',
                '5' => 's',
                '7' => 't',
                '@' => 'a',
                '$' => 's',
                var c => c,
            };
        }
    });

    /// <summary>
    /// The words a guesser tries first. A word written in a lookalike is still found.
    /// </summary>
    private static readonly string[] Common =
    {
        "password", "passwort", "letmein", "welcome", "admin", "administrator", "login", "secret",
        "root", "user", "test", "guest", "master", "changeme", "default", "iloveyou", "monkey",
        "dragon", "sunshine", "princess", "football", "baseball", "shadow", "superman", "batman",
        "trustno", "access", "hello", "whatever", "mysql", "postgres", "server", "database",
        "oracle", "backup", "temp", "demo", "qwerty", "azerty",
    };
}
