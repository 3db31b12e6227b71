using ValroVel.Server.Support;

namespace ValroVel.Server.Storage;

/// <summary>The whole database in one file. Every query the server runs lives here, reachable only through named methods —
/// the rest of the program has no SQL in it.</summary>
internal sealed class Store : IDisposable
{
    #region Columns

    // One place per shape of row, so every query that returns one selects the same columns in the same order.

    private const string AgentColumns =
        "id, username, display_name, role, receives_new, disabled, created_at, last_login_at, phone, sms_relay";

    /// <summary>
    /// Leaves out token_hash, so Visitor records never carry the hash of a browser token; lookups
    /// by token compare it inside SQL instead.
    /// </summary>
    private const string VisitorColumns =
        """
        id, channel, phone, name, email, ip, user_agent, language, timezone, first_seen, last_seen, page_views,
        contact_phone, merged_into
        """;

    /// <summary>
    /// Every name carries the "c." prefix, so any query using this list must alias the
    /// conversations table as c, as every query here does.
    /// </summary>
    private const string ConversationColumns =
        """
        c.id, c.visitor_id, c.agent_id, c.channel, c.status, c.offline, c.created_at, c.updated_at,
        c.closed_at, c.closed_by, c.last_read_agent, c.last_read_visitor, c.archived_at, c.ip, c.visitor_from
        """;

    /// <summary>
    /// Must list every column MapMessage reads; a column added here without a matching read is
    /// simply ignored.
    /// </summary>
    private const string MessageColumns =
        """
        id, conversation_id, sender_type, sender_id, sender_name, kind, body, url, link_mode, canned_id,
        attachment_id, external_id, delivery, client_id, event, timestamp
        """;

    /// <summary>
    /// One row per conversation: the inner join needs its visitor row, the agent and latest message
    /// are optional, and system messages never count as the preview. Unread counts visitor messages
    /// above last_read_agent: with the marker at 40 and visitor messages 38, 41 and 45, unread is
    /// 2. v_phone prefers the SMS phone over the contact-form phone. Callers append only WHERE,
    /// ORDER BY and LIMIT.
    /// </summary>
    private const string SummarySelect =
        """
        SELECT c.id, c.visitor_id, c.agent_id, c.channel, c.status, c.offline, c.created_at, c.updated_at,
               c.closed_at, c.closed_by, c.last_read_agent, c.last_read_visitor, c.archived_at, c.ip, c.visitor_from,
               v.name AS v_name, v.email AS v_email, COALESCE(v.phone, v.contact_phone) AS v_phone,
               a.display_name AS agent_name,
               m.body AS last_body, m.sender_type AS last_sender, m.timestamp AS last_at,
               (SELECT COUNT(*) FROM messages u WHERE u.conversation_id = c.id AND u.sender_type = 'visitor'
                   AND u.id > c.last_read_agent) AS unread,
               (SELECT COUNT(*) FROM messages n WHERE n.conversation_id = c.id) AS message_count
        FROM conversations c
        JOIN visitors v ON v.id = c.visitor_id
        LEFT JOIN agents a ON a.id = c.agent_id
        LEFT JOIN messages m ON m.id = (SELECT MAX(id) FROM messages x
            WHERE x.conversation_id = c.id AND x.kind <> 'system')
        """;

    /// <summary>
    /// Column order matches the activity table, visit_id included.
    /// </summary>
    private const string ActivityColumns =
        "id, visitor_id, conversation_id, event_type, page_url, page_title, referrer, timestamp, visit_id";

    /// <summary>
    /// Same columns MapVisit reads, pages included.
    /// </summary>
    private const string VisitColumns =
        "id, visitor_id, ip, user_agent, started_at, ended_at, landing_url, landing_title, referrer, pages";

    /// <summary>
    /// The left join keeps designs whose creator was deleted; created_by becomes NULL there and so
    /// does created_by_name.
    /// </summary>
    private const string DesignSelect =
        """
        SELECT d.id, d.version, d.config, d.css, d.note, d.status, d.created_by, a.display_name AS created_by_name,
               d.created_at, d.published_at
        FROM design_configs d LEFT JOIN agents a ON a.id = d.created_by
        """;

    #endregion

    /// <summary>
    /// The single connection every method uses; Store owns it and closes it in Dispose.
    /// </summary>
    private readonly SqliteConnection _db;

    /// <summary>
    /// Equals the count of migration scripts, because Migrate leaves user_version at the position
    /// of the last script applied.
    /// </summary>
    public static int SchemaVersion => Migrations.Length;

    /// <summary>
    /// Set once in Open to the absolute path, and used in the error Migrate raises for a newer
    /// database.
    /// </summary>
    public string Path { get; private init; } = "";

    /// <summary>
    /// Private, so the only way to get a Store is through Open, which has already migrated the
    /// file.
    /// </summary>
    private Store(SqliteConnection db) => _db = db;

    #region Lifecycle

    /// <summary>Opens the database, creating it if it's missing, and brings old ones up to date.</summary>
    public static Store Open(string path)
    {
        // Resolving against the current directory first means the existence check, directory
        // creation and connection all see the same file.
        var full = System.IO.Path.GetFullPath(path);
        var directory = System.IO.Path.GetDirectoryName(full)!;
        // Read before the connection is made, so it records whether the file existed beforehand,
        // not after.
        var created = !File.Exists(full);
        // Only a directory this call creates gets restricted; an existing directory keeps whatever
        // permissions it has.
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
            FilePermissions.RestrictDirectory(directory);
        }

