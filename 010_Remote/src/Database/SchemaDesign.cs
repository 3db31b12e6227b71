namespace Remote.Database;

/// <summary>The shape of the whole database as the designer has it: the
/// tables, and how they reach each other. A field may name a field of another
/// table, and from that come the lines between the tables and the order the
/// tables have to come to be in.
///
/// Tables are told apart by their name and by where they live: on SQLite that
/// is the <see cref="TablePath.Database"/>, elsewhere the
/// <see cref="TablePath.Schema"/>, which is public on PostgreSQL and dbo on SQL
/// Server when the path names none.</summary>
public sealed class SchemaDesign
{
    public SchemaDesign(DatabaseKind kind)
    {
        Kind = kind;
        Tables = new();
    }

    public DatabaseKind Kind { get; }

    public List<SchemaTable> Tables { get; }

    /// <summary>Names are compared without regard to case.</summary>
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
 
    /// <summary>The schema a table's path means: what was named, or on
    /// PostgreSQL what the database normally searches; on SQL Server
    /// dbo, for a path that says nothing.</summary>
    private string Schema(string schema)
    {
        // An empty schema on SQLite stays empty, since SQLite tables are told apart by their
        // database instead.
        return schema.Length > 0 ? schema
: Kind == DatabaseKind.PostgreSql ? "public"
: Kind == DatabaseKind.SqlServer ? "dbo" : "";
 
    }

    /// <summary>What a table is looked up by: the database, on SQLite; the
    /// schema, on PostgreSQL and SQL Server.</summary>
    private string Home(SchemaTable table)
    {
        return Kind == DatabaseKind.Sqlite ? table.Path.Database : Schema(table.Path.Schema);
    }

    private bool Same(SchemaTable one, SchemaTable other)
    {
        return Names.Equals(one.Name, other.Name) && Names.Equals(Home(one), Home(other));
    }
 
    /// <summary>Puts a table read from the database into the design, in place
    /// of the one already there at that path.</summary>
    public SchemaTable Put(TablePath path, TableDesign design)
    {
        var table = new SchemaTable(path, design);
        // New tables are skipped because their path has an empty name part and could equal another
        // new table's path; only a table read from the database is replaced.
        int already = Tables.FindIndex(other =>
 
            // A table that does not exist yet has no path of its own.
            !other.IsNew && other.Path == path);
        if (already >= 0)
            Tables[already] = table;
        else
            Tables.Add(table);
        return table;
    }

    /// <summary>Begins a table that does not exist yet, with a key field named
    /// id; none when the name is empty or taken already.</summary>
    public SchemaTable? New(string database, string schema, string name)
    {
        name = name.Trim();
        var table = new SchemaTable(new TablePath(database, schema, ""), null);
        TableDesign design = new()
        {
            Name = name,
            Columns = [new DesignColumn
 
            {
                Name = "id",
                Type = Kind == DatabaseKind.PostgreSql ? "integer"
 
                    : Kind == DatabaseKind.Sqlite ? "INTEGER" : "int",
                NotNull = true,
                AutoIncrement = true,
 
            }],
 
            PrimaryKey = ["id"],
        };
        table.Now = design;

        // The table is built before the check because Same needs its home, taken from the path
        // just made. When the name is empty or taken, nothing is added.
        if (name.Length == 0 || Tables.Any(other => Same(other, table)))
            return null;
 
        Tables.Add(table);
        return table;
    }

    /// <summary>Renames a table that does not exist yet. A table whose name is
    /// taken is not renamed.</summary>
    public bool Rename(SchemaTable table, string name)
    {
        name = name.Trim();
        if (table.IsNew == false || name.Length == 0 || Tables.Any(other => other != table
            && Names.Equals(other.Name, name) && Names.Equals(Home(other), Home(table))))
        {
 
            return false;
        }

        // The references made to it follow.
        foreach (var link in Tables.SelectMany(Links).Where(link => link.To == table).ToList())
        {
            var from = link.From; 
            from.Now = from.Now with
            {
                ForeignKeys = link.From.Now.ForeignKeys.Select(key => ReferenceEquals(key, link.Key) ? key with
                    {
                        Table = name,
                    } : key).ToList(),
            }; 
        }

        table.Now = table.Now with { Name = name };
        return true;
    }

    /// <summary>Takes a table out of the design; the references other tables
    /// make to a new table go with it.</summary>
    public void Remove(SchemaTable table)
    {
        // Only references to a new table are removed; references to a table that exists stay, and
        // the referring table keeps pointing at that name. A table's references to itself go with
        // it.
        if (table.IsNew)
            foreach (var link in Tables.SelectMany(Links).Where(link => link.To == table && link.From != table).ToList())
                Unlink(link.From, link.Key);

        Tables.Remove(table);
    }

