/*
 * Unit tests of rules that need no running server. They cover password hashing and strength,
 * random tokens and their hashes, the SQLite wrapper's nested transactions and row readers, the
 * per-key rate limiter, and IP allow lists.
 */
using System.Net;
using ValroVel.Server.Net;
using ValroVel.Server.Support;

namespace Server.Tests;

public class RuleTests
{
    [Fact]
    public void PasswordsAreHashedVerifiedAndRehashedWhenOld()
    {
        var hash = PasswordHasher.Hash("correct horse battery");
        // Each hash has its own salt, so hashing the same password twice gives different strings.
        Assert.NotEqual(hash, PasswordHasher.Hash("correct horse battery"));
        Assert.True(PasswordHasher.Verify("correct horse battery", hash));
        Assert.False(PasswordHasher.Verify("correct horse batterY", hash));
        Assert.False(PasswordHasher.Verify("anything", "not a hash"));
        Assert.False(PasswordHasher.NeedsRehash(hash));

        // A hash of fewer rounds still verifies, and asks to be made anew.
        var parts = hash.Split('$');
        // The stored form splits on '$' into algorithm, rounds, salt and hash. Reusing the salt
        // with only 1000 rounds builds a hash in the same format that NeedsRehash reports as due.
        var salt = Convert.FromBase64String(parts[2]);
        var weak = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2("pw pw pw pw pw"u8.ToArray(), salt, 1000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var old = $"pbkdf2-sha256$1000${parts[2]}${Convert.ToBase64String(weak)}";
        Assert.True(PasswordHasher.Verify("pw pw pw pw pw", old));
        Assert.True(PasswordHasher.NeedsRehash(old));
        // Verifying any password against Decoy returns false here.
        Assert.False(PasswordHasher.Verify("x", PasswordHasher.Decoy));

        // Weakness returns a message for a password that is too short and for one made of a single
        // repeated character. It returns null for an acceptable password.
        Assert.NotNull(PasswordHasher.Weakness("short"));
        Assert.NotNull(PasswordHasher.Weakness("aaaaaaaaaaaa"));
        Assert.Null(PasswordHasher.Weakness("correct horse battery"));
    }

    [Fact]
    public void TokensAreRandomAndKeptOnlyAsTheirHash()
    {
        var token = Secrets.NewToken();
        Assert.True(Secrets.LooksLikeToken(token));
        Assert.NotEqual(token, Secrets.NewToken());
        Assert.Equal(Secrets.HashToken(token), Secrets.HashToken(token));
        // HashToken gives the same result for the same token, so a stored hash can be matched
        // against a presented token. Its result is 32 long.
        Assert.Equal(32, Secrets.HashToken(token).Length);
        // Removing the last character, or replacing it with '!', makes LooksLikeToken false, so
        // the check looks at both the length and the characters.
        Assert.False(Secrets.LooksLikeToken(token[..^1]));
        Assert.False(Secrets.LooksLikeToken(token[..^1] + "!"));
        Assert.False(Secrets.LooksLikeToken(null));
    }

    [Fact]
    public void SqliteTransactionsNestAndRollBackAndConstraintsAreTold()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.db");
        using var db = new SqliteConnection(path);
        db.ExecuteScript("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE, data BLOB, flag INTEGER);");
        // Insert returns the new row id, 1 for the first row. The bool is bound as the flag
        // column's value.
        Assert.Equal(1, db.Insert("INSERT INTO t (name, data, flag) VALUES (@n, @d, @f)", ("@n", "one"), ("@d", new byte[] { 1, 2 }), ("@f", true)));

        // The inner failure undoes only 'three' and rethrows. Assert.Throws catches it, so the
        // outer transaction completes and keeps 'two'.
        db.Transaction(() =>
        {
            db.Execute("INSERT INTO t (name) VALUES ('two')");
            // The inner transaction fails and goes alone; the outer one keeps its own change.
            Assert.Throws<InvalidOperationException>(() => db.Transaction(() =>
            {
                db.Execute("INSERT INTO t (name) VALUES ('three')");
                throw new InvalidOperationException();
            }));
        });
        // A failing transaction at the top level rolls back 'four' and passes the exception on.
        Assert.Throws<InvalidOperationException>(() => db.Transaction(() =>
        {
            db.Execute("INSERT INTO t (name) VALUES ('four')");
            throw new InvalidOperationException();
        }));
        Assert.Equal(["one", "two"], db.Query("SELECT name FROM t ORDER BY id", row => row.String("name")));

        // A duplicate value in the unique name column raises SqliteException with IsConstraint
        // true. A missing table also raises it, but with IsConstraint false.
        var duplicate = Assert.Throws<SqliteException>(() => db.Execute("INSERT INTO t (name) VALUES (@n)", ("@n", "one")));
        Assert.True(duplicate.IsConstraint);
        Assert.False(Assert.Throws<SqliteException>(() => db.Execute("INSERT INTO nowhere VALUES (1)")).IsConstraint);

        // Typed readers take the named column: Blob gives the stored bytes, and Bool reads the
        // integer flag as true.
        var row = db.QuerySingle("SELECT * FROM t WHERE name = @n", r => (r.Blob("data"), r.Bool("flag"), r.NullableInt64("flag")), ("@n", "one"));
        Assert.Equal(new byte[] { 1, 2 }, row.Item1);
        Assert.True(row.Item2);
        // A NULL data column comes back from NullableString as null.
        Assert.Null(db.QuerySingle("SELECT * FROM t WHERE name = 'two'", r => r.NullableString("data")));
        // Execute returns the number of rows changed, 2 here.
        Assert.Equal(2, db.Execute("UPDATE t SET flag = 0"));
        // ScalarInt64 gives 0 when the query finds no row, and the column is aliased value.
        Assert.Equal(0, db.ScalarInt64("SELECT id AS value FROM t WHERE name = 'none'"));
    }