        // Nothing else owns this connection until the Store is returned, which is why the catch
        // below must dispose it.
        var db = new SqliteConnection(full);
        try
        {
            // WAL lets the backup tool read while the server writes, and doesn't block the valrovel widget.
            db.ExecuteScript(
                "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL; PRAGMA foreign_keys = ON; PRAGMA secure_delete = ON;");

            // Only a freshly created file is restricted; an existing database keeps its
            // permissions.
            if (created)
            {
                FilePermissions.RestrictFile(full);
            }

            // Built before migrating because Migrate is an instance method and puts Path into its
            // error message.
            var store = new Store(db) { Path = full };
            // A failing migration throws out of Open, so a Store is never handed back on a
            // half-upgraded schema.
            store.Migrate();
            return store;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Closes the shared connection; every method afterwards would use a disposed connection.
    /// </summary>
    public void Dispose() => _db.Dispose();

    /// <summary>Each migration is one script, run once, in order, together with the bump of <c>user_version</c> — so a
    /// database never ends up read as the new version while missing a table the server now expects, and an interrupted
    /// upgrade just runs again on the next start.
    ///
    /// Migrations are never edited once shipped; a change to the schema is always a new entry.</summary>
    private void Migrate()
    {
        var version = (int)_db.ScalarInt64("SELECT user_version AS value FROM pragma_user_version");
        // A database ahead of this build is refused rather than run against tables it may not
        // know: user_version 7 with six scripts throws.
        if (version > Migrations.Length)
        {
            throw new InvalidOperationException(
                $"The database {Path} was written by a newer Chat server (schema {version}; this build knows {Migrations.Length}).");
        }

        // Starts at the stored version: a fresh file at 0 runs all six scripts, one at 4 runs only
        // indexes 4 and 5, and one already at 6 runs nothing.
        for (var index = version; index < Migrations.Length; index++)
        {
            // next is the version the database is at once this script has run, index 2 giving
            // version 3.
            var next = index + 1;
            _db.Transaction(() =>
            {
                _db.ExecuteScript(Migrations[index]);
                _db.ExecuteScript($"PRAGMA user_version = {next}");
            });

            // Logged after each step, so an upgrade from 2 to 6 writes four entries, versions 3
            // through 6.
            Log.Info("database schema updated", ("version", next));
        }
    }

    /// <summary>Whether the database still answers and is at the schema this build knows.</summary>
    public bool Ping()
    {
        try
        {
            // False as well when the version differs, such as a file upgraded by a newer build
            // since Open; errors other than SqliteException still propagate.
            return _db.ScalarInt64("SELECT user_version AS value FROM pragma_user_version") == Migrations.Length;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>Writes a consistent copy of the database to <paramref name="destination"/> without stopping the server.</summary>
    public void Backup(string destination) => _db.BackupTo(destination);

    /// <summary>
    /// Lets callers group several Store calls into one unit on the shared connection.
    /// </summary>
    public T Transaction<T>(Func<T> action) => _db.Transaction(action);

    /// <summary>
    /// The Action form of the same pass-through, for groups that return nothing.
    /// </summary>
    public void Transaction(Action action) => _db.Transaction(action);

    #endregion

    #region Agents

    /// <summary>
    /// Agent records never include password_hash, since AgentColumns leaves it out; only
    /// GetAgentCredentials and GetPasswordHash read it.
    /// </summary>
    private static Agent MapAgent(SqliteRow row) =>
        new(
            row.Int64("id"), row.String("username"), row.String("display_name"), row.String("role"),
            row.Bool("receives_new"), row.Bool("disabled"), row.Int64("created_at"), row.NullableInt64("last_login_at"),
            row.NullableString("phone"), row.Bool("sms_relay"));

    /// <summary>How many agents exist at all — zero on a fresh database, which is how the first account is recognised.</summary>
    public long CountAgents() => _db.ScalarInt64("SELECT COUNT(*) AS value FROM agents");

    /// <summary>How many enabled admins there are. This is what keeps the last admin from being able to lock
    /// themselves out of their own server.</summary>
    public long CountActiveAdmins() =>
        _db.ScalarInt64("SELECT COUNT(*) AS value FROM agents WHERE role = 'admin' AND disabled = 0");

    /// <summary>
    /// NOCASE sorts "alice" before "Bob", where binary order would put every capital first.
    /// </summary>
    public List<Agent> ListAgents() =>
        _db.Query($"SELECT {AgentColumns} FROM agents ORDER BY display_name COLLATE NOCASE", MapAgent);

    /// <summary>
    /// Returns disabled agents too; filtering on disabled is left to callers.
    /// </summary>
    public Agent? GetAgent(long id) =>
        _db.QuerySingle($"SELECT {AgentColumns} FROM agents WHERE id = @id", MapAgent, ("@id", id));

    /// <summary>
    /// The username column is declared COLLATE NOCASE, so "Admin" finds the row stored as "admin";
    /// with no row the result is null.
    /// </summary>
    public (Agent Agent, string Hash)? GetAgentCredentials(string username)
    {
        // password_hash is selected after the shared columns and read alongside the mapped agent
        // in the same row.
        var rows = _db.Query(
            $"SELECT {AgentColumns}, password_hash FROM agents WHERE username = @username",
            row => (MapAgent(row), row.String("password_hash")), ("@username", username));

        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>
    /// Only the hash, for callers that already know the agent's id.
    /// </summary>
    public string? GetPasswordHash(long agentId) =>
        _db.ScalarString("SELECT password_hash AS value FROM agents WHERE id = @id", ("@id", agentId));

    /// <summary>
    /// The new agent starts enabled with no login time, phone or relay. The NOCASE unique username
    /// makes an insert of "Sam" fail when "sam" exists, and the CHECK rejects roles other than
    /// agent and admin.
    /// </summary>
    public Agent CreateAgent(string username, string displayName, string passwordHash, string role, bool receivesNew = true)
    {
        var id = _db.Insert(
            """
            INSERT INTO agents (username, display_name, password_hash, role, receives_new, disabled, created_at)
            VALUES (@username, @display, @hash, @role, @receives, 0, @now)
            """,
            ("@username", username), ("@display", displayName), ("@hash", passwordHash),
            ("@role", role), ("@receives", receivesNew), ("@now", Clock.Now));

        // Re-read so the caller gets the defaults the table filled in, such as sms_relay 0.
        return GetAgent(id)!;
    }

    /// <summary>
    /// Leaves username, password and phone alone; the role CHECK is the only guard in this
    /// statement on the values written.
    /// </summary>
    public void UpdateAgent(long id, string displayName, string role, bool receivesNew, bool disabled)
    {
        _db.Execute(
            """
            UPDATE agents SET display_name = @display, role = @role, receives_new = @receives, disabled = @disabled
            WHERE id = @id
            """,
            ("@id", id), ("@display", displayName), ("@role", role), ("@receives", receivesNew), ("@disabled", disabled));
    }

    /// <summary>Agents have phones too: one handset can relay texts between visitors and an agent with no machine here.</summary>
    public void SetAgentPhone(long id, string? phone, bool smsRelay)
    {
        // The partial unique index rejects a phone another agent already has, while any number of
        // agents may have NULL.
        _db.Execute(
            "UPDATE agents SET phone = @phone, sms_relay = @relay WHERE id = @id",
            ("@id", id), ("@phone", phone), ("@relay", smsRelay));
    }

    /// <summary>
    /// Exact string match, so a number stored in one format won't match the same number written
    /// another way; the unique index allows at most one row.
    /// </summary>
    public Agent? GetAgentByPhone(string phone) =>
        _db.QuerySingle($"SELECT {AgentColumns} FROM agents WHERE phone = @phone", MapAgent, ("@phone", phone));

    /// <summary>Agents whose phone is wired to relay — enabled ones only, since the relay is only for someone working.</summary>
    public List<Agent> ListRelayAgents() =>
        _db.Query(
            $"SELECT {AgentColumns} FROM agents WHERE sms_relay = 1 AND phone IS NOT NULL AND disabled = 0 ORDER BY id",
            MapAgent);

    /// <summary>
    /// Sessions are not touched here; DeleteSessionsForAgent is the separate step that signs
    /// devices out.
    /// </summary>
    public void SetPasswordHash(long id, string passwordHash) =>
        _db.Execute("UPDATE agents SET password_hash = @hash WHERE id = @id", ("@id", id), ("@hash", passwordHash));

    /// <summary>
    /// Overwrites last_login_at with the current clock value.
    /// </summary>
    public void TouchAgentLogin(long id) =>
        _db.Execute("UPDATE agents SET last_login_at = @now WHERE id = @id", ("@id", id), ("@now", Clock.Now));

    /// <summary>Removes the account and, through the cascade, its sessions.</summary>
    public void DeleteAgent(long id) => _db.Execute("DELETE FROM agents WHERE id = @id", ("@id", id));

    #endregion

    #region Sessions

    /// <summary>
    /// Only the hash of the token is stored. The session returned is built from the values in hand
    /// rather than re-read, and created_at and last_seen_at both start at now.
    /// </summary>
    public AgentSession CreateSession(long agentId, byte[] tokenHash, string? client, string? ip, long expiresAt)
    {
        var now = Clock.Now;
        var id = _db.Insert(
            """
            INSERT INTO agent_sessions (agent_id, token_hash, client, ip, created_at, last_seen_at, expires_at)
            VALUES (@agent, @hash, @client, @ip, @now, @now, @expires)
            """,
            ("@agent", agentId), ("@hash", tokenHash), ("@client", client), ("@ip", ip), ("@now", now), ("@expires", expiresAt));

        return new AgentSession(id, agentId, now, expiresAt, client);
    }

    /// <summary>
    /// A session whose expires_at equals now counts as expired, matching PruneSessions, which
    /// deletes at expires_at &lt;= now.
    /// </summary>
    public AgentSession? GetSession(byte[] tokenHash, long now) =>
        _db.QuerySingle(
            "SELECT id, agent_id, created_at, expires_at, client FROM agent_sessions WHERE token_hash = @hash AND expires_at > @now",
            row => new AgentSession(row.Int64("id"), row.Int64("agent_id"), row.Int64("created_at"), row.Int64("expires_at"), row.NullableString("client")),
            ("@hash", tokenHash), ("@now", now));

    /// <summary>Whether a session still exists and has not expired.</summary>
    public bool SessionAlive(long id, long now) =>
        _db.ScalarInt64("SELECT COUNT(*) AS value FROM agent_sessions WHERE id = @id AND expires_at > @now",
            ("@id", id), ("@now", now)) > 0;

    /// <summary>
    /// Slides the expiry to the caller's new value; a null ip keeps the last address recorded.
    /// </summary>
    public void TouchSession(long id, long expiresAt, string? ip)
    {
        _db.Execute(
            """
            UPDATE agent_sessions SET last_seen_at = @now, expires_at = @expires, ip = COALESCE(@ip, ip)
            WHERE id = @id
            """,
            ("@id", id), ("@now", Clock.Now), ("@expires", expiresAt), ("@ip", ip));
    }

    /// <summary>
    /// Deleting an unknown id changes nothing and raises nothing.
    /// </summary>
    public void DeleteSession(long id) => _db.Execute("DELETE FROM agent_sessions WHERE id = @id", ("@id", id));

    /// <summary>Signs an agent out everywhere — used when their password changes.</summary>
    public List<long> DeleteSessionsForAgent(long agentId, long? exceptSessionId = null)
    {
        // With exceptSessionId null every session of the agent is selected; with 12 all but
        // session 12.
        var ids = _db.Query(
            "SELECT id FROM agent_sessions WHERE agent_id = @agent AND (@except IS NULL OR id <> @except)",
            row => row.Int64("id"), ("@agent", agentId), ("@except", exceptSessionId));

        // Uses the same filter as the select above, so the ids returned are the rows this
        // statement deletes.
        _db.Execute(
            "DELETE FROM agent_sessions WHERE agent_id = @agent AND (@except IS NULL OR id <> @except)",
            ("@agent", agentId), ("@except", exceptSessionId));

        // The ids of the sessions just removed, for the caller.
        return ids;
    }

    /// <summary>
    /// Returns how many sessions were deleted.
    /// </summary>
    public int PruneSessions(long now) => _db.Execute("DELETE FROM agent_sessions WHERE expires_at <= @now", ("@now", now));

    #endregion

    #region Visitors

    /// <summary>
    /// Field order follows VisitorColumns; merged_into is null for every visitor that is not a
    /// tombstone.
    /// </summary>
    private static Visitor MapVisitor(SqliteRow row) =>
        new(
            row.Int64("id"), row.String("channel"), row.NullableString("phone"), row.NullableString("name"),
            row.NullableString("email"), row.NullableString("ip"), row.NullableString("user_agent"),
            row.NullableString("language"), row.NullableString("timezone"), row.Int64("first_seen"),
            row.Int64("last_seen"), row.Int64("page_views"), row.NullableString("contact_phone"),
            row.NullableInt64("merged_into"));

    /// <summary>
    /// Returns tombstones as well; only the token lookup follows merged_into.
    /// </summary>
    public Visitor? GetVisitor(long id) =>
        _db.QuerySingle($"SELECT {VisitorColumns} FROM visitors WHERE id = @id", MapVisitor, ("@id", id));

    /// <summary>A visitor's token is written into their browser once and replayed on every visit. If they merge into
    /// someone else's record, the token follows them and lands on the record they still use.</summary>
    public Visitor? GetVisitorByToken(byte[] tokenHash) =>
        _db.QuerySingle(
            """
            SELECT {0} FROM visitors
            WHERE id = (SELECT COALESCE(t.merged_into, t.id) FROM visitors t WHERE t.token_hash = @hash)
            """.Replace("{0}", VisitorColumns, StringComparison.Ordinal),
            MapVisitor, ("@hash", tokenHash));

    /// <summary>
    /// phone is unique in the visitors table, so at most one visitor matches.
    /// </summary>
    public Visitor? GetVisitorByPhone(string phone) =>
        _db.QuerySingle($"SELECT {VisitorColumns} FROM visitors WHERE phone = @phone", MapVisitor, ("@phone", phone));

    /// <summary>
    /// A web visitor starts with no name, email or phone and zero page views; the unique token_hash
    /// rejects a second visitor with the same hash.
    /// </summary>
    public Visitor CreateWebVisitor(byte[] tokenHash, string? ip, string? userAgent, string? language, string? timezone)
    {
        var now = Clock.Now;
        var id = _db.Insert(
            """
            INSERT INTO visitors (channel, token_hash, ip, user_agent, language, timezone, first_seen, last_seen, page_views)
            VALUES ('web', @hash, @ip, @ua, @lang, @tz, @now, @now, 0)
            """,
            ("@hash", tokenHash), ("@ip", ip), ("@ua", userAgent), ("@lang", language), ("@tz", timezone), ("@now", now));

        // Re-read so the caller gets the row as stored, defaults included.
        return GetVisitor(id)!;
    }

    /// <summary>
    /// An SMS visitor has no token; the unique phone makes a second insert for the same number
    /// fail.
    /// </summary>
    public Visitor CreateSmsVisitor(string phone)
    {
        var now = Clock.Now;
        var id = _db.Insert(
            "INSERT INTO visitors (channel, phone, first_seen, last_seen, page_views) VALUES ('sms', @phone, @now, @now, 0)",
            ("@phone", phone), ("@now", now));

        return GetVisitor(id)!;
    }

    /// <summary>
    /// last_seen always moves to now, while each device detail passed as null keeps the stored
    /// value.
    /// </summary>
    public void TouchVisitor(long id, string? ip, string? userAgent, string? language, string? timezone)
    {
        _db.Execute(
            """
            UPDATE visitors SET last_seen = @now, ip = COALESCE(@ip, ip), user_agent = COALESCE(@ua, user_agent),
                language = COALESCE(@lang, language), timezone = COALESCE(@tz, timezone)
            WHERE id = @id
            """,
            ("@id", id), ("@now", Clock.Now), ("@ip", ip), ("@ua", userAgent), ("@lang", language), ("@tz", timezone));
    }

    /// <summary>
    /// Two separate statements: the visitor's count always rises, and the second only changes a
    /// visit that is still open.
    /// </summary>
    public void CountPageView(long id)
    {
        _db.Execute("UPDATE visitors SET page_views = page_views + 1, last_seen = @now WHERE id = @id",
            ("@id", id), ("@now", Clock.Now));
        // A pageview always belongs to a visit they were on, so the two counts can't drift apart.
        _db.Execute("UPDATE visits SET pages = pages + 1 WHERE visitor_id = @id AND ended_at IS NULL", ("@id", id));
    }

    /// <summary>Fills in what the visitor has volunteered. Values left empty keep what was stored before.</summary>
    public void SetVisitorIdentity(long id, string? name, string? email, string? phone)
    {
        // COALESCE falls back only on null, so a null argument keeps the stored value while an
        // empty string replaces it.
        _db.Execute(
            """
            UPDATE visitors SET name = COALESCE(@name, name), email = COALESCE(@email, email),
                contact_phone = COALESCE(@phone, contact_phone)
            WHERE id = @id
            """,
            ("@id", id), ("@name", name), ("@email", email), ("@phone", phone));
    }

    /// <summary>
    /// Tombstones are skipped. The query is escaped and wrapped in wildcards: "50%_off" becomes
    /// "%50\%\_off%". Backslashes are doubled before the other two characters are escaped, so the
    /// added escapes aren't doubled again. SQLite's LIKE ignores ASCII case, so "dana" finds
    /// "Dana".
    /// </summary>
    public List<Visitor> SearchVisitors(string query, int limit)
    {
        return _db.Query(
            """
            SELECT {0} FROM visitors
            WHERE merged_into IS NULL
              AND (name LIKE @q ESCAPE '\' OR email LIKE @q ESCAPE '\' OR phone LIKE @q ESCAPE '\'
                   OR contact_phone LIKE @q ESCAPE '\')
            ORDER BY last_seen DESC LIMIT @limit
            """.Replace("{0}", VisitorColumns, StringComparison.Ordinal),
            MapVisitor, ("@q", $"%{EscapeLike(query)}%"), ("@limit", limit));
    }

    /// <summary>Folds one visitor into another: every conversation, event and contact row of the source moves to the
    /// target, and the source becomes a tombstone pointing at it.
    ///
    /// Kept as a tombstone rather than deleted, because the source's token may still be sitting in someone's
    /// cookie: when they come back, the lookup finds the source, sees <c>merged_into</c>, and follows it.</summary>
    public void MergeVisitors(Visitor source, Visitor target)
    {
        // Every statement of the merge runs inside one transaction on the shared connection.
        _db.Transaction(() =>
        {
            // Device details come from whichever record was seen most recently.
            var later = source.LastSeen > target.LastSeen;
            // Called as Fresher(target, source): when the source was seen later, its value wins
            // unless null. Target ip "a", source ip "b", source later gives "b"; with source ip
            // null, "a".
            string? Fresher(string? mine, string? theirs) => later ? theirs ?? mine : mine ?? theirs;

            // Conversations, activity and visits move wholesale; no key on them includes the
            // visitor, so nothing can collide.
            _db.Execute("UPDATE conversations SET visitor_id = @target WHERE visitor_id = @source",
                ("@source", source.Id), ("@target", target.Id));
            _db.Execute("UPDATE activity SET visitor_id = @target WHERE visitor_id = @source",
                ("@source", source.Id), ("@target", target.Id));
            _db.Execute("UPDATE visits SET visitor_id = @target WHERE visitor_id = @source",
                ("@source", source.Id), ("@target", target.Id));
            // OR IGNORE skips a contact row whose visitor, kind, value and ip the target already
            // has, instead of failing the unique key.
            _db.Execute("UPDATE OR IGNORE visitor_contacts SET visitor_id = @target WHERE visitor_id = @source",
                ("@source", source.Id), ("@target", target.Id));
            // Whatever OR IGNORE left behind duplicates a row the target already has, so it goes.
            // The next two updates keep merged_into chains one hop deep: if A was merged into B
            // and B now merges into C, A is repointed to C, and that one step is all the COALESCE
            // lookup by token follows.
            _db.Execute("DELETE FROM visitor_contacts WHERE visitor_id = @source", ("@source", source.Id));

            // Anything that already pointed at the source follows it to its new home...
            _db.Execute("UPDATE visitors SET merged_into = @target WHERE merged_into = @source",
                ("@source", source.Id), ("@target", target.Id));
            // ...and the source itself keeps a cookie, not its history.
            _db.Execute(
                """
                UPDATE visitors SET merged_into = @target, phone = NULL, name = NULL, email = NULL, contact_phone = NULL,
                    ip = NULL, user_agent = NULL, language = NULL, timezone = NULL, page_views = 0
                WHERE id = @source
                """,
                ("@source", source.Id), ("@target", target.Id));

            // A source with no token has no cookie that could ever come back to it — drop it.
            _db.Execute("DELETE FROM visitors WHERE id = @source AND token_hash IS NULL", ("@source", source.Id));

            // Works from the Visitor objects the caller passed in, not fresh rows. The source's
            // phone was cleared above, so the target can take it without tripping the unique
            // phone. Identity fields keep the target's unless null, channel becomes web if either
            // side was, first_seen takes the minimum, last_seen the maximum, and page views add
            // up, 3 and 5 giving 8.
            _db.Execute(
                """
                UPDATE visitors SET channel = @channel, phone = @phone, name = @name, email = @email, contact_phone = @contact,
                    ip = @ip, user_agent = @ua, language = @lang, timezone = @tz, first_seen = @first, last_seen = @last,
                    page_views = @views
                WHERE id = @target
                """,
                ("@target", target.Id),
                ("@channel", source.Channel == "web" ? "web" : target.Channel),
                ("@phone", target.Phone ?? source.Phone), ("@name", target.Name ?? source.Name),
                ("@email", target.Email ?? source.Email), ("@contact", target.ContactPhone ?? source.ContactPhone),
                ("@ip", Fresher(target.Ip, source.Ip)), ("@ua", Fresher(target.UserAgent, source.UserAgent)),
                ("@lang", Fresher(target.Language, source.Language)), ("@tz", Fresher(target.Timezone, source.Timezone)),
                ("@first", Math.Min(target.FirstSeen, source.FirstSeen)),
                ("@last", Math.Max(target.LastSeen, source.LastSeen)),
                ("@views", target.PageViews + source.PageViews));
        });
    }

    #endregion

    #region Conversations

    /// <summary>
    /// Field order follows ConversationColumns; rows lacking the columns added by later migrations
    /// would fail here.
    /// </summary>
    private static Conversation MapConversation(SqliteRow row) =>
        new(
            row.Int64("id"), row.Int64("visitor_id"), row.NullableInt64("agent_id"), row.String("channel"),
            row.String("status"), row.Bool("offline"),
            row.Int64("created_at"), row.Int64("updated_at"), row.NullableInt64("closed_at"),
            row.NullableString("closed_by"), row.Int64("last_read_agent"), row.Int64("last_read_visitor"),
            row.NullableInt64("archived_at"), row.NullableString("ip"), row.Int64("visitor_from"));

    /// <summary>
    /// Archived and closed conversations are returned like any other.
    /// </summary>
    public Conversation? GetConversation(long id) =>
        _db.QuerySingle($"SELECT {ConversationColumns} FROM conversations c WHERE c.id = @id", MapConversation, ("@id", id));

    /// <summary>At most one open conversation per visitor/channel: follow-ups go on the same thread rather than a
    /// new one.</summary>
    public Conversation? GetOpenConversation(long visitorId, string channel) =>
        _db.QuerySingle(
            """
            SELECT {0} FROM conversations c
            WHERE c.visitor_id = @visitor AND c.channel = @channel AND c.status <> 'closed'
            ORDER BY c.id DESC LIMIT 1
            """.Replace("{0}", ConversationColumns, StringComparison.Ordinal),
            MapConversation, ("@visitor", visitorId), ("@channel", channel));

    /// <summary>
    /// Inserts unconditionally; the one-open-thread rule lives in GetOpenConversation and its
    /// callers. Read markers and visitor_from start at 0, and archived_at starts NULL.
    /// </summary>
    public Conversation CreateConversation(long visitorId, string channel, string status, long? agentId, bool offline,
        string? ip = null)
    {
        var now = Clock.Now;
        var id = _db.Insert(
            """
            INSERT INTO conversations (visitor_id, agent_id, channel, status, offline, created_at, updated_at, ip)
            VALUES (@visitor, @agent, @channel, @status, @offline, @now, @now, @ip)
            """,
            ("@visitor", visitorId), ("@agent", agentId), ("@channel", channel), ("@status", status),
            ("@offline", offline), ("@now", now), ("@ip", ip));

        // Re-read so the defaults the table filled in come back to the caller.
        return GetConversation(id)!;
    }

    /// <summary>
    /// Also clears the closed and archive fields, so assigning a closed conversation reopens it
    /// with whatever status is passed.
    /// </summary>
    public void AssignConversation(long id, long? agentId, string status)
    {
        _db.Execute(
            """
            UPDATE conversations SET agent_id = @agent, status = @status, updated_at = @now,
                closed_at = NULL, closed_by = NULL, archived_at = NULL
            WHERE id = @id
            """,
            ("@id", id), ("@agent", agentId), ("@status", status), ("@now", Clock.Now));
    }

    /// <summary>
    /// archived_at is left as it was; closing and archiving are separate.
    /// </summary>
    public void CloseConversation(long id, string closedBy)
    {
        _db.Execute(
            "UPDATE conversations SET status = 'closed', closed_at = @now, closed_by = @by, updated_at = @now WHERE id = @id",
            ("@id", id), ("@now", Clock.Now), ("@by", closedBy));
    }

    /// <summary>
    /// Unarchiving writes NULL; updated_at is left alone, so the conversation keeps its place in
    /// the inbox order.
    /// </summary>
    public void SetArchived(long id, bool archived)
    {
        _db.Execute(
            "UPDATE conversations SET archived_at = @at WHERE id = @id",
            ("@id", id), ("@at", archived ? Clock.Now : null));
    }

    /// <summary>
    /// The foreign keys cascade to the conversation's messages and attachments and set
    /// activity.conversation_id to NULL; false means no such conversation.
    /// </summary>
    public bool DeleteConversation(long id) => _db.Execute("DELETE FROM conversations WHERE id = @id", ("@id", id)) > 0;

    /// <summary>
    /// Writes the given value as it is, without comparing it to the stored one.
    /// </summary>
    public void TouchConversation(long id, long timestamp) =>
        _db.Execute("UPDATE conversations SET updated_at = @ts WHERE id = @id", ("@id", id), ("@ts", timestamp));

    /// <summary>Read markers only ever move forward — two agents working the same conversation, or a late read ack,
    /// can't drag the line back over messages that were already seen.</summary>
    public bool SetReadByAgent(long id, long upTo) =>
        _db.Execute(
            "UPDATE conversations SET last_read_agent = @upTo WHERE id = @id AND last_read_agent < @upTo",
            ("@id", id), ("@upTo", upTo)) > 0;

    /// <summary>
    /// False when no conversation matched or the stored marker was already at or past upTo: stored
    /// 50, upTo 48 changes nothing.
    /// </summary>
    public bool SetReadByVisitor(long id, long upTo) =>
        _db.Execute(
            "UPDATE conversations SET last_read_visitor = @upTo WHERE id = @id AND last_read_visitor < @upTo",
            ("@id", id), ("@upTo", upTo)) > 0;

    /// <summary>Active conversations nobody has spoken on since <paramref name="before"/> — an agent who walked away
    /// without closing. Waiting ones aren't included: a visitor who is still waiting for someone shouldn't be shown
    /// a closed chat.</summary>
    public List<Conversation> IdleConversations(string channel, long before) =>
        _db.Query(
            "SELECT {0} FROM conversations c WHERE c.channel = @channel AND c.status = 'active' AND c.updated_at < @before"
                .Replace("{0}", ConversationColumns, StringComparison.Ordinal),
            MapConversation, ("@channel", channel), ("@before", before));

    /// <summary>
    /// Waiting and closed conversations don't count, only active ones assigned to this agent.
    /// </summary>
    public List<Conversation> OpenConversationsForAgent(long agentId) =>
        _db.Query(
            "SELECT {0} FROM conversations c WHERE c.agent_id = @agent AND c.status = 'active'"
                .Replace("{0}", ConversationColumns, StringComparison.Ordinal),
            MapConversation, ("@agent", agentId));

    #endregion

    #region Listings

    /// <summary>
    /// Reads the conversation fields with the same mapper as single lookups; the summary columns
    /// come after them.
    /// </summary>
    private static ConversationSummary MapSummary(SqliteRow row)
    {
        var conversation = MapConversation(row);
        var name = row.NullableString("v_name");
        var email = row.NullableString("v_email");
        var phone = row.NullableString("v_phone");

        // Empty strings are skipped just like null, so a visitor with name "" and no email or
        // phone shows as "Visitor 17" when their id is 17.
        var display = !string.IsNullOrEmpty(name) ? name
            : !string.IsNullOrEmpty(email) ? email
            : !string.IsNullOrEmpty(phone) ? phone
            : $"Visitor {conversation.VisitorId.ToString()}";

        return new ConversationSummary(
            conversation, display, email, phone, row.NullableString("agent_name"),
            row.NullableString("last_body"), row.NullableString("last_sender"), row.NullableInt64("last_at"),
            row.Int64("unread"), row.Int64("message_count"));
    }

    /// <summary>
    /// Null when the id matches no conversation, or its visitor row is missing, since the visitor
    /// join is an inner one.
    /// </summary>
    public ConversationSummary? GetConversationSummary(long id) =>
        _db.QuerySingle(SummarySelect + " WHERE c.id = @id", MapSummary, ("@id", id));

    /// <summary>Filtered, searched inbox. Keyset pagination on (updated_at, id) so new messages don't shift pages under
    /// the agent's finger, and a search also matches message bodies — someone remembers what was said, not the name.</summary>
    public List<ConversationSummary> ListConversations(string filter, long agentId, string? search,
        long? beforeUpdated, long? beforeId, int limit)
    {
        // The archived filter shows only archived conversations; every other filter starts by
        // hiding them.
        var where = filter == "archived" ? " WHERE c.archived_at IS NOT NULL" : " WHERE c.archived_at IS NULL";
        // The limit is always bound; the other parameters are added only by the branches that use
        // them.
        var args = new List<(string, object?)> { ("@limit", limit) };

        // An unknown filter value adds nothing, leaving every unarchived conversation.
        switch (filter)
        {
            case "open":
                where += " AND c.status <> 'closed'";
                break;
            case "active":
                where += " AND c.status = 'active'";
                break;
            case "waiting":
                where += " AND c.status = 'waiting'";
                break;
            // The only branch that uses agentId, so @me is bound here and nowhere else.
            case "mine":
                where += " AND c.status = 'active' AND c.agent_id = @me";
                args.Add(("@me", agentId));
                break;
            case "sms":
                where += " AND c.channel = 'sms'";
                break;
            case "web":
                where += " AND c.channel = 'web'";
                break;
            case "closed":
                where += " AND c.status = 'closed'";
                break;
            case "offline":
                where += " AND c.offline = 1";
                break;
        }

        // A whitespace-only search is ignored; otherwise the trimmed text is escaped and may match
        // the visitor's fields or any message body.
        if (!string.IsNullOrWhiteSpace(search))
        {
            where += @" AND (v.name LIKE @q ESCAPE '\' OR v.email LIKE @q ESCAPE '\' OR v.phone LIKE @q ESCAPE '\'
                OR v.contact_phone LIKE @q ESCAPE '\'
                OR EXISTS (SELECT 1 FROM messages s WHERE s.conversation_id = c.id AND s.body LIKE @q ESCAPE '\'))";
            args.Add(("@q", $"%{EscapeLike(search.Trim())}%"));
        }

        // Both halves of the cursor are needed. After a page ending at updated_at 1000 and id 42,
        // the next page holds rows older than 1000, or at 1000 with an id under 42. The sort uses
        // the same pair, so ties are neither repeated nor skipped.
        if (beforeUpdated is not null && beforeId is not null)
        {
            where += " AND (c.updated_at < @bts OR (c.updated_at = @bts AND c.id < @bid))";
            args.Add(("@bts", beforeUpdated));
            args.Add(("@bid", beforeId));
        }

        // The sort must stay in step with the cursor condition above, or pages would overlap.
        return _db.Query(
            SummarySelect + where + " ORDER BY c.updated_at DESC, c.id DESC LIMIT @limit",
            MapSummary, args.ToArray());
    }

    /// <summary>
    /// Newest first by id, archived conversations included.
    /// </summary>
    public List<ConversationSummary> ListVisitorConversations(long visitorId, int limit)
    {
        return _db.Query(
            SummarySelect + " WHERE c.visitor_id = @visitor ORDER BY c.id DESC LIMIT @limit",
            MapSummary, ("@visitor", visitorId), ("@limit", limit));
    }

    /// <summary>How many open conversations have visitor messages no agent has read.</summary>
    public long CountUnreadOpen()
    {
        // Counts conversations, not messages, and archived ones that aren't closed are included.
        return _db.ScalarInt64(
            """
            SELECT COUNT(*) AS value FROM conversations c
            WHERE c.status <> 'closed'
              AND EXISTS (SELECT 1 FROM messages u WHERE u.conversation_id = c.id
                  AND u.sender_type = 'visitor' AND u.id > c.last_read_agent)
            """);
    }

    #endregion

    #region Messages

    /// <summary>
    /// Field order follows MessageColumns.
    /// </summary>
    private static Message MapMessage(SqliteRow row) =>
        new(
            row.Int64("id"), row.Int64("conversation_id"), row.String("sender_type"), row.NullableInt64("sender_id"),
            row.NullableString("sender_name"), row.String("kind"), row.String("body"), row.NullableString("url"),
            row.NullableString("link_mode"), row.NullableInt64("canned_id"), row.NullableInt64("attachment_id"),
            row.NullableString("external_id"), row.NullableString("delivery"), row.NullableString("client_id"),
            row.NullableString("event"), row.Int64("timestamp"));

    /// <summary>
    /// The CHECKs accept only the known sender types and kinds, and the unique partial index
    /// rejects a second message with the same non-null external id.
    /// </summary>
    public Message InsertMessage(long conversationId, string senderType, long? senderId, string? senderName,
        string kind, string body, string? url = null, string? linkMode = null, long? cannedId = null,
        long? attachmentId = null, string? externalId = null, string? delivery = null, string? clientId = null,
        string? evt = null)
    {
        // One timestamp serves both the message and the conversation's updated_at, so the two
        // always agree.
        var now = Clock.Now;
        var id = _db.Insert(
            """
            INSERT INTO messages (conversation_id, sender_type, sender_id, sender_name, kind, body, url, link_mode, canned_id,
                                  attachment_id, external_id, delivery, client_id, event, timestamp)
            VALUES (@conversation, @senderType, @senderId, @senderName, @kind, @body, @url, @linkMode, @canned,
                    @attachment, @external, @delivery, @client, @event, @now)
            """,
            ("@conversation", conversationId), ("@senderType", senderType), ("@senderId", senderId), ("@senderName", senderName),
            ("@kind", kind), ("@body", body), ("@url", url), ("@linkMode", linkMode), ("@canned", cannedId),
            ("@attachment", attachmentId), ("@external", externalId), ("@delivery", delivery), ("@client", clientId),
            ("@event", evt), ("@now", now));

        // Moves the conversation to the top of the inbox ordering; this runs as its own statement
        // after the insert.
        TouchConversation(conversationId, now);
        // Re-read so the caller gets the row as stored.
        return GetMessage(id)!;
    }

    /// <summary>
    /// Null when no message has this id.
    /// </summary>
    public Message? GetMessage(long id) => _db.QuerySingle($"SELECT {MessageColumns} FROM messages WHERE id = @id", MapMessage, ("@id", id));

    /// <summary>The idempotency lookup: a retried send with the same client id must find the message it already
    /// created rather than creating a second one.</summary>
    public Message? GetMessageByClientId(long conversationId, string clientId) =>
        _db.QuerySingle(
            $"SELECT {MessageColumns} FROM messages WHERE conversation_id = @conversation AND client_id = @client ORDER BY id DESC LIMIT 1",
            MapMessage, ("@conversation", conversationId), ("@client", clientId));

    /// <summary>
    /// The unique partial index on external_id means at most one message can match.
    /// </summary>
    public Message? GetMessageByExternalId(string externalId) =>
        _db.QuerySingle($"SELECT {MessageColumns} FROM messages WHERE external_id = @external", MapMessage, ("@external", externalId));

    /// <summary>Messages are delivered with <c>afterId</c> so the visitor's widget can resume from where it left off after a reconnect.</summary>
    public List<Message> ListMessages(long conversationId, long? beforeId, int limit, long afterId = 0)
    {
        // Both bounds apply at once, and DESC with LIMIT takes the newest rows inside them. With
        // ids 1 to 10, beforeId 9 and limit 3 it reads 8, 7 and 6. The default afterId of 0
        // excludes nothing, since auto-assigned rowids start at 1.
        var messages = _db.Query(
            $"""
            SELECT {MessageColumns} FROM messages
            WHERE conversation_id = @conversation AND (@before IS NULL OR id < @before) AND id > @after
            ORDER BY id DESC LIMIT @limit
            """,
            MapMessage, ("@conversation", conversationId), ("@before", beforeId), ("@limit", limit), ("@after", afterId));

        // Flips the page to oldest first, so the example above is returned as 6, 7, 8.
        messages.Reverse();
        return messages;
    }

    /// <summary>
    /// The highest message id in the conversation, the same scale the read markers use.
    /// </summary>
    public long LastMessageId(long conversationId) =>
        _db.ScalarInt64("SELECT MAX(id) AS value FROM messages WHERE conversation_id = @conversation", ("@conversation", conversationId));

    /// <summary>
    /// The delivery state is always overwritten, null included, while a null external id keeps the
    /// one already stored.
    /// </summary>
    public void SetDelivery(long messageId, string? delivery, string? externalId)
    {
        _db.Execute(
            "UPDATE messages SET delivery = @delivery, external_id = COALESCE(@external, external_id) WHERE id = @id",
            ("@id", messageId), ("@delivery", delivery), ("@external", externalId));
    }

    #endregion

    #region Attachments

    /// <summary>
    /// The size is taken from the array length, and conversationId may be null because the column
    /// allows it. Only the new id is returned.
    /// </summary>
    public long InsertAttachment(long? conversationId, string name, string contentType, byte[] data)
    {
        return _db.Insert(
            """
            INSERT INTO attachments (conversation_id, name, content_type, size, data, created_at)
            VALUES (@conversation, @name, @type, @size, @data, @now)
            """,
            ("@conversation", conversationId), ("@name", name), ("@type", contentType), ("@size", data.Length),
            ("@data", data), ("@now", Clock.Now));
    }

    /// <summary>
    /// Metadata and bytes come from one row; a null blob is handed back as an empty array.
    /// </summary>
    public (Attachment Meta, byte[] Data)? GetAttachment(long id)
    {
        // Selects the data blob alongside the metadata in the same row.
        var rows = _db.Query(
            "SELECT id, conversation_id, name, content_type, size, data, created_at FROM attachments WHERE id = @id",
            row => (new Attachment(row.Int64("id"), row.NullableInt64("conversation_id"), row.String("name"),
                row.String("content_type"), row.Int64("size"), row.Int64("created_at")), row.Blob("data") ?? []),
            ("@id", id));

        return rows.Count > 0 ? rows[0] : null;
    }

    #endregion

    #region Activity

    /// <summary>
    /// The visit is found inside the insert: the highest-numbered open visit of the visitor, or
    /// NULL when none is open.
    /// </summary>
    public void InsertActivity(long visitorId, long? conversationId, string eventType, string? pageUrl,
        string? pageTitle, string? referrer = null)
    {
        _db.Execute(
            """
            INSERT INTO activity (visitor_id, conversation_id, event_type, page_url, page_title, referrer, timestamp, visit_id)
            VALUES (@visitor, @conversation, @type, @url, @title, @referrer, @now,
                    (SELECT MAX(id) FROM visits WHERE visitor_id = @visitor AND ended_at IS NULL))
            """,
            ("@visitor", visitorId), ("@conversation", conversationId), ("@type", eventType), ("@url", pageUrl),
            ("@title", pageTitle), ("@referrer", referrer), ("@now", Clock.Now));
    }

    /// <summary>
    /// Field order follows ActivityColumns.
    /// </summary>
    private static ActivityEvent MapActivity(SqliteRow row) =>
        new(row.Int64("id"), row.Int64("visitor_id"), row.NullableInt64("conversation_id"), row.String("event_type"),
            row.NullableString("page_url"), row.NullableString("page_title"), row.NullableString("referrer"),
            row.Int64("timestamp"), row.NullableInt64("visit_id"));

    /// <summary>
    /// Newest first, paged backwards by passing the lowest id already shown as beforeId.
    /// </summary>
    public List<ActivityEvent> ListActivity(long visitorId, long? beforeId, int limit) =>
        _db.Query(
            $"""
            SELECT {ActivityColumns} FROM activity
            WHERE visitor_id = @visitor AND (@before IS NULL OR id < @before)
            ORDER BY id DESC LIMIT @limit
            """,
            MapActivity, ("@visitor", visitorId), ("@before", beforeId), ("@limit", limit));

    /// <summary>
    /// Oldest first, so it reads in browsing order, and capped at limit with no paging.
    /// </summary>
    public List<ActivityEvent> ListVisitActivity(long visitId, int limit) =>
        _db.Query(
            $"SELECT {ActivityColumns} FROM activity WHERE visit_id = @visit ORDER BY id LIMIT @limit",
            MapActivity, ("@visit", visitId), ("@limit", limit));

    #endregion

    #region Visits

    /// <summary>
    /// Field order follows VisitColumns.
    /// </summary>
    private static Visit MapVisit(SqliteRow row) =>
        new(row.Int64("id"), row.Int64("visitor_id"), row.NullableString("ip"), row.NullableString("user_agent"),
            row.Int64("started_at"), row.NullableInt64("ended_at"), row.NullableString("landing_url"),
            row.NullableString("landing_title"), row.NullableString("referrer"), row.Int64("pages"));

    /// <summary>Opens a visit unless one is already open for this browser — the widget announces itself on every
    /// navigation, and the ones that aren't the first must not spawn a second visit.</summary>
    public void BeginVisit(long visitorId, string? ip, string? userAgent, string? url, string? title, string? referrer)
    {
        // The open-visit check and the insert below are two separate statements.
        var open = _db.ScalarInt64(
            "SELECT COUNT(*) AS value FROM visits WHERE visitor_id = @visitor AND ended_at IS NULL",
            ("@visitor", visitorId));

        // An open visit already exists, so this navigation belongs to it and nothing is written.
        if (open > 0)
        {
            return;
        }

        // pages starts at 0 from its column default; CountPageView raises it.
        _db.Execute(
            """
            INSERT INTO visits (visitor_id, ip, user_agent, started_at, landing_url, landing_title, referrer)
            VALUES (@visitor, @ip, @ua, @now, @url, @title, @referrer)
            """,
            ("@visitor", visitorId), ("@ip", ip), ("@ua", userAgent), ("@now", Clock.Now),
            ("@url", url), ("@title", title), ("@referrer", referrer));
    }

    /// <summary>
    /// Every open visit of the visitor ends at the current time.
    /// </summary>
    public void EndVisits(long visitorId)
    {
        _db.Execute(
            "UPDATE visits SET ended_at = @now WHERE visitor_id = @visitor AND ended_at IS NULL",
            ("@visitor", visitorId), ("@now", Clock.Now));
    }

    /// <summary>Closes whatever visits are still open, so none keeps claiming to be going on right now.
    ///
    /// Ends each at its last recorded action, or at its start when it has none.</summary>
    public int EndOpenVisits()
    {
        // A visit started at 100 with actions at 130 and 170 ends at 170, and one with no actions
        // ends at 100. Returns how many visits were ended.
        return _db.Execute(
            """
            UPDATE visits SET ended_at = COALESCE((SELECT MAX(a.timestamp) FROM activity a WHERE a.visit_id = visits.id),
                                                  started_at)
            WHERE ended_at IS NULL
            """);
    }

    /// <summary>
    /// Newest first by id, open visits included.
    /// </summary>
    public List<Visit> ListVisits(long visitorId, int limit) =>
        _db.Query(
            $"SELECT {VisitColumns} FROM visits WHERE visitor_id = @visitor ORDER BY id DESC LIMIT @limit",
            MapVisit, ("@visitor", visitorId), ("@limit", limit));

    /// <summary>
    /// Null when no visit has this id.
    /// </summary>
    public Visit? GetVisit(long id) => _db.QuerySingle($"SELECT {VisitColumns} FROM visits WHERE id = @id", MapVisit, ("@id", id));

    #endregion

    #region Visitor contacts

    /// <summary>
    /// Emails are trimmed and lowercased, phones only trimmed. A null ip becomes "" because the ip
    /// column is NOT NULL and part of the unique key. Using the same value from the same address
    /// again only moves last_used, so first_used keeps the first time.
    /// </summary>
    public void RecordContact(long visitorId, string kind, string value, string? ip)
    {
        var now = Clock.Now;
        _db.Execute(
            """
            INSERT INTO visitor_contacts (visitor_id, kind, value, ip, first_used, last_used) VALUES (@visitor, @kind, @value, @ip, @now, @now)
            ON CONFLICT (visitor_id, kind, value, ip) DO UPDATE SET last_used = excluded.last_used
            """,
            ("@visitor", visitorId), ("@kind", kind), ("@value", kind == "email" ? value.Trim().ToLowerInvariant() : value.Trim()),
            ("@ip", ip ?? ""), ("@now", now));
    }

    /// <summary>
    /// Most recently used first; ip is "" for contacts recorded without an address.
    /// </summary>
    public List<VisitorContact> ListContacts(long visitorId) =>
        _db.Query(
            "SELECT kind, value, ip, first_used, last_used FROM visitor_contacts WHERE visitor_id = @visitor ORDER BY last_used DESC",
            row => new VisitorContact(row.String("kind"), row.String("value"), row.String("ip"), row.Int64("first_used"), row.Int64("last_used")),
            ("@visitor", visitorId));

    /// <summary>
    /// Emails on visitor rows are lowercased to meet the lowercased contact rows. Conversation
    /// addresses take part under the kind 'address', so two visitors who chatted from the same ip
    /// match. The visitor's own rows and tombstones are left out, and at most 60 come back, highest
    /// visitor id first.
    /// </summary>
    public List<VisitorMatch> FindMatches(long visitorId)
    {
        // Everything that identifies this visitor, as a union of the channel/contact/address tables.
        const string Identities =
            """
            WITH mine(kind, value) AS (
                SELECT kind, value FROM visitor_contacts WHERE visitor_id = @visitor
                UNION SELECT 'email', lower(email) FROM visitors WHERE id = @visitor AND email IS NOT NULL
                UNION SELECT 'phone', phone FROM visitors WHERE id = @visitor AND phone IS NOT NULL
                UNION SELECT 'phone', contact_phone FROM visitors WHERE id = @visitor AND contact_phone IS NOT NULL
                UNION SELECT 'address', ip FROM conversations WHERE visitor_id = @visitor AND ip IS NOT NULL
            ),
            theirs(visitor_id, kind, value) AS (
                SELECT visitor_id, kind, value FROM visitor_contacts
                UNION SELECT id, 'email', lower(email) FROM visitors WHERE email IS NOT NULL
                UNION SELECT id, 'phone', phone FROM visitors WHERE phone IS NOT NULL
                UNION SELECT id, 'phone', contact_phone FROM visitors WHERE contact_phone IS NOT NULL
                UNION SELECT visitor_id, 'address', ip FROM conversations WHERE ip IS NOT NULL
            )
            """;

        return _db.Query(
            Identities +
            """
            SELECT DISTINCT t.visitor_id, t.kind, t.value FROM theirs t
            JOIN mine m ON m.kind = t.kind AND m.value = t.value
            JOIN visitors v ON v.id = t.visitor_id AND v.merged_into IS NULL
            WHERE t.visitor_id <> @visitor
            ORDER BY t.visitor_id DESC LIMIT 60
            """,
            row => new VisitorMatch(row.Int64("visitor_id"), row.String("kind"), row.String("value")),
            ("@visitor", visitorId));
    }

    /// <summary>The most recent web conversation since <paramref name="since"/> that came from the same address or
    /// belongs to the same visitor.</summary>
    public Conversation? LastConversationFrom(string? ip, long visitorId, long since) =>
        _db.QuerySingle(
            $"""
            SELECT {ConversationColumns} FROM conversations c
            WHERE c.channel = 'web' AND c.updated_at >= @since AND ((@ip IS NOT NULL AND c.ip = @ip) OR c.visitor_id = @visitor)
            ORDER BY c.updated_at DESC, c.id DESC LIMIT 1
            """,
            MapConversation, ("@ip", ip), ("@visitor", visitorId), ("@since", since));

    /// <summary>
    /// Sets visitor_from to the given value; a null ip keeps the address already stored.
    /// </summary>
    public void SetContinued(long id, long visitorFrom, string? ip)
    {
        _db.Execute(
            "UPDATE conversations SET visitor_from = @from, ip = COALESCE(@ip, ip) WHERE id = @id",
            ("@id", id), ("@from", visitorFrom), ("@ip", ip));
    }

    #endregion

    #region Canned responses

    /// <summary>
    /// Field order follows the column list used by ListCanned and GetCanned.
    /// </summary>
    private static CannedResponse MapCanned(SqliteRow row) =>
        new(row.Int64("id"), row.String("category"), row.NullableString("shortcut"), row.String("title"),
            row.String("body"), row.NullableInt64("created_by"), row.Int64("updated_at"));

    /// <summary>
    /// Sorted by category, then title, both ignoring ASCII case.
    /// </summary>
    public List<CannedResponse> ListCanned() =>
        _db.Query("SELECT id, category, shortcut, title, body, created_by, updated_at FROM canned_responses ORDER BY category COLLATE NOCASE, title COLLATE NOCASE", MapCanned);

    /// <summary>
    /// Null when no canned response has this id.
    /// </summary>
    public CannedResponse? GetCanned(long id) =>
        _db.QuerySingle("SELECT id, category, shortcut, title, body, created_by, updated_at FROM canned_responses WHERE id = @id", MapCanned, ("@id", id));

    /// <summary>
    /// The shortcut is UNIQUE COLLATE NOCASE, so "/Hi" collides with "/hi", while any number of
    /// responses may have no shortcut.
    /// </summary>
    public CannedResponse InsertCanned(string category, string? shortcut, string title, string body, long createdBy)
    {
        var id = _db.Insert(
            """
            INSERT INTO canned_responses (category, shortcut, title, body, created_by, updated_at)
            VALUES (@category, @shortcut, @title, @body, @by, @now)
            """,
            ("@category", category), ("@shortcut", shortcut), ("@title", title), ("@body", body), ("@by", createdBy), ("@now", Clock.Now));

        // Re-read so the caller gets the row as stored.
        return GetCanned(id)!;
    }

    /// <summary>
    /// created_by is never changed; false when no row has this id.
    /// </summary>
    public bool UpdateCanned(long id, string category, string? shortcut, string title, string body) =>
        _db.Execute(
            """
            UPDATE canned_responses SET category = @category, shortcut = @shortcut, title = @title, body = @body, updated_at = @now
            WHERE id = @id
            """,
            ("@id", id), ("@category", category), ("@shortcut", shortcut), ("@title", title), ("@body", body), ("@now", Clock.Now)) > 0;

    /// <summary>
    /// Messages keep their canned_id after a delete, since that column has no foreign key.
    /// </summary>
    public bool DeleteCanned(long id) => _db.Execute("DELETE FROM canned_responses WHERE id = @id", ("@id", id)) > 0;

    #endregion

    #region Design

    /// <summary>
    /// created_by_name comes from the agent join in DesignSelect and is null once that agent is
    /// deleted.
    /// </summary>
    private static DesignVersion MapDesign(SqliteRow row) =>
        new(
            row.Int64("id"), row.Int64("version"), row.String("config"), row.String("css"), row.NullableString("note"),
            row.String("status"), row.NullableInt64("created_by"), row.NullableString("created_by_name"),
            row.Int64("created_at"), row.NullableInt64("published_at"));

    /// <summary>
    /// Highest version first, drafts and archived versions included.
    /// </summary>
    public List<DesignVersion> ListDesigns(int limit) =>
        _db.Query($"{DesignSelect} ORDER BY d.version DESC LIMIT @limit", MapDesign, ("@limit", limit));

    /// <summary>
    /// Null when no design has this id.
    /// </summary>
    public DesignVersion? GetDesign(long id) =>
        _db.QuerySingle($"{DesignSelect} WHERE d.id = @id", MapDesign, ("@id", id));

    /// <summary>
    /// The partial unique index on published status makes sure at most one row can match.
    /// </summary>
    public DesignVersion? GetPublishedDesign() =>
        _db.QuerySingle($"{DesignSelect} WHERE d.status = 'published'", MapDesign);

    /// <summary>
    /// Publishing by default archives the current design; with publish false the new row is a draft
    /// with no published_at.
    /// </summary>
    public DesignVersion InsertDesign(string config, string css, string? note, long? createdBy = null, bool publish = true)
    {
        return _db.Transaction(() =>
        {
            var now = Clock.Now;
            // Computed inside the transaction as one more than the highest version left; an empty
            // table gives 1.
            var version = _db.ScalarInt64("SELECT COALESCE(MAX(version), 0) + 1 AS value FROM design_configs");

            if (publish)
            {
                // Has to run before the insert, since the partial unique index would reject a
                // second published row.
                _db.Execute("UPDATE design_configs SET status = 'archived' WHERE status = 'published'");
            }

            var id = _db.Insert(
                """
                INSERT INTO design_configs (version, config, css, note, status, created_by, created_at, published_at)
                VALUES (@version, @config, @css, @note, @status, @by, @now, @published)
                """,
                ("@version", version), ("@config", config), ("@css", css), ("@note", note),
                ("@status", publish ? "published" : "draft"), ("@by", createdBy), ("@now", now),
                ("@published", publish ? now : null));

            // Re-read through DesignSelect so the creator's name is filled in.
            return GetDesign(id)!;
        });
    }

    public DesignVersion? PublishDesign(long id)
    {
        return _db.Transaction(() =>
        {
            // An unknown id returns null with nothing changed, leaving the current design
            // published.
            if (GetDesign(id) is null)
            {
                return null;
            }

            // Archiving first keeps the unique index on published status satisfied; republishing
            // the current design archives it and then publishes it again with a new published_at.
            _db.Execute("UPDATE design_configs SET status = 'archived' WHERE status = 'published'");
            _db.Execute("UPDATE design_configs SET status = 'published', published_at = @now WHERE id = @id",
                ("@id", id), ("@now", Clock.Now));

            return GetDesign(id);
        });
    }

    /// <summary>
    /// The published design can't be deleted; that case and an unknown id both return false.
    /// </summary>
    public bool DeleteDesign(long id) =>
        _db.Execute("DELETE FROM design_configs WHERE id = @id AND status <> 'published'", ("@id", id)) > 0;

    #endregion

    #region Assets

    /// <summary>
    /// Field order follows the column lists of ListAssets and GetAsset, which leave out the data
    /// blob.
    /// </summary>
    private static Asset MapAsset(SqliteRow row) =>
        new(row.Int64("id"), row.String("name"), row.String("content_type"), row.Int64("size"), row.String("sha256"),
            row.NullableInt64("created_by"), row.Int64("created_at"));

    /// <summary>
    /// Metadata only, newest first; the bytes come from GetAssetData.
    /// </summary>
    public List<Asset> ListAssets() =>
        _db.Query("SELECT id, name, content_type, size, sha256, created_by, created_at FROM assets ORDER BY id DESC", MapAsset);

    /// <summary>
    /// Null when no asset has this id.
    /// </summary>
    public Asset? GetAsset(long id) =>
        _db.QuerySingle("SELECT id, name, content_type, size, sha256, created_by, created_at FROM assets WHERE id = @id", MapAsset, ("@id", id));

    /// <summary>
    /// Null when no asset has this id.
    /// </summary>
    public byte[]? GetAssetData(long id) =>
        _db.Query("SELECT data FROM assets WHERE id = @id", row => row.Blob("data"), ("@id", id)).FirstOrDefault();

    /// <summary>
    /// The hash is stored as the caller computed it, and the size comes from the array length.
    /// </summary>
    public Asset InsertAsset(string name, string contentType, byte[] data, string sha256, long createdBy)
    {
        var id = _db.Insert(
            "INSERT INTO assets (name, content_type, size, sha256, data, created_by, created_at) VALUES (@name, @type, @size, @sha, @data, @by, @now)",
            ("@name", name), ("@type", contentType), ("@size", data.Length), ("@sha", sha256), ("@data", data), ("@by", createdBy), ("@now", Clock.Now));

        // Re-read so the caller gets the stored metadata without the bytes.
        return GetAsset(id)!;
    }

    /// <summary>
    /// False when no asset had this id.
    /// </summary>
    public bool DeleteAsset(long id) => _db.Execute("DELETE FROM assets WHERE id = @id", ("@id", id)) > 0;

    #endregion

    #region Settings and audit

    /// <summary>
    /// Keys compare case-sensitively here, matching the primary key's binary collation, so "Theme"
    /// and "theme" stay two entries.
    /// </summary>
    public Dictionary<string, string> GetSettings() =>
        _db.Query("SELECT key, value FROM settings", row => (row.String("key"), row.String("value")))
            .ToDictionary(pair => pair.Item1, pair => pair.Item2, StringComparer.Ordinal);

    /// <summary>
    /// Inserts a new key or replaces the value of an existing one.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        _db.Execute(
            "INSERT INTO settings (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@key", key), ("@value", value));
    }

    /// <summary>Every editable server setting that has been changed within the product, with when it changed.</summary>
    public Dictionary<string, (string Value, long UpdatedAt)> GetServerSettings() =>
        _db.Query(
                "SELECT key, value, updated_at FROM server_settings",
                row => (Key: row.String("key"), Value: row.String("value"), UpdatedAt: row.Int64("updated_at")))
            .ToDictionary(entry => entry.Key, entry => (entry.Value, entry.UpdatedAt), StringComparer.OrdinalIgnoreCase);

    /// <summary>Records changes made within the product, each stamped with the moment it was made.</summary>
    public void SetServerSettings(IReadOnlyDictionary<string, string> changes, long at)
    {
        // All changes are written in one transaction with the same timestamp.
        _db.Transaction(() =>
        {
            // Keys differing only in case land on the same lowercased row, and the later one
            // enumerated wins.
            foreach (var (key, value) in changes)
            {
                // Lowercasing keeps the stored keys in step with the case-insensitive dictionary
                // GetServerSettings builds; a null value is stored as "".
                _db.Execute(
                    """
                    INSERT INTO server_settings (key, value, updated_at) VALUES (@key, @value, @at)
                    ON CONFLICT (key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at
                    """,
                    ("@key", key.ToLowerInvariant()), ("@value", value ?? ""), ("@at", at));
            }
        });
    }

    /// <summary>Forgets changes made within the product for the given keys.</summary>
    public void ForgetServerSettings(IEnumerable<string> keys)
    {
        // Each key's removal runs in one transaction.
        _db.Transaction(() =>
        {
            foreach (var key in keys)
            {
                // Lowercased to match how SetServerSettings stored the key; unknown keys are
                // skipped silently.
                _db.Execute("DELETE FROM server_settings WHERE key = @key", ("@key", key.ToLowerInvariant()));
            }
        });
    }

    /// <summary>
    /// A null agentId is allowed, since the column is nullable.
    /// </summary>
    public void Audit(long? agentId, string action, string? detail, string? ip = null)
    {
        // Timestamps come from Clock.Now, not from the caller.
        _db.Execute(
            "INSERT INTO audit_log (agent_id, action, detail, ip, timestamp) VALUES (@agent, @action, @detail, @ip, @ts)",
            ("@agent", agentId), ("@action", action), ("@detail", detail), ("@ip", ip), ("@ts", Clock.Now));
    }

    /// <summary>
    /// Newest first, paged backwards with beforeId; entries whose agent was deleted come back with
    /// null agent id and name.
    /// </summary>
    public List<AuditEntry> ListAudit(long? beforeId, int limit)
    {
        return _db.Query(
            """
            SELECT l.id, l.agent_id, a.display_name AS agent_name, l.action, l.detail, l.ip, l.timestamp
            FROM audit_log l LEFT JOIN agents a ON a.id = l.agent_id
            WHERE @before IS NULL OR l.id < @before
            ORDER BY l.id DESC LIMIT @limit
            """,
            row => new AuditEntry(row.Int64("id"), row.NullableInt64("agent_id"), row.NullableString("agent_name"),
                row.String("action"), row.NullableString("detail"), row.NullableString("ip"), row.Int64("timestamp")),
            ("@before", beforeId), ("@limit", limit));
    }

    #endregion

    #region Retention

    /// <summary>
    /// Open visits are never pruned, since a NULL ended_at never compares below the cutoff.
    /// Activity still pointing at a pruned visit gets a NULL visit_id through the foreign key.
    /// </summary>
    public int PruneActivity(long before)
    {
        // Only this count is returned; visits removed below are not included in it.
        var removed = _db.Execute("DELETE FROM activity WHERE timestamp < @before", ("@before", before));
        // Drops visits that ended before the cutoff.
        _db.Execute("DELETE FROM visits WHERE ended_at < @before", ("@before", before));
        return removed;
    }

    /// <summary>Anonymous visitors who went away a long time ago with no conversation at all attached — nothing of
    /// value is lost, and the visitors table no longer grows without bound.</summary>
    public int PruneVisitors(long before)
    {
        // SMS visitors and tombstones are kept; deleting a visitor cascades to its visits,
        // activity, contacts and any tombstones merged into it.
        return _db.Execute(
            """
            DELETE FROM visitors
            WHERE channel = 'web' AND last_seen < @before AND merged_into IS NULL
              AND NOT EXISTS (SELECT 1 FROM conversations c WHERE c.visitor_id = visitors.id)
            """,
            ("@before", before));
    }

    /// <summary>
    /// Returns how many audit entries were deleted.
    /// </summary>
    public int PruneAudit(long before) => _db.Execute("DELETE FROM audit_log WHERE timestamp < @before", ("@before", before));

    public void Optimize() => _db.ExecuteScript("PRAGMA optimize; PRAGMA wal_checkpoint(TRUNCATE);");

    #endregion

    /// <summary>SQLite's <c>LIKE</c> treats <c>%</c> and <c>_</c> as wildcards, so a visitor searching for
    /// <c>50%_off</c> would otherwise match far more than they asked for.</summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>Applied in order; a script's position counting from one is the version the database is at afterwards,
    /// so never insert into the middle of this list or edit an entry that has shipped — add to the end.</summary>
    private static readonly string[] Migrations =
    [
        """
        CREATE TABLE agents (
            id            INTEGER PRIMARY KEY,
            username      TEXT    NOT NULL UNIQUE COLLATE NOCASE,
            display_name  TEXT    NOT NULL,
            password_hash TEXT    NOT NULL,
            role          TEXT    NOT NULL CHECK (role IN ('agent', 'admin')),
            receives_new  INTEGER NOT NULL DEFAULT 1,
            disabled      INTEGER NOT NULL DEFAULT 0,
            created_at    INTEGER NOT NULL,
            last_login_at INTEGER
        );

        CREATE TABLE agent_sessions (
            id           INTEGER PRIMARY KEY,
            agent_id     INTEGER NOT NULL REFERENCES agents(id) ON DELETE CASCADE,
            token_hash   BLOB    NOT NULL UNIQUE,
            client       TEXT,
            ip           TEXT,
            created_at   INTEGER NOT NULL,
            last_seen_at INTEGER NOT NULL,
            expires_at   INTEGER NOT NULL
        );
        CREATE INDEX agent_sessions_agent ON agent_sessions(agent_id);

        CREATE TABLE visitors (
            id         INTEGER PRIMARY KEY,
            channel    TEXT    NOT NULL CHECK (channel IN ('web', 'sms')),
            token_hash BLOB    UNIQUE,
            phone      TEXT    UNIQUE,
            name       TEXT,
            email      TEXT,
            ip         TEXT,
            user_agent TEXT,
            language   TEXT,
            timezone   TEXT,
            first_seen INTEGER NOT NULL,
            last_seen  INTEGER NOT NULL,
            page_views INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX visitors_last_seen ON visitors(last_seen);

        CREATE TABLE conversations (
            id                INTEGER PRIMARY KEY,
            visitor_id        INTEGER NOT NULL REFERENCES visitors(id) ON DELETE CASCADE,
            agent_id          INTEGER REFERENCES agents(id) ON DELETE SET NULL,
            channel           TEXT    NOT NULL CHECK (channel IN ('web', 'sms')),
            status            TEXT    NOT NULL CHECK (status IN ('waiting', 'active', 'closed')),
            offline           INTEGER NOT NULL DEFAULT 0,
            created_at        INTEGER NOT NULL,
            updated_at        INTEGER NOT NULL,
            closed_at         INTEGER,
            closed_by         TEXT,
            last_read_agent   INTEGER NOT NULL DEFAULT 0,
            last_read_visitor INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX conversations_status ON conversations(status, updated_at);
        CREATE INDEX conversations_visitor ON conversations(visitor_id, created_at);
        CREATE INDEX conversations_updated ON conversations(updated_at);

        CREATE TABLE messages (
            id              INTEGER PRIMARY KEY,
            conversation_id INTEGER NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
            sender_type     TEXT    NOT NULL CHECK (sender_type IN ('visitor', 'agent', 'system')),
            sender_id       INTEGER,
            sender_name     TEXT,
            kind            TEXT    NOT NULL CHECK (kind IN ('text', 'link', 'system', 'canned', 'attachment')),
            body            TEXT    NOT NULL,
            url             TEXT,
            link_mode       TEXT,
            canned_id       INTEGER,
            attachment_id   INTEGER,
            external_id     TEXT,
            delivery        TEXT,
            client_id       TEXT,
            event           TEXT,
            timestamp       INTEGER NOT NULL
        );
        CREATE INDEX messages_conversation ON messages(conversation_id, id);
        CREATE UNIQUE INDEX messages_external ON messages(external_id) WHERE external_id IS NOT NULL;

        CREATE TABLE attachments (
            id              INTEGER PRIMARY KEY,
            conversation_id INTEGER REFERENCES conversations(id) ON DELETE CASCADE,
            name            TEXT    NOT NULL,
            content_type    TEXT    NOT NULL,
            size            INTEGER NOT NULL,
            data            BLOB    NOT NULL,
            created_at      INTEGER NOT NULL
        );

        CREATE TABLE activity (
            id              INTEGER PRIMARY KEY,
            visitor_id      INTEGER NOT NULL REFERENCES visitors(id) ON DELETE CASCADE,
            conversation_id INTEGER REFERENCES conversations(id) ON DELETE SET NULL,
            event_type      TEXT    NOT NULL,
            page_url        TEXT,
            page_title      TEXT,
            referrer        TEXT,
            timestamp       INTEGER NOT NULL
        );
        CREATE INDEX activity_visitor ON activity(visitor_id, timestamp);
        CREATE INDEX activity_timestamp ON activity(timestamp);

        CREATE TABLE canned_responses (
            id         INTEGER PRIMARY KEY,
            category   TEXT    NOT NULL DEFAULT '',
            shortcut   TEXT    UNIQUE COLLATE NOCASE,
            title      TEXT    NOT NULL,
            body       TEXT    NOT NULL,
            created_by INTEGER REFERENCES agents(id) ON DELETE SET NULL,
            updated_at INTEGER NOT NULL
        );

        CREATE TABLE design_configs (
            id           INTEGER PRIMARY KEY,
            version      INTEGER NOT NULL UNIQUE,
            config       TEXT    NOT NULL,
            css          TEXT    NOT NULL,
            note         TEXT,
            status       TEXT    NOT NULL CHECK (status IN ('draft', 'published', 'archived')),
            created_by   INTEGER REFERENCES agents(id) ON DELETE SET NULL,
            created_at   INTEGER NOT NULL,
            published_at INTEGER
        );
        CREATE UNIQUE INDEX design_configs_published ON design_configs(status) WHERE status = 'published';

        CREATE TABLE assets (
            id           INTEGER PRIMARY KEY,
            name         TEXT    NOT NULL,
            content_type TEXT    NOT NULL,
            size         INTEGER NOT NULL,
            sha256       TEXT    NOT NULL,
            data         BLOB    NOT NULL,
            created_by   INTEGER REFERENCES agents(id) ON DELETE SET NULL,
            created_at   INTEGER NOT NULL
        );

        CREATE TABLE settings (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );

        CREATE TABLE audit_log (
            id        INTEGER PRIMARY KEY,
            agent_id  INTEGER REFERENCES agents(id) ON DELETE SET NULL,
            action    TEXT    NOT NULL,
            detail    TEXT,
            ip        TEXT,
            timestamp INTEGER NOT NULL
        );
        CREATE INDEX audit_log_timestamp ON audit_log(timestamp);
        """,

        // The contact form's optional phone field.
        "ALTER TABLE visitors ADD COLUMN contact_phone TEXT;",

        // Agents get phones too, so texts can be relayed between visitors and an agent.
        """
        ALTER TABLE agents ADD COLUMN phone TEXT;
        ALTER TABLE agents ADD COLUMN sms_relay INTEGER NOT NULL DEFAULT 0;
        CREATE UNIQUE INDEX agents_phone ON agents(phone) WHERE phone IS NOT NULL;
        """,

        // Archived conversations, and visitors merged into one another.
        """
        ALTER TABLE conversations ADD COLUMN archived_at INTEGER;
        ALTER TABLE visitors ADD COLUMN merged_into INTEGER REFERENCES visitors(id) ON DELETE CASCADE;
        CREATE INDEX visitors_merged ON visitors(merged_into) WHERE merged_into IS NOT NULL;
        """,

        // Visits: one row per browsing session, with activity grouped by visit. Every email/phone a visitor has typed,
        // with the address it was sent from, and the address each conversation came from.
        """
        CREATE TABLE visits (
            id            INTEGER PRIMARY KEY,
            visitor_id    INTEGER NOT NULL REFERENCES visitors(id) ON DELETE CASCADE,
            ip            TEXT,
            user_agent    TEXT,
            started_at    INTEGER NOT NULL,
            ended_at      INTEGER,
            landing_url   TEXT,
            landing_title TEXT,
            referrer      TEXT,
            pages         INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX visits_visitor ON visits(visitor_id, started_at);
        CREATE INDEX visits_open ON visits(visitor_id) WHERE ended_at IS NULL;
        ALTER TABLE activity ADD COLUMN visit_id INTEGER REFERENCES visits(id) ON DELETE SET NULL;
        CREATE INDEX activity_visit ON activity(visit_id) WHERE visit_id IS NOT NULL;

        CREATE TABLE visitor_contacts (
            id         INTEGER PRIMARY KEY,
            visitor_id INTEGER NOT NULL REFERENCES visitors(id) ON DELETE CASCADE,
            kind       TEXT    NOT NULL CHECK (kind IN ('email', 'phone')),
            value      TEXT    NOT NULL,
            ip         TEXT    NOT NULL DEFAULT '',
            first_used INTEGER NOT NULL,
            last_used  INTEGER NOT NULL,
            UNIQUE (visitor_id, kind, value, ip)
        );
        CREATE INDEX visitor_contacts_value ON visitor_contacts(kind, value);

        ALTER TABLE conversations ADD COLUMN ip TEXT;
        ALTER TABLE conversations ADD COLUMN visitor_from INTEGER NOT NULL DEFAULT 0;
        CREATE INDEX conversations_ip ON conversations(ip, updated_at) WHERE ip IS NOT NULL;
        """,

        // Server settings changed within the product, with when each changed.
        """
        CREATE TABLE server_settings (
            key        TEXT    NOT NULL PRIMARY KEY,
            value      TEXT    NOT NULL,
            updated_at INTEGER NOT NULL
        );
        """,
    ];
}