    /// <summary>The table a reference names: one spelled exactly, else one
    /// named alike.</summary>
    public SchemaTable? Referred(SchemaTable from, DesignForeignKey key)
    {
        // A key with no schema of its own points into the home of the table that makes it; one
        // that names a schema goes through Schema, so "public" or "dbo" fill in nothing. An
        // exact-case name is tried before a case-blind one, so of two tables differing only in
        // case the exact one wins.
        string home = key.Schema.Length > 0 ? Schema(key.Schema) : Home(from);
        return Tables.FirstOrDefault(table => table.Name == key.Table && Names.Equals(Home(table), home))
 
            ?? Tables.FirstOrDefault(table => Names.Equals(table.Name, key.Table) && Names.Equals(Home(table), home));
    }

    /// <summary>The references a table makes.</summary>
    public IEnumerable<SchemaLink> Links(SchemaTable from)
    {
        return from.Now.ForeignKeys
            .Select(key => (key, Referred(from, key)))
            .Where(link => link.Item2 != null)
            .Select(link => new SchemaLink(from, link.key, link.Item2!));
    }
 
    public IReadOnlyList<SchemaLink> AllLinks
    {
        get
        {
            return [.. Tables.SelectMany(Links)];
        }
    }

    /// <summary>A reference from a field to a field of another table, or of the
    /// same one. Except on SQLite, the field referred to is the table's key or
    /// has a unique index of its own.
    ///
    /// The reply either way: the line that says why the reference could not be
    /// made, or none when it has been.</summary>
    public string? Link(SchemaTable from, string column, SchemaTable to, string referred)
    {
        if (from == to && Names.Equals(column, referred))
            return "A field does not refer to itself.";

        if (from.Now.Columns.All(field => field.Name != column)
            || to.Now.Columns.All(field => field.Name != referred))
        {
 
            return "There is no such field.";
        }

        // Only single-field references count as duplicates; a reference over several fields never
        // blocks a new one-field reference.
        if (Links(from).Any(link => link.To == to && link.Key.Columns is [var keyColumn]
            && Names.Equals(keyColumn, column)
            && link.Key.RefColumns is [var refColumn] && Names.Equals(refColumn, referred)))
        {
            return $"{from.Name}.{column} refers to {to.Name}.{referred} already.";
        }

        // SQLite is let through without a key or unique index on the referred field; the other
        // kinds need one, over that field alone.
        if (Kind != DatabaseKind.Sqlite
            && !(to.Now.PrimaryKey is [var primary] && Names.Equals(primary, referred))
            && !to.Now.Indexes.Any(index => index.Unique && index.Columns is [var over] && Names.Equals(over, referred)))
        {
            return $"{to.Name}.{referred} is not {to.Name}'s primary key and has no unique index "
                + $"of its own: a foreign key refers to a field whose values are each there once.";
        }

        string name = "";
        if (Kind != DatabaseKind.Sqlite)
        {
        // Foreign key names are gathered across every table, case-blind, so the new name is free
        // in the whole design. On SQLite the key stays unnamed.
        HashSet<string> taken = Tables.SelectMany(table => table.Now.ForeignKeys).Select(other => other.Name)
                .ToHashSet(Names);
            name = Free($"{from.Name}_{column}_fk", taken);
        }
        from.Now = from.Now with
        {
            ForeignKeys = [.. from.Now.ForeignKeys, new DesignForeignKey
 
            {
                Name = name,
                Columns = [column],
                Schema = Names.Equals(Home(from), Home(to)) ? "" : Home(to),
                Table = to.Name,
                RefColumns = [referred],
            }],
        };
        return null;
    }

    public void Unlink(SchemaTable from, DesignForeignKey key)
    {
        from.Now = from.Now with
        {
            ForeignKeys = from.Now.ForeignKeys.Where(other => !ReferenceEquals(other, key)).ToList(),
        };
    }

    /// <summary>What a reference does when the row it refers to is deleted or
    /// updated. Only what was asked changes, the rest as the reference had it;
    /// the new reference is given back, in place of the old one.</summary>
    public DesignForeignKey Rule(SchemaTable from, DesignForeignKey key, string? onDelete = null,
        string? onUpdate = null)
    {
        DesignForeignKey changed = key with
        {
            OnDelete = onDelete ?? key.OnDelete,
            OnUpdate = onUpdate ?? key.OnUpdate,
        };
        from.Now = from.Now with
        {
            ForeignKeys = from.Now.ForeignKeys.Select(other => ReferenceEquals(other, key) ? changed : other).ToList(),
        };
 
        return changed;
    }

    /// <summary>The name gains an underscore number until it is free, the way
    /// one may not make two of a name.</summary>
    private static string Free(string name, IReadOnlySet<string> taken)
    {
        string taking = name;
        // Numbering starts at 2: with "t_a_fk" and "t_a_fk_2" taken, the result is "t_a_fk_3". The
        // number is always added to the first name, never to one already numbered.
        for (int n = 2; taken.Contains(taking); n++)
            taking = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{name}_{n}");
        return taking;
    }

