/*
 * Checks the SQL building, script splitting, completion, password and language-detection code
 * against fixed expected values, with no server involved. Every test reads the shared Parts
 * definition, and none changes it: variants are made with `with` or by taking some of its columns.
 * The small in-memory Catalog stands in for a live schema when names are completed.
 */
using Remote.Database;
using Remote.Editing;
using Remote.Scripting;

namespace Remote.Tests;

/// <summary>The rules the database and editor jobs rest on: each dialect's paging and edits, SQL statements and
/// completion, the password verdicts and the detection of a file's language.</summary>
public class DataRulesTests
{
    /// <summary>
    /// The three columns are keyed on id. The float column weight matters below, because a keyless
    /// edit leaves floating columns out of its WHERE clause. The second list is the primary key, as
    /// the keyless variant shows by emptying it.
    /// </summary>
    private static readonly TableDefinition Parts = new(
        [
            new ColumnDefinition { Name = "id", Kind = ColumnKind.Integer, Length = 8, Nullable = false },
            new ColumnDefinition { Name = "name", Kind = ColumnKind.VarChar, Length = 40 },
            new ColumnDefinition { Name = "weight", Kind = ColumnKind.Float, Length = 8 },
        ],
        ["id"], []);

    /// <summary>
    /// The filter goes in with a leading space and a trailing semicolon and comes out trimmed and
    /// in parentheses. A size of 50 at offset 100 becomes LIMIT/OFFSET on MySQL but OFFSET…FETCH on
    /// SQL Server, which also fills in dbo for the empty schema.
    /// </summary>
    [Theory]
    [InlineData(DatabaseKind.MySql, "SELECT `id`, `name`, `weight` FROM `shop`.`parts` WHERE (name <> 'x') ORDER BY `name` DESC LIMIT 50 OFFSET 100")]
    [InlineData(DatabaseKind.SqlServer, "SELECT [id], [name], [weight] FROM [shop].[dbo].[parts] WHERE (name <> 'x') ORDER BY [name] DESC OFFSET 100 ROWS FETCH NEXT 50 ROWS ONLY")]
    public void PagesEachDialectItsOwnWay(DatabaseKind kind, string page)
    {
        SqlDialect dialect = SqlDialect.For(kind);
        TablePath parts = new("shop", "", "parts");
        Assert.Equal(page, TableEdit.PageSql(dialect, parts, Parts, " name <> 'x';", "name", true, 50, 100));
        // Deep in a keyed table, the keys are paged first and the rows joined to them.
        string deep = TableEdit.PageSql(dialect, parts, Parts, null, "", false, 50, 20_000);
        // At offset 20 000 with no filter or sort, the page takes its deep form. An inner select
        // of the key column alone does the skipping, and the full rows are joined back on it. Only
        // the two ends are checked, because the inner paging differs by dialect.
        Assert.StartsWith($"SELECT t.{dialect.Quote("id")}, t.{dialect.Quote("name")}, t.{dialect.Quote("weight")} FROM {dialect.Table(parts)} AS t JOIN (SELECT {dialect.Quote("id")} FROM", deep);
        Assert.EndsWith($"ORDER BY t.{dialect.Quote("id")}", deep);
        // Page adds ORDER BY (SELECT NULL) on SQL Server, whose OFFSET needs an ORDER BY, and
        // writes OFFSET 0 ROWS even for offset 0.
        if (kind == DatabaseKind.SqlServer) Assert.EndsWith("ORDER BY (SELECT NULL) OFFSET 0 ROWS FETCH NEXT 5 ROWS ONLY", dialect.Page("SELECT 1", 5, 0));
    }

    [Fact]
    public void EditsFindTheirRowByItsKeyOrElseByWhatComparesExactly()
    {
        SqlDialect mysql = SqlDialect.For(DatabaseKind.MySql), postgres = SqlDialect.For(DatabaseKind.PostgreSql);
        TablePath parts = new("shop", "public", "parts");
        object?[] row = [7L, null, 1.5];
        // With a key, the WHERE uses id alone. The one backslash in the new name comes out
        // doubled, and the quote doubled, as MySQL literals need.
        Assert.Equal("UPDATE `shop`.`parts` SET `name` = 'it''s \\\\ here' WHERE `id` = 7",
            TableEdit.Sql(mysql, parts, Parts, new RowUpdate(row!, new Dictionary<int, object> { [1] = "it's \\ here" })));
        Assert.Equal("INSERT INTO `shop`.`parts` () VALUES ()", TableEdit.Sql(mysql, parts, Parts, new RowInsert(new Dictionary<int, object>())));
        Assert.Equal("INSERT INTO \"public\".\"parts\" DEFAULT VALUES", TableEdit.Sql(postgres, parts, Parts, new RowInsert(new Dictionary<int, object>())));

        // Without a key: every column but the floating one, a null one by IS NULL.
        TableDefinition keyless = Parts with { PrimaryKey = [] };
        // With no key, the delete matches id by value and the null name by IS NULL. It leaves out
        // weight, a float, which may not compare exactly.
        Assert.Equal("DELETE FROM \"public\".\"parts\" WHERE \"id\" = 7 AND \"name\" IS NULL", TableEdit.Sql(postgres, parts, keyless, new RowDelete(row!)));
        TableDefinition unfindable = new([Parts.Columns[2]], [], []);
        // A table whose only column is a float leaves nothing to match on, so building the
        // statement throws.
        Assert.Throws<DatabaseException>(() => TableEdit.Sql(postgres, parts, unfindable, new RowDelete([1.5])));

        Assert.Equal("'\\x00FF'", postgres.Literal(new byte[] { 0, 255 }));
        Assert.Equal("N'a''b'", SqlDialect.For(DatabaseKind.SqlServer).Literal("a'b"));
        Assert.Equal(("TRUE", "1"), (postgres.Literal(true), mysql.Literal(true)));
    }

