namespace Remote.App
{
    #region Enumerations

    /// <summary>
    /// Types of database object groups.
    /// </summary>
    internal enum ObjectGroup
    {
        /// <summary>
        /// The numeric values are fixed explicitly, so reordering members does not change stored or
        /// compared values.
        /// </summary>
        Tables = 0,
        Views = 1,
        Functions = 2,
        Queries = 3,
    }

    /// <summary>
    /// Well-known image list indices for tool bar and context menu icons.
    /// </summary>
    internal enum ToolIcon
    {
        /// <summary>
        /// Each value is an index into the icon image list; inserting or renumbering entries shifts
        /// which image every tool bar button and menu item shows.
        /// </summary>
        None = 0,
        Open = 1,
        Design = 2,
        Add = 3,
        Remove = 4,
        Insert = 5,
        Script = 6,
        Builder = 7,
        Refresh = 8,
        Info = 9,
        Save = 10,
        Key = 11,
        Up = 12,
        Down = 13,
        Run = 14,
        Stop = 15,
        Clear = 16,
        Users = 17,
        Apply = 18,
        Discard = 19,
        Build = 20,
        BuildRun = 21,
        Password = 22,
        Table = 23,
        View = 24,
        Function = 25,
        Fields = 26,
        Indexes = 27,
        Links = 28,
        Options = 29,
        Preview = 30,
        Filter = 31,
        Sort = 32,
        Columns = 33,
        SyncRight = 34,
        SyncLeft = 35,
        SyncDown = 36,
        SyncUp = 37,
        ReadSql = 38,
        Diagram = 39,
        Restart = 40,
        Live = 41,
    }

    /// <summary>
    /// The explicit values keep each page kind stable wherever it is stored or compared as a
    /// number.
    /// </summary>
    internal enum PageMark
    {
        Sheet = 0,
        Lines = 1,
        Design = 2,
        Joined = 3,
        Diagram = 4,
        Remote = 5,
        Local = 6,
        Prompt = 7,
    }

    /// <summary>
    /// Pictures of the sessions tree's image list (<see cref="Glyphs.Sessions"/>) named where the
    /// code asks for them by what they are.
    /// </summary>
    internal enum SessionTreeImages
    {
        Note = Glyphs.NoteMarkIndex,
    }

    #endregion
}