    /// <summary>Adds a field, or changes the one that was called was, and puts
    /// it in the key or takes it out; the key, the indexes and the references
    /// follow a new name. The reply: why it could not be done, or none.</summary>
    public string? SetField(SchemaTable table, string? was, DesignColumn field, bool key)
    {
        string name = field.Name.Trim();
        if (name.Length == 0)
            return "The field has no name.";

        TableDesign design = table.Now;
 
        // The field being changed may keep its own name or change only its case; any other field
        // with that name, in any case, blocks the change.
        if (design.Columns.Any(other => other.Name != was && Names.Equals(other.Name, name)))
            return $"{table.Name} has a field {name} already.";

        List<DesignColumn> columns = [.. design.Columns];
        if (was == null)
        {
            columns.Add(field with
            {
                Name = name,
                Was = null,
            });
        }
        else
 
        {
            int at = columns.FindIndex(other => other.Name == was);
 
            if (at < 0)
 
                return $"{table.Name} has no field {was}.";
  
            columns[at] = field with
            {
                Name = name,
                Was = columns[at].Was,
            };
 
        }

        // The key takes the new name before key is applied, so a field that was in the key and is
        // renamed stays in it, once.
        List<string> primary = [.. design.PrimaryKey.Select(column => column == was ? name : column)];
 
        // Taking a field out of the key leaves NotNull as it was; only ToggleKey and new fields
        // set it.
        if (key && !primary.Contains(name))
            primary.Add(name);
        else if (key == false)
            primary.Remove(name);

        table.Now = design with
        {
            Columns = columns,
            PrimaryKey = primary,
            Indexes = [.. design.Indexes.Select(index => index with
            {
                Columns = [.. index.Columns.Select(column => column == was ? name : column)],
            })],
            ForeignKeys = [.. design.ForeignKeys.Select(other => other with
            {
                Columns = [.. other.Columns.Select(column => column == was ? name : column)],
            })],
        };
        if (was != null && was != name)
            foreach (var from in Tables.Where(from => Links(from).Any(link => link.To == table)).ToList())
                from.Now = from.Now with
                {
                    ForeignKeys = [.. from.Now.ForeignKeys.Select(other => Referred(from, other) == table ? other with
                    {
                        RefColumns = [.. other.RefColumns.Select(column => column == was ? name : column)],
                    } : other)],
                };
        return null;
    }

    /// <summary>Takes a field out of the table, its key, its indexes and the
    /// references it is in; an index left over nothing goes too.</summary>
    public void RemoveField(SchemaTable table, string name)
    {
        TableDesign design = table.Now;
        table.Now = design with
        {
            Columns = [.. design.Columns.Where(field => field.Name != name)],
            PrimaryKey = [.. design.PrimaryKey.Where(column => column != name)],
            Indexes = [.. design.Indexes.Select(index => index with
            {
                Columns = [.. index.Columns.Where(column => column != name)],
            }).Where(index => index.Columns.Count > 0)],
            ForeignKeys = [.. design.ForeignKeys.Where(key => !key.Columns.Contains(name))],
        };
    }

    public bool InKey(SchemaTable table, string name)
    {
        return table.Now.PrimaryKey.Contains(name);
    }

    /// <summary>Puts a field in the key, or takes it out when it is there
    /// already.</summary>
    public void ToggleKey(SchemaTable table, string name)
    {
        TableDesign design = table.Now;
 
        table.Now = InKey(table, name)
 
            ? design with { PrimaryKey = [.. design.PrimaryKey.Where(column => column != name)] }
 
            : design with
            {
                PrimaryKey = [.. design.PrimaryKey, name],

                // A key field may not be empty.
                Columns = [.. design.Columns.Select(field => field.Name == name ? field with { NotNull = true } : field)],
            };
    }

    /// <summary>An index over the fields in order, named after the table and
    /// them and numbered until the name is free; a table does not get the same
    /// index twice.</summary>
    public string? AddIndex(SchemaTable table, IReadOnlyList<string> columns, bool unique)
    {
        if (columns.Count == 0 || columns.Any(column => table.Now.Columns.All(field => field.Name != column)))
            return "There is no such field.";
        // The field order counts, and names match exactly here, so an index over (a, b) does not
        // block one over (b, a).
        if (table.Now.Indexes.Any(index => index.Unique == unique && columns.SequenceEqual(index.Columns)))
 
            return $"{table.Name} has {(unique ? "a unique" : "an")} index of {string.Join(", ", columns)} already.";

        HashSet<string> taken = Tables.SelectMany(other => other.Now.Indexes).Select(index => index.Name)
            .ToHashSet(Names);
        // With columns "a", "b" on table "t" and unique set, the name is "t_a_b_key", numbered
        // when another table has it already.
        string name = Free($"{table.Name}_{string.Join('_', columns)}_{(unique ? "key" : "idx")}", taken);
 
        table.Now = table.Now with
        {
            Indexes = [.. table.Now.Indexes, new DesignIndex
 
            {
                Name = name,
                Columns = [.. columns],
                Unique = unique,
            }],
        };
        return null;
    }

