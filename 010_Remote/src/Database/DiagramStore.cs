using System.Globalization;

namespace Remote.Database;

/// <summary>
/// Persists diagram layouts: every table of a selection with its position.
/// Layouts belong to a session and its database selection, and the other
/// databases' layouts sit on disk until they are selected again. Folder names
/// are session ids, so Keep can remove the layouts of sessions that are gone.
/// A write overwrites the whole layout; there is nothing to merge.
/// </summary>
public sealed class DiagramStore {
   public DiagramStore(string directory) => Folder = Path.Combine(directory, "diagrams");

   /// <summary>The folder holding every session's layouts.</summary>
   public string Folder { get; }

   /// <summary>
   /// Where a session's current layout lives. Folders are named by session,
   /// one per session. The database name is escaped rather than stored as-is,
   /// so its characters travel safely through the filesystem, and the prefix
   /// keeps a database called '_' from colliding with the all-database layout.
   /// </summary>
   private string FileOf(Guid session, string database) {
      // An empty name means the all-database layout; any other name gets the "in-" prefix, so it
      // can never produce "_". EscapeDataString leaves '*' and '.' alone, so they are escaped by
      // hand: a name like ".." or "*" stays an ordinary file name.
      var name = database.Length == 0
         ? "_"
         : "in-" + Uri.EscapeDataString(database).
            Replace("*", "%2A", StringComparison.Ordinal).
            Replace(".", "%2E", StringComparison.Ordinal);
      // "N" gives 32 hex digits with no dashes, the same form Keep compares folder names against.
      return Path.Combine(Folder, session.ToString("N"), name + ".txt");
   }

   /// <summary>
   /// The saved tables of one selection with their positions, in the order
   /// shown. A missing or unreadable file reads as nothing saved, and a line
   /// that does not parse is simply skipped: the names come from a file the user
   /// can edit, and a stale entry only costs a table its saved position.
   /// </summary>
   public IReadOnlyList<(string Table, int X, int Y)> Read(Guid session, string database) {
      try {
         var file = FileOf(session, database);
         if (!File.Exists(file))
            return [];
         var tables = new List<(string, int, int)>();
         // Lines are "x\ty\tname" with the name last and the split capped at 3 parts, so a name
         // that contains a tab survives whole. For example, "10\t-4\tOrders" reads as ("Orders",
         // 10, -4).
         tables.AddRange(File.ReadAllLines(file).Select(
               line => line.Split('\t', 3)).
            Where(parts => parts.Length == 3
                  && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                  && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                  && parts[2].Length > 0).
            Select(parts => (parts[2],
                             int.Parse(parts[0], CultureInfo.InvariantCulture),
                             int.Parse(parts[1], CultureInfo.InvariantCulture))));
         return tables.AsReadOnly();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
         return [];
      }
   }

   /// <summary>
   /// Saves a selection's layout, every table with its position. A selection
   /// whose tables have all been removed again keeps no file at all.
   /// </summary>
   public void Write(Guid session, string database, IReadOnlyList<(string, int, int)> tables) {
      try {
         var file = FileOf(session, database);
         if (tables.Count == 0) {
            // File.Delete does nothing when the file is missing, so clearing a layout that was
            // never saved is harmless.
            File.Delete(file);
            return;
         }
         // The session folder may not exist yet, or Keep may have removed it.
         Directory.CreateDirectory(Path.GetDirectoryName(file)!);
         File.WriteAllLines(file, tables.Select(table =>
            FormattableString.Invariant($"{table.Item2}\t{table.Item3}\t{table.Item1}")));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
         // Layouts are a convenience: one that cannot be kept costs the user
         // where they placed a few tables, nothing more.
      }
   }

   /// <summary>
   /// Deletes the layouts of every session not among the given ones, so a
   /// folder nothing will select again does not stay forever.
   /// </summary>
   public void Keep(IEnumerable<Guid> sessions) {
      try {
         if (!Directory.Exists(Folder)) return;
         // Case is ignored so a folder whose name differs from "N" form only in case is still
         // kept.
         var kept = sessions.Select(id => id.ToString("N")).ToHashSet(StringComparer.OrdinalIgnoreCase);
         // ToList finishes listing the folders before any is deleted, so deleting does not disturb
         // the enumeration.
         foreach (var folder in Directory.EnumerateDirectories(Folder).
            Where(folder => !kept.Contains(Path.GetFileName(folder))).ToList())
            Directory.Delete(folder, recursive: true);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
         // A layout that cannot be cleaned up waits for the next pass.
      }
   }
}