    [Fact]
    public void SplitsScriptsIntoStatementsAndCompletesNames()
    {
        // Semicolons inside a quoted string or a comment don't split, the empty statement between
        // ";;" is dropped, and comments are not kept in the results.
        Assert.Equal(["SELECT ';'", "SELECT 2", "SELECT 3"],
            SqlSyntax.Statements("SELECT ';';; SELECT 2 -- not; here\n; /* ; */ SELECT 3", DatabaseKind.MySql));
        Assert.Equal(2, SqlSyntax.Statements("CREATE FUNCTION f() RETURNS int AS $$ SELECT 1; $$ LANGUAGE sql; SELECT f()", DatabaseKind.PostgreSql).Count);

        Catalog catalog = new();
        // The caret is at 16, the end of the text. The span to replace starts at 14 and covers the
        // 2 typed letters.
        Completions? tables = SqlSyntax.Complete("SELECT * FROM pa", 16, false, DatabaseKind.MySql, catalog);
        Assert.Equal("parts", tables!.Items[0].Label);
        Assert.Equal((14, 2), (tables.Start, tables.Length));
        string aliased = "SELECT p. FROM parts p";
        // The caret sits at 9, after "p.". The alias resolves to parts, and the catalog gives only
        // its first two columns.
        Assert.Equal(["id", "name"], SqlSyntax.Complete(aliased, 9, true, DatabaseKind.MySql, catalog)!.Items.Select(item => item.Label));
        Assert.Contains(SqlSyntax.Complete("sel", 3, false, DatabaseKind.PostgreSql)!.Items, item => item.Insert == "select");
        Assert.Null(SqlSyntax.Complete("SELECT 'pa", 10, false, DatabaseKind.MySql, catalog));
    }

    private sealed class Catalog : ISqlCatalog
    {
        public IReadOnlyList<string>? Databases => ["shop"];
        public IReadOnlyList<TableEntry>? Tables => [new(new TablePath("shop", "", "parts"), false)];
        public IReadOnlyList<ColumnDefinition>? Columns(TablePath table) => table.Name == "parts" ? [.. Parts.Columns.Take(2)] : null;
    }

    [Fact]
    public void JudgesPasswordsInWords()
    {
        Assert.Equal((PasswordStrength.None, ""), (Passwords.Judge("").Strength, Passwords.Judge("").Word));
        PasswordVerdict shortOne = Passwords.Judge("k3#x");
        Assert.Equal(("Very weak", "It is short: 4 characters."), (shortOne.Word, shortOne.Hint));
        Assert.Equal("It has the name in it.", Passwords.Judge("backup-Robert-2024", "robert").Hint);
        Assert.Contains("password", Passwords.Judge("mypassword7").Hint);
        Assert.Equal("Weak", new PasswordVerdict(30, PasswordStrength.Poor, "").Word);
        // A 24-character password drawn from every set. With plain set, none of I, l, 1, O, 0 or o
        // may appear, and the result must still judge Excellent.
        string made = Passwords.Make(24, PasswordSets.All, plain: true);
        Assert.Equal(24, made.Length);
        Assert.DoesNotContain(made, "Il1O0o".Contains);
        Assert.Equal(("Very strong", PasswordStrength.Excellent), (Passwords.Judge(made).Word, Passwords.Judge(made).Strength));
    }

    /// <summary>
    /// The cases show detection using both the name and the text: a .conf file becomes INI or Conf
    /// by whether it opens with a section header, a shebang or PHP tag decides a file without an
    /// extension, and .bak is seen through.
    /// </summary>
    [Theory]
    [InlineData("/etc/nginx/sites-available/default", "server {\n  listen 80;\n}", "Conf")]
    [InlineData("/etc/mysql/my.cnf.bak", "[mysqld]\nport = 3306", "INI")]
    [InlineData("/srv/app/web.conf", "[main]\nname = x", "INI")]
    [InlineData("/srv/app/site.conf", "listen 80;", "Conf")]
    [InlineData("/opt/tools/run", "#!/usr/bin/env python3\nprint(1)", "Python")]
    [InlineData("/var/www/index", "<?php echo 1;", "PHP")]
    [InlineData("/srv/Dockerfile.dev", "FROM debian", "Dockerfile")]
    [InlineData("/etc/systemd/system/app.override", "[Service]\nUser=app", "INI")]
    [InlineData("/etc/fstab", "# disks\nUUID=1 / ext4 defaults 0 1", "Conf")]
    [InlineData("/tmp/data", "{\"a\": 1}", "JSON")]
    public void DetectsAFilesLanguage(string path, string text, string language) => Assert.Equal(language, CodeLanguage.Detect(path, text).Name);
}