    public void RemoveIndex(SchemaTable table, DesignIndex index)
    {
        table.Now = table.Now with
        {
            Indexes = table.Now.Indexes.Where(other => !ReferenceEquals(other, index)).ToList(),
        };
    }

    /// <summary>Whether the table differs from what it was read as: a new
    /// table has, and so has one whose design does not check.</summary>
    public bool Changed(SchemaTable table)
    {
        if (table.Was is not { } was)
            return true;
        // A design that does not check counts as changed, so it is not passed over when statements
        // are planned.
        if (TableDesigner.Check(Kind, table.Now) != null)
            return true;
        try
        {
 
            // An Alter that throws counts as a change, so a table whose statements cannot be made
            // is still shown as differing rather than hidden as unchanged.
            return TableDesigner.Alter(Kind, table.Path, was, table.Now).Count > 0;
        }
        catch (DatabaseException)
        {
            return true;
        }
    }

    /// <summary>The fields the tables had that the design no longer has, as
    /// table.field.</summary>
    public IReadOnlyList<string> Dropped
    {
        get
        {
        List<string> dropped = [];
            foreach (var table in Tables.Where(table => table.Was != null))
            {
                // Columns are matched through Was, the name they were read under, so a renamed
                // field is not counted as dropped. A field added in the design has no Was and
                // matches none.
                DesignColumn[] columns = table.Was!.Columns.Where(was => table.Now.Columns
                    .All(kept => kept.Was != was.Name)).ToArray();
                dropped.AddRange(columns.Select(was => table.Name + "." + was.Name));
            }
 
            return dropped;
        }
    }

    /// <summary>Every statement the tables need, each table after the ones it
    /// refers to.
    ///
    /// Two tables of one name, or a table no statement can be made for, stop
    /// the plan, and the problem says why.</summary>
    public IReadOnlyList<string> Plan(out string? problem)
    {
        problem = null;
        List<string> plan = [];
 
        // All tables are ordered: a new table may refer to a field or index that the alter of a
        // table that exists adds, so it waits on that table. New tables come first otherwise, so
        // in a cycle a new table is made before a table that exists refers to it.
        foreach (var table in Ordered(Tables.OrderBy(table => !table.IsNew)))
        {
            // Same compares names and homes without regard to case, so "Orders" and "orders" in
            // one schema stop the plan here, before any statement for either is made.
            if (Tables.Any(other => other != table && Same(other, table)))
            { 
                problem = "Two tables are called " + table.Name + ".";
                return [];
            }

            try
 
            {
                // A table with Was is altered from what it was read as; one without is created
                // whole. A failure from either stops the plan and hands back no statements at all,
                // never a part of them.
                plan.AddRange(table.Was != null ? TableDesigner.Alter(Kind, table.Path, table.Was, table.Now)
                    : TableDesigner.Create(Kind, table.Path, table.Now));
            }
            catch (DatabaseException error)
            {
                problem = (table.Name.Length > 0 ? table.Name : "The new table") + ": " + error.Message;
                return [];
            }
        }

        return plan;
    }

    /// <summary>The tables in an order where each comes after the ones it
    /// refers to; in a cycle, the first table still waiting goes first.</summary>
    private List<SchemaTable> Ordered(IEnumerable<SchemaTable> tables)
    {
        List<SchemaTable> waiting = [.. tables], ordered = [];
 
        while (waiting.Count > 0)
        {
            // A table is ready once no table it refers to is still waiting; its own
            // self-references are ignored. When every waiting table still waits on another, as in
            // a cycle, waiting[0] is taken so the loop always ends, and that table's statements
            // come before the table it refers to.
            SchemaTable next = waiting.FirstOrDefault(table => !Links(table)
                .Any(link => link.To != table && waiting.Contains(link.To))) ?? waiting[0];
            ordered.Add(next);
            waiting.Remove(next);
        }

        return ordered;
    }

    /// <summary>A field's kind and length the way they are written:
    /// "varchar(255)", with the decimals after the length; the bare kind when
    /// there is no length.</summary>
    public static string TypeOf(DesignColumn field)
    {
        // Decimals are written only after a length: Length 10 with Decimals 2 gives
        // "decimal(10,2)"; Decimals without Length gives the bare kind.
        return field.Length is { } length
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{field.Type}({length}{(field.Decimals is { } decimals ? "," + decimals.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")})")
            : field.Type;
    }
}
