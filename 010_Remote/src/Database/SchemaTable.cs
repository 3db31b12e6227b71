namespace Remote.Database;

/// <summary>
/// One table in the schema designer: the table as loaded (<see cref="Was"/>)
/// alongside its edited shape (<see cref="Now"/>); a null <see cref="Was"/> marks
/// it as a new, uncreated table.
/// </summary>
public sealed class SchemaTable
{
    /// <summary>
    /// Creates a table bound to its loaded design; the edited shape starts as
    /// the loaded design, or as an empty design when there is none.
    /// </summary>
    /// <param name="path"> The table's path in the database. </param>
    /// <param name="was"> The design as loaded. </param>
    public SchemaTable(TablePath path, TableDesign was)
    {
        this.Path = path;
        // A null here is what makes IsNew true, and Name then reads from Now instead of Path, so a
        // new table takes its name from the edited design.
        this.Was = was;
        // Now shares the loaded TableDesign instance rather than a copy, so edits made through Now
        // also change Was unless Now is replaced with a new design first; compare against Was only
        // after assigning a fresh one.
        this.Now = was ?? new TableDesign();
    }

    /// <summary>
    /// The table's path in the database.
    /// </summary>
    public TablePath Path { get; }

    /// <summary>
    /// The design as loaded, or null for a new table.
    /// </summary>
    public TableDesign Was { get; }

    /// <summary>
    /// The design as edited.
    /// </summary>
    public TableDesign Now { get; set; }

    /// <summary>
    /// True when the table does not exist yet.
    /// </summary>
    public bool IsNew => this.Was == null;

    /// <summary>
    /// The table name: from the loaded path, or the edited shape for new tables.
    /// </summary>
    public string Name => this.IsNew ? this.Now.Name : this.Path.Name;
}

/// <summary>
/// A resolved foreign-key link seen from a referencing table's side.
/// </summary>
/// <param name="From"> The referencing table. </param>
/// <param name="Key"> The constraint. </param>
/// <param name="To"> The parent table this constraint points at. </param>
public sealed record SchemaLink(SchemaTable From, DesignForeignKey Key, SchemaTable To);