    [Fact]
    public void RateLimitsRefuseBeyondTheBurstPerKey()
    {
        // With a burst of 3, each key may take three times in a row before being refused.
        var limiter = new RateLimiter(60, 3);
        // The fourth take for "a" is refused, while "b" draws on its own separate allowance.
        Assert.True(limiter.TryTake("a") && limiter.TryTake("a") && limiter.TryTake("a"));
        Assert.False(limiter.TryTake("a"));
        Assert.True(limiter.TryTake("b"));
        // A single take of 6 against a burst of 5 is refused outright.
        Assert.False(new RateLimiter(60, 5).TryTake("c", 6));
        // Two IPv6 addresses that differ only in their last group share one rate key, so they are
        // limited together.
        Assert.Equal(IpAllowList.RateKey(IPAddress.Parse("2001:db8::1")), IpAllowList.RateKey(IPAddress.Parse("2001:db8::2")));
    }

    [Fact]
    public void AllowListsMatchAddressesAndNetworks()
    {
        // Entries may be separated by commas or by spaces, and may be single addresses or
        // networks.
        var list = IpAllowList.Parse("10.0.0.0/8, 192.168.1.5 ::1");
        Assert.True(list.Contains(IPAddress.Parse("10.20.30.40")));
        // An IPv4-mapped IPv6 address matches the IPv4 network it maps to.
        Assert.True(list.Contains(IPAddress.Parse("::ffff:10.1.1.1")));
        Assert.True(list.Contains(IPAddress.Parse("192.168.1.5")));
        Assert.False(list.Contains(IPAddress.Parse("192.168.1.6")));
        Assert.True(list.Contains(IPAddress.IPv6Loopback));
        Assert.False(list.Contains(null));
        // An empty list matches nobody unless emptyMeansAnyone is set, and a "*" entry matches any
        // address.
        Assert.False(IpAllowList.Parse("").Contains(IPAddress.Loopback));
        Assert.True(IpAllowList.Parse("", emptyMeansAnyone: true).Contains(IPAddress.Loopback));
        Assert.True(IpAllowList.Parse("10.0.0.1, *").Contains(IPAddress.Parse("8.8.4.4")));
        // A prefix length of 40 is past the 32 bits of an IPv4 address, so parsing throws
        // FormatException.
        Assert.Throws<FormatException>(() => IpAllowList.Parse("10.0.0.0/40"));
    }
}
