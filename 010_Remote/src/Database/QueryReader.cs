namespace Remote.Database
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Reads the SELECT in a form's SQL box onto the query sheet: the tables it names, how they are joined, the
	/// columns it gives and under what name, its conditions, groups, order and how many rows it gives. A name the
	/// tables are clear about is turned into a reference to the column; anything else is written again as it was.
	/// A SELECT the sheet has no place for - another statement, a SELECT put together with another, brackets in
	/// FROM, a join that is no lines between columns where that matters - is left alone with the reason said,
	/// never guessed.
	/// </summary>
	public static class QueryReader
	{
		private sealed class Unreadable( string why ) : System.Exception( why );

		private sealed record Source( IReadOnlyList<string> Names, string? Alias, JoinKind? Kind,
			(int, int) On, IReadOnlyList<string> Using );

		private static readonly string[] Comparisons = [ "<=", ">=", "<>", "!=", "=", "<", ">" ];
		private static readonly HashSet<string> None = new();

		/// <summary>Whether the text starts with SELECT or WITH.</summary>
		public static bool IsSelect( string sql, DatabaseKind kind )
		{
			var pieces = SqlSyntax.Pieces( sql, kind );
			return pieces is not null && pieces.Count >= 1 && SqlSyntax.IsWord( sql, pieces[0], "SELECT", "WITH" );
		}

		/// <summary>
		/// The source tables a SELECT joins, by name, in straight join order - for finding which of the project's
		/// tables each one is. The error is described when the sheet has no place for the SELECT at all - it is
		/// kept as a whole.
		/// </summary>
		public static IReadOnlyList<IReadOnlyList<string>>? Tables( string sql, DatabaseKind kind, out string? problem )
		{
			try
			{
				problem                                    = null;
				return [.. new Reading( sql, kind ).Sources.Select( source => source.Names )];
			}
			catch ( Unreadable unreadable )
			{
				problem = unreadable.Message;
				return null;
			}
		}

		/// <summary>The table a name stands for, or none for an empty name.</summary>
		public static TableEntry? Find( IReadOnlyList<TableEntry> tables, IReadOnlyList<string> name, DatabaseKind kind )
		{
			return name.Count == 0 ? null : SqlSyntax.Find( tables, name, kind );
		}

		/// <summary>
		/// The sheets of a SELECT in a form's SQL box: what the query reads, what it gives and in what order it is
		/// put, in whichever boxes the sheet keeps for them. The error is described when the sheet has no place
		/// for the SELECT at all - then nothing is in any box. <paramref name="table"/> turns a name into the table
		/// it names and the columns it has, or none when it is no table of the project.
		/// </summary>
		public static QueryDesign? Read( string sql, DatabaseKind kind, string? home,
			Func<IReadOnlyList<string>, (TablePath, IReadOnlyList<string>)?> table, out string? problem )
		{
			try
			{
				problem                   = null;
				return new Reading( sql, kind ).Design( home, table );
			}
			catch ( Unreadable unreadable )
			{
				problem = unreadable.Message;
				return null;
			}
		}

		/// <summary>
		/// One SELECT read as pieces, every piece knowing how deep inside a bracket it stands and how deep inside
		/// a CASE, so "at the top" means the same thing everywhere.
		/// </summary>
		private sealed class Reading
		{
			private readonly string      _text;
			private readonly DatabaseKind _kind;
			private readonly SqlWords    _words;
			private readonly List<SqlSyntax.Piece> _pieces;
			private readonly int[]       _depth;
			private readonly int[]       _cased;
			private readonly int[]       _match;

			/// <summary>The pieces each clause's text stands between; (0, 0) for a clause the SELECT does not have.</summary>
			private (int, int) _select, _where, _group, _having, _order, _rows;

			private QueryDesign _design = null!;

			public List<Source> Sources { get; } = [];

			public Reading( string sql, DatabaseKind kind )
			{
				_text   = sql;
				_kind   = kind;
				_words  = SqlWords.For( kind );

				_pieces = SqlSyntax.Pieces( sql, kind )!;

				while ( Sign( _pieces.Count - 1, ";" ) )
					_pieces.RemoveAt( _pieces.Count - 1 );

				if ( _pieces.Count == 0 )
					throw new Unreadable( "There is no SELECT here to read." );

				// A trailing semicolon was stripped above, so any semicolon left here separates
				// two statements.
				if ( Enumerable.Range( 0, _pieces.Count ).Any( i => Sign( i, ";" ) ) )
					throw new Unreadable( "There are several statements here: the sheet holds one SELECT." );

				// Find returns the default piece when none is open; a default piece has length
				// zero, which is what the test below relies on.
				var problem = _pieces.Find( piece => piece.Open );
				if ( problem.Length > 0 )
					throw new Unreadable( ( problem.Part == SqlSyntax.Part.Text ? "A text" : "A name" ) + " is not closed: " +
						Shortened( _text.Substring( problem.Start, problem.Length ) ) );

				_depth  = new int[_pieces.Count];
				_cased  = new int[_pieces.Count];
				_match  = new int[_pieces.Count];

				var opened = new Stack<int>();
				var cases  = 0;

				// Each piece records the depth of the brackets and CASEs around it before its own
				// bracket or CASE is counted, so an opening "(" or CASE stands at the depth
				// outside it and its closing ")" or END at that same depth.
				for ( var i = 0; i < _pieces.Count; i++ )
				{
					if ( Sign( i, ")" ) )
					{
						if ( opened.Count == 0 )
							throw new Unreadable( "A bracket closes that was not opened." );
						// _match is filled only at the index of each "(", holding the index of its
						// ")"; other entries stay zero.
						_match[opened.Pop()] = i;
					}
					else if ( Word( i, "END" ) )
						cases = Math.Max( 0, cases - 1 );

					_depth[i]  = opened.Count;
					_cased[i]  = cases;

					if ( Sign( i, "(" ) )
						opened.Push( i );
					else if ( Word( i, "CASE" ) )
						cases++;
				}

				if ( opened.Count > 0 )
					throw new Unreadable( "A bracket is not closed." );

				Clauses();
			}

			private string Lit( int i ) => _text.Substring( _pieces[i].Start, _pieces[i].Length );

			private bool Sign( int i, string sign )
				=> i >= 0 && i < _pieces.Count && _pieces[i].Part == SqlSyntax.Part.Sign &&
				   _text.AsSpan( _pieces[i].Start, _pieces[i].Length ).SequenceEqual( sign.AsSpan() );

			private bool Word( int i, params ReadOnlySpan<string> words )
				=> i >= 0 && i < _pieces.Count && SqlSyntax.IsWord( _text, _pieces[i], words ) && !Sign( i - 1, "." );

			private bool Top( int i ) => _depth[i] == 0 && _cased[i] == 0;

			private bool IsName( int i ) => i >= 0 && i < _pieces.Count && SqlSyntax.IsName( _pieces[i] ) &&
											( _pieces[i].Part == SqlSyntax.Part.Quoted || !_words.IsReserved( Lit( i ).AsSpan() ) );

			private string Name( int i ) => SqlSyntax.Name( _text, _pieces[i] );

			/// <summary>Some text said short, for telling the person what stands where the sheet was meant to find something.</summary>
			private static string Shortened( string text ) => text.Length <= 60 ? text : text[..60] + "...";

			/// <summary>
			/// Where each clause stands, by the words that start them outside any bracket, and what in the SELECT
			/// the sheet has no place for.
			/// </summary>
			private void Clauses()
			{
				if ( !Word( 0, "SELECT" ) )
					throw new Unreadable( Word( 0, "WITH" )
						? "The SELECT has a WITH in front of it: the sheet holds one SELECT of tables."
						: "The sheet holds a SELECT: this is " + ( _pieces[0].Part == SqlSyntax.Part.Word ? Lit( 0 ).ToUpperInvariant() : "something else" ) + "." );

				// The clauses in their order, and the things the sheet has no place for.
				var keywords = new[] { "FROM", "WHERE", "GROUP", "HAVING", "ORDER", "ROWS" };
				var found    = new Dictionary<string, int>( StringComparer.Ordinal );
				var last     = -1;

				for ( var i = 1; i < _pieces.Count; i++ )
				{
					// Only words outside every bracket and CASE can start a clause; a word after a
					// dot is part of a name, such as t.from.
					if ( !Top( i ) || _pieces[i].Part != SqlSyntax.Part.Word || Sign( i - 1, "." ) )
						continue;

					if ( Word( i, "UNION", "INTERSECT", "EXCEPT" ) )
						throw new Unreadable( "The SELECT is put together with another by " + Lit( i ).ToUpperInvariant() + ": the sheet holds one SELECT." );

					// INTO is refused anywhere at the top; FOR, LOCK IN, OPTION( and WINDOW ... AS
					// count only after FROM, where they are clauses and not names used in the
					// column list.
					if ( Word( i, "INTO" ) || found.ContainsKey( "FROM" ) && ( Word( i, "FOR" ) || Word( i, "LOCK" ) && Word( i + 1, "IN" ) ||
						 Word( i, "OPTION" ) && Sign( i + 1, "(" ) || Word( i, "WINDOW" ) && Word( i + 2, "AS" ) ) )
						throw new Unreadable( "The SELECT has " + Lit( i ).ToUpperInvariant() + ", which the sheet has no place for." );

					// FROM right after DISTINCT belongs to IS DISTINCT FROM, not to the clause.
					// LIMIT, OFFSET and FETCH are taken only after FROM and only once; the first
					// of them starts ROWS and the rest stay inside it.
					var keyword = Word( i, "FROM" ) && !Word( i - 1, "DISTINCT" ) ? "FROM" :
								  Word( i, "WHERE" )                             ? "WHERE" :
								  Word( i, "GROUP" ) && Word( i + 1, "BY" )      ? "GROUP" :
								  Word( i, "HAVING" )                            ? "HAVING" :
								  Word( i, "ORDER" ) && Word( i + 1, "BY" )      ? "ORDER" :
								  Word( i, "LIMIT", "OFFSET", "FETCH" ) && found.ContainsKey( "FROM" ) && !found.ContainsKey( "ROWS" ) ? "ROWS" :
								  null;

					if ( keyword is null )
						continue;

					var at = Array.IndexOf( keywords, keyword );
					// at <= last catches both a repeat and a clause out of order; every clause but
					// FROM needs FROM before it.
					if ( at <= last || keyword != "FROM" && !found.ContainsKey( "FROM" ) )
						throw new Unreadable( found.ContainsKey( keyword )
							? "The SELECT has " + Lit( i ).ToUpperInvariant() + " twice."
							: "The clauses of the SELECT are not in their order: FROM, WHERE, GROUP BY, HAVING, ORDER BY, and how many rows." );

					found[keyword] = i;
					last           = at;
				}

				if ( !found.TryGetValue( "FROM", out var from ) )
					throw new Unreadable( "The SELECT has no FROM: the sheet holds a SELECT of tables." );

				// The column list runs from just after SELECT up to FROM; any ALL, DISTINCT or TOP
				// in it is dealt with later in Given.
				_select       = ( 1, from );
				var sources   = Between( "FROM", 1 );
				_where        = Between( "WHERE", 1 );
				// GROUP and ORDER skip two pieces (the word and BY); ROWS skips none because
				// LIMIT, OFFSET or FETCH is read by Rows itself.
				_group        = Between( "GROUP", 2 );
				_having       = Between( "HAVING", 1 );
				_order        = Between( "ORDER", 2 );
				_rows         = Between( "ROWS", 0 );

				foreach ( var ( name, ( start, end ) ) in new (string, (int, int))[] { ( "FROM", sources ), ( "WHERE", _where ), ( "GROUP", _group ), ( "HAVING", _having ), ( "ORDER", _order ) } )
					if ( found.ContainsKey( name ) && start >= end )
						throw new Unreadable( "Nothing stands after " + ( name == "GROUP" ? "GROUP BY" : name == "ORDER" ? "ORDER BY" : name ) + "." );

				From( sources.Item1, sources.Item2 );

				// A clause's place as the pieces where its own words end and the next piece where the following clause, or the SELECT, ends.
				(int, int) Between( string clause, int words )
				{
					if ( !found.TryGetValue( clause, out var at ) )
						return ( 0, 0 );

					// The clause ends at the nearest later clause word, or at the end of the
					// SELECT when none follows.
					var next = found.Where( other => other.Value > at ).Select( other => other.Value ).DefaultIfEmpty( _pieces.Count ).Min();
					return ( at + words, next );
				}
			}

			/// <summary>Whether a join begins where the piece stands - a word at the top level put on its own, not a comma's place.</summary>
			private bool JoinStarts( int i )
				=> Top( i ) && ( Word( i, "JOIN", "INNER", "CROSS", "NATURAL", "STRAIGHT_JOIN" ) ||
								 Word( i, "LEFT", "RIGHT", "FULL" ) && Word( i + 1, "JOIN", "OUTER" ) );

			/// <summary>
			/// What follows FROM: the tables, and each one's join - a name after a comma is a new table (cross
			/// join), an ON a condition, USING the columns both tables have of their own.
			/// </summary>
			private void From( int from, int to )
			{
				var i = from;
				( var names, var alias ) = Table( ref i, to );
				Sources.Add( new Source( names, alias, null, ( 0, 0 ), Array.Empty<string>() ) );

				while ( i < to )
				{
					if ( Sign( i, "," ) )
					{
						i++;
						( names, alias ) = Table( ref i, to );
						Sources.Add( new Source( names, alias, null, ( 0, 0 ), Array.Empty<string>() ) );
						continue;
					}

					// A bare JOIN is inner; CROSS JOIN has no kind, which marks it for the sheet
					// as a comma join with no line.
					JoinKind? kind = JoinKind.Inner;

					if ( Word( i, "INNER" ) )
						i++;
					else if ( Word( i, "LEFT", "RIGHT", "FULL" ) && Word( i + 1, "JOIN", "OUTER" ) )
					{
						kind  = Word( i, "LEFT" ) ? JoinKind.Left : Word( i, "RIGHT" ) ? JoinKind.Right : JoinKind.Full;
						// LEFT OUTER JOIN moves two pieces to land on JOIN; LEFT JOIN moves one.
						i    += Word( i + 1, "OUTER" ) ? 2 : 1;
					}
					else if ( Word( i, "CROSS" ) && Word( i + 1, "JOIN" ) )
					{
						kind  = null;
						i++;
					}

					if ( i >= to )
						throw new Unreadable( "FROM ends in the middle of a join." );

					if ( !Word( i, "JOIN" ) )
						throw new Unreadable( Word( i, "NATURAL" )
							? "The SELECT has a NATURAL JOIN: on the sheet a join is a line between two columns that are named."
							: "FROM has " + Shortened( Lit( i ) ) + " where the next table or a join would stand: the sheet has no place for it." );

					i++;
					( names, alias ) = Table( ref i, to );

					// An ON or USING after CROSS JOIN is not taken here; it falls to the next
					// round, which then refuses it as standing where a table or join should.
					if ( kind.HasValue && Word( i, "ON" ) )
					{
						var start = i + 1;
						// The ON runs to the next top-level comma or word that starts a join, so
						// the next table is never read as part of this condition.
						for ( i = start; i < to && !( Top( i ) && Sign( i, "," ) ) && !JoinStarts( i ); i++ ) { }
						if ( i == start )
							throw new Unreadable( "Nothing stands after the ON of " + ( alias ?? names[^1] ) + "." );
						Sources.Add( new Source( names, alias, kind, ( start, i ), Array.Empty<string>() ) );
					}
					else if ( kind.HasValue && Word( i, "USING" ) && Sign( i + 1, "(" ) )
					{
						var close = _match[i + 1];
						List<string> columns = [];
						// The USING list must alternate name and comma: k steps by two, and each
						// name must be followed by a comma or by the closing bracket.
						for ( var k = i + 2; k < close; k += 2 )
						{
							if ( !IsName( k ) || !Sign( k + 1, "," ) && k + 1 != close )
								throw new Unreadable( "The USING of " + ( alias ?? names[^1] ) + " is not a list of columns." );
							columns.Add( Name( k ) );
						}

						if ( columns.Count == 0 )
							throw new Unreadable( "The USING of " + ( alias ?? names[^1] ) + " names no column." );

						Sources.Add( new Source( names, alias, kind, ( 0, 0 ), columns ) );
						i = close + 1;
					}
					else if ( kind is null or JoinKind.Inner )
						Sources.Add( new Source( names, alias, null, ( 0, 0 ), Array.Empty<string>() ) );
					else
						throw new Unreadable( ( alias ?? names[^1] ) + " is joined without an ON." );
				}
			}

			/// <summary>One table named in FROM: the parts of its name, and its alias when it has one.</summary>
			private (List<string> Names, string? Alias) Table( ref int i, int to )
			{
				if ( i >= to )
					throw new Unreadable( "FROM ends where a table's name would stand." );

				if ( Sign( i, "(" ) )
					throw new Unreadable( "FROM has brackets - a SELECT in a SELECT, or tables joined in a group: the sheet holds tables, one joined to the other." );

				if ( !IsName( i ) )
					throw new Unreadable( "FROM has " + Shortened( Lit( i ) ) + " where a table's name would stand." );

				List<string> names = [Name( i++ )];

				// Parts after a dot are taken by SqlSyntax.IsName alone, so a reserved word is
				// accepted there, as in s.order.
				while ( i + 1 < to && Sign( i, "." ) && SqlSyntax.IsName( _pieces[i + 1] ) )
				{
					names.Add( Name( i + 1 ) );
					i += 2;
				}

				if ( i < to && Sign( i, "(" ) )
					throw new Unreadable( "FROM names " + string.Join( '.', names ) + "(...), a function: the sheet holds tables." );

				string? alias = null;

				if ( i < to && Word( i, "AS" ) )
				{
					// Math.Min keeps the lookup inside the list when AS is the last piece; the i +
					// 1 >= to test then refuses it.
					if ( !SqlSyntax.IsName( _pieces[Math.Min( i + 1, _pieces.Count - 1 )] ) || i + 1 >= to )
						throw new Unreadable( "No name stands after the AS of " + names[^1] + "." );

					alias = Name( i + 1 );
					i    += 2;
				}
				else if ( i < to && SqlSyntax.IsName( _pieces[i] ) && ( _pieces[i].Part == SqlSyntax.Part.Quoted || !_words.IsKeyword( Lit( i ).AsSpan() ) ) )
					alias = Name( i++ );

				return ( names, alias );
			}

			/// <summary>
			/// The sheet of the SELECT: its tables and how they are joined, what it gives, its conditions, groups,
			/// order and rows - in the boxes the sheet keeps for them.
			/// </summary>
			public QueryDesign Design( string? home, Func<IReadOnlyList<string>, (TablePath, IReadOnlyList<string>)?> table )
			{
				_design = new QueryDesign( _kind, home );

				List<QueryTable> tables = [];

				foreach ( var source in Sources )
				{
					var resolved = table( source.Names )
						?? throw new Unreadable( "There is no table " + string.Join( '.', source.Names ) + " here." );

					( var path, var columns ) = resolved;
					var alias                 = source.Alias ?? path.Name;

					// Aliases are compared case aside, and a table with no alias takes its own
					// name, so FROM a, x.a needs an AS on one of them.
					if ( tables.Any( other => other.Alias.Equals( alias, StringComparison.OrdinalIgnoreCase ) ) )
						throw new Unreadable( "Two tables of the SELECT are called " + alias + ": the second needs a name of its own (AS)." );

					var placed   = _design.Add( path, columns );
					placed.Alias = alias;
					tables.Add( placed );
				}

				// Conditions of inner ONs that are not plain column pairs are gathered here and
				// later added to WHERE, since the sheet keeps joins only as lines.
				List<QueryCondition> on = [];

				for ( var i = 1; i < Sources.Count; i++ )
					Join( Sources[i], tables[i], tables.GetRange( 0, i ), on );

				if ( on.Count > 0 )
				{
					// Moving an ON condition into WHERE keeps the result only when no join keeps
					// the unmatched rows of a later table, so a RIGHT or FULL join here is
					// refused.
					if ( _design.Joins.Any( join => join.Kind is JoinKind.Right or JoinKind.Full ) )
						throw new Unreadable( "A join has a condition that is no pair of equal columns (" + Shortened( _design.Condition( on[0] ) ) +
							"), and another join keeps every row of its second table: the two cannot be said apart on the sheet, where a join is lines between columns." );
				}

				var joins = _design.Placed();

				// With only inner joins the order does not change the rows. With an outer join the
				// order the sheet would write, from Placed, must match FROM's order and each
				// table's join kind, or the query could change meaning.
				if ( _design.Joins.Any( join => join.Kind != JoinKind.Inner ) && !joins.Select( step => ( step.Item1, step.Item2 ) ).SequenceEqual(
						tables.Select( ( one, index ) => ( one, _design.Joins.Any( join => join.Right == one ) ? Sources[index].Kind : null ) ) ) )
					throw new Unreadable( "The tables are joined in an order the sheet does not keep - a table is joined to one that FROM names later, or to several at once - " +
						"and with a join that keeps every row of one side, another order could be another query." );

				Given();

				// Column aliases are gathered so that a bare name in WHERE, GROUP BY, HAVING or
				// ORDER BY that matches one is left as written instead of turned into a table
				// column.
				var aliases = _design.Select.Select( column => column.Alias! ).Where( alias => alias.Length > 0 ).ToHashSet( StringComparer.OrdinalIgnoreCase );

				var conditions = _where.Item1 < _where.Item2 ? Conditions( _where.Item1, _where.Item2, aliases ) : [];

				// When ON conditions were moved, a WHERE with OR would join to them wrongly: a OR
				// b next to an ON condition reads as (on AND a) OR b. The whole WHERE is therefore
				// kept as one bracketed condition.
				if ( on.Count > 0 && conditions.Any( condition => condition.Or ) )
					conditions = [ new QueryCondition { Field = "(" + Expression( _where.Item1, _where.Item2, null ) + ")", Operator = "", Value = "" } ];

				_design.Where.AddRange( on );
				_design.Where.AddRange( conditions );

				if ( _group.Item1 < _group.Item2 )
					_design.GroupBy.AddRange( Items( _group.Item1, _group.Item2, "GROUP BY" ).Select( item => Expression( item.Item1, item.Item2, aliases ) ) );

				if ( _having.Item1 < _having.Item2 )
					_design.Having.AddRange( Conditions( _having.Item1, _having.Item2, aliases ) );

				if ( _order.Item1 < _order.Item2 )
				{
					foreach ( var (start, end) in Items( _order.Item1, _order.Item2, "ORDER BY" ) )
					{
						// ASC or DESC counts only as the last top-level word of an item with
						// something before it; a lone ASC is taken as the expression.
						var descending = end - start > 1 && Top( end - 1 ) && Word( end - 1, "ASC", "DESC" );
						_design.OrderBy.Add( new QueryOrder { Field = Expression( start, descending ? end - 1 : end, aliases ), Descending = descending && Word( end - 1, "DESC" ) } );
					}

					// The ORDER BY (SELECT NULL) that SQL Server needs before OFFSET and FETCH puts nothing in order.
					if ( _kind == DatabaseKind.SqlServer && _rows.Item1 < _rows.Item2 &&
						 _design.OrderBy is [ { Descending: false } only ] && only.Field.Replace( " ", "", StringComparison.Ordinal ).Equals( "(SELECTNULL)", StringComparison.OrdinalIgnoreCase ) )
						_design.OrderBy.Clear();
				}

				Rows();
				return _design;
			}

			/// <summary>The items of a clause, told apart by the commas outside any bracket.</summary>
			private List<(int, int)> Items( int from, int to, string clause )
			{
				List<(int, int)> items = [];
				var start = from;

				// The loop runs one past the last piece so the final item is closed at to without
				// needing a trailing comma.
				for ( var i = from; i <= to; i++ )
				{
					if ( i != to && !( Top( i ) && Sign( i, "," ) ) )
						continue;

					// An empty item (two commas, a leading comma, or one at the end) is refused
					// instead of giving an empty column.
					if ( i == start )
						throw new Unreadable( clause + " has a comma with nothing " + ( i == to ? "after" : "before" ) + " it." );

					items.Add( ( start, i ) );
					start = i + 1;
				}

				return items;
			}

			/// <summary>The words and dots from i on, when that is all a name is.</summary>
			private bool Chain( int i, int to, out List<string> names, out int end )
			{
				names = [];
				end   = i;

				// A name that follows a dot is the inside of a longer chain begun earlier, so it
				// is not started here again.
				if ( i >= to || !IsName( i ) || Sign( i - 1, "." ) )
					return false;

				names.Add( Name( i ) );
				end    = i + 1;

				while ( end + 1 < to && Sign( end, "." ) )
				{
					// t.* ends the chain with "*" as its last part.
					if ( Sign( end + 1, "*" ) )
					{
						names.Add( "*" );
						end += 2;
						break;
					}

					if ( !SqlSyntax.IsName( _pieces[end + 1] ) )
						break;

					names.Add( Name( end + 1 ) );
					end += 2;
				}

				return true;
			}

			/// <summary>The table and column the parts of a name stand for: by the table's alias or name, or, for a bare column, the one table that has it.</summary>
			private (QueryTable Table, string Column)? Column( List<string> names )
			{
				var wanted = names[^1];
				QueryTable? table;

				if ( names.Count == 1 )
				{
					// A bare column belongs to a table only when exactly one table of the SELECT
					// has it; in none or several it is left as written.
					var holders = _design.Tables.Where( one => one.Columns.Contains( wanted, StringComparer.OrdinalIgnoreCase ) ).ToList();
					table       = holders.Count == 1 ? holders[0] : null;
				}
				else
					table = _design.Tables.FirstOrDefault( one => Same( one.Alias, names[^2] ) && ( names.Count switch
					{
						2 => true,
						3 => Same( one.Alias, one.Path.Name ) && Same( names[0], one.Path.Schema.Length > 0 ? one.Path.Schema : one.Path.Database ),
						4 => Same( one.Alias, one.Path.Name ) && Same( names[0], one.Path.Database ) && Same( names[1], one.Path.Schema ),
						_ => false,
					} ) );

				if ( table is null )
					return null;

				if ( wanted == "*" )
					return names.Count > 1 ? ( table, "*" ) : null;

				var column = table.Columns.FirstOrDefault( column => Same( column, wanted ) );
				return column is null ? null : ( table, column );
			}

			/// <summary>The column a piece names when it is nothing but a column's name - not one of the SELECT's own aliases.</summary>
			private (QueryTable Table, string Column)? Plain( int from, int to, IReadOnlySet<string>? aliases = null )
			{
				// A single name equal to a column alias of the SELECT is not a column of a table.
				return !Chain( from, to, out var names, out var end ) || end != to || names.Count == 1 && aliases is not null && aliases.Contains( names[0] )
					? null : Column( names );
			}

			/// <summary>The sheet's written form of a piece, with the words that name a column given the references the sheet can offer for it.</summary>
			private string Expression( int from, int to, IReadOnlySet<string>? aliases = null )
			{
				StringBuilder result = new();
				int           at     = _pieces[from].Start, end;
				// whole tells whether the entire range is one name chain; a bare single name is
				// turned into a column only then, so a word inside a larger expression stays as
				// written.
				bool          whole  = Chain( from, to, out var _, out end ) && end == to;

				for ( var i = from; i < to; i++ )
				{
					// A space goes in only where the text had a gap, so a.b, f(x) and >= keep
					// their spacing.
					if ( result.Length > 0 && _pieces[i].Start > at )
						result.Append( ' ' );

					// A chain of several parts followed by "(" is a function name such as
					// s.f(...), not a column. A single name is resolved only when it is the whole
					// range and no alias of the SELECT.
					if ( Chain( i, to, out var names, out var last ) && ( names.Count > 1 ? !Sign( last, "(" ) : whole && ( aliases is null || !aliases.Contains( names[0] ) ) )
						 && Column( names ) is ( var table, var column ) )
					{
						result.Append( _design.Ref( table, column ) );
						i = last - 1;
					}
					else
						result.Append( _text, _pieces[i].Start, _pieces[i].Length );

					at = _pieces[i].End;
				}

				return result.ToString();
			}

			/// <summary>Claims one join's ON: pairs of two columns become the lines between them, anything else a condition said in full.</summary>
			private void Join( Source source, QueryTable joined, List<QueryTable> before, List<QueryCondition> moved )
			{
				if ( source.Kind is not { } kind )
					return;

				List<(QueryTable, string, string)> lines = [];
				List<QueryCondition> said                = [];

				// USING names columns both tables have - each a line between the column each of them has of it.
				foreach ( var name in source.Using )
				{
					// USING matches the column to the latest earlier table that has it, case
					// aside.
					var against = before.LastOrDefault( table => table.Columns.Contains( name, StringComparer.OrdinalIgnoreCase ) );
					var own = against is null ? null : joined.Columns.FirstOrDefault( column => column.Equals( name, StringComparison.OrdinalIgnoreCase ) );

					if ( own is null )
						throw new Unreadable( joined.Alias + " is joined USING " + name + ", which is not a column of it and of a table before it." );

					lines.Add( ( against!, against!.Columns.First( column => column.Equals( name, StringComparison.OrdinalIgnoreCase ) ), own ) );
				}

				if ( source.On.Item1 < source.On.Item2 )
				{
					var parts = Split( source.On.Item1, source.On.Item2 );

					// A top-level OR makes the ON unable to split into lines, so it is kept whole,
					// in brackets, as one condition.
					if ( parts.Any( part => part.Item3 ) )
						said.Add( new QueryCondition { Field = "(" + Expression( source.On.Item1, source.On.Item2, null ) + ")", Operator = "", Value = "" } );
					else
						foreach ( var part in parts )
						{
							List<int> equals = Enumerable.Range( part.Item1, part.Item2 - part.Item1 ).Where( i => Top( i ) && Sign( i, "=" ) ).ToList();

							// A part becomes a line only with exactly one top-level "=" between
							// two plain columns, one of the joined table and one of an earlier
							// table; a = b between two earlier tables stays a condition.
							if ( equals is [ var at ] &&
								 Plain( part.Item1, at ) is ( var a, var column ) && Plain( at + 1, part.Item2 ) is ( var b, var other ) &&
								 column != "*" && other != "*" && ( ReferenceEquals( a, joined ) && before.Contains( b ) || ReferenceEquals( b, joined ) && before.Contains( a ) ) )
								lines.Add( ReferenceEquals( a, joined ) ? ( b, other, column ) : ( a, column, other ) );
							else
								say( part.Item1, part.Item2 );
						}
				}

				// Only inner joins may have conditions moved into WHERE; on an outer join that
				// would drop the rows the join keeps.
				if ( kind != JoinKind.Inner && said.Count > 0 )
					throw new Unreadable( joined.Alias + " is joined by more than columns that are equal (" + Shortened( _design.Condition( said[0] ) ) +
						"), and the join keeps every row of one side: on the sheet such a join is lines between columns." );

				moved.AddRange( said );

				foreach ( var (against, column, own) in lines )
					if ( _design.Join( against, column, joined, own ) is { } join )
						join.Kind = kind;

				// A part of the ON that is no line between two columns, said as a condition.
				void say( int from, int to )
				{
					// None is an empty set of aliases, so no name in an ON is taken for a column
					// alias of the SELECT.
					said.Add( Condition( from, to, None )
							  ?? new QueryCondition { Field = Expression( from, to ), Operator = "", Value = "" } );
				}
			}

			/// <summary>What the SELECT gives: ALL or DISTINCT, TOP, and its columns.</summary>
			private void Given()
			{
				var i = _select.Item1;

				if ( Word( i, "ALL" ) )
					i++;
				else if ( Word( i, "DISTINCT" ) )
				{
					_design.Distinct = true;
					// i is moved past DISTINCT before the check, so TOP and the columns are read
					// after it.
					if ( Word( ++i, "ON" ) && Sign( i + 1, "(" ) )
						throw new Unreadable( "The SELECT has DISTINCT ON, which the sheet has no place for." );
				}

				if ( _kind == DatabaseKind.SqlServer && Word( i, "TOP" ) )
				{
					var parenthesised = Sign( ++i, "(" );
					var at = parenthesised ? i + 1 : i;

					// The count must be plain digits, and a bracketed form must be exactly "("
					// number ")": TOP (5) is taken, TOP (5+1) is refused.
					if ( at >= _select.Item2 || !long.TryParse( Lit( at ), NumberStyles.None, CultureInfo.InvariantCulture, out var take ) || parenthesised && _match[i] != at + 1 )
						throw new Unreadable( "How many rows TOP takes is not written as a number: the sheet has a box for a number." );

					i = at + ( parenthesised ? 2 : 1 );

					if ( Word( i, "PERCENT", "WITH" ) )
						throw new Unreadable( "The SELECT has TOP ... " + Lit( i ).ToUpperInvariant() + ", which the sheet has no place for." );

					_design.Limit = take;
				}

				if ( Word( i, "DISTINCTROW", "HIGH_PRIORITY", "STRAIGHT_JOIN", "SQL_SMALL_RESULT", "SQL_BIG_RESULT", "SQL_BUFFER_RESULT", "SQL_NO_CACHE", "SQL_CACHE", "SQL_CALC_FOUND_ROWS" ) )
					throw new Unreadable( "The SELECT has " + Lit( i ).ToUpperInvariant() + ", which the sheet has no place for." );

				if ( i >= _select.Item2 )
					throw new Unreadable( "The SELECT gives nothing: no column stands before FROM." );

				var items = Items( i, _select.Item2, "SELECT" );

				// A lone * leaves the sheet's column list empty.
				if ( items is [ var ( x, a ) ] && a == x + 1 && Sign( x, "*" ) )
					return;

				foreach ( var ( from, to ) in items )
					_design.Select.Add( Gives( from, to ) );
			}

			/// <summary>One of the SELECT's columns: what it is rendered from and the name the rest of the query knows it by (if not its own).</summary>
			private QueryColumn Gives( int from, int to )
			{
				var alias = "";

				// The alias is cut off first so that COUNT(x) AS n is seen as an aggregate whose
				// brackets close at the new end.
				if ( to - from >= 3 && Top( to - 2 ) && Word( to - 2, "AS" ) && SqlSyntax.IsName( _pieces[to - 1] ) )
				{
					alias = Name( to - 1 );
					to   -= 2;
				}
				else if ( to - from >= 2 && Top( to - 1 ) && !Sign( to - 2, "." ) && SqlSyntax.IsName( _pieces[to - 1] ) && ( _pieces[to - 1].Part == SqlSyntax.Part.Quoted || !_words.IsKeyword( Lit( to - 1 ).AsSpan() ) ) &&
						 ( Sign( to - 2, ")" ) || _pieces[to - 2].Part is SqlSyntax.Part.Text or SqlSyntax.Part.Quoted or SqlSyntax.Part.Number || _pieces[to - 2].Part == SqlSyntax.Part.Word && !_words.IsKeyword( Lit( to - 2 ).AsSpan() ) ) )
				{
					alias = Name( to - 1 );
					to--;
				}

				// The function's brackets must close exactly at the end, so SUM(a) + 1 stays a
				// plain expression.
				if ( to - from >= 4 && Word( from, "COUNT", "SUM", "AVG", "MIN", "MAX" ) && Sign( from + 1, "(" ) && _match[from + 1] == to - 1 )
				{
					var function = Lit( from ).ToUpperInvariant();
					var inside   = from + 2;

					if ( function == "COUNT" && Word( inside, "DISTINCT" ) && inside + 1 < to - 1 )
						return new QueryColumn { Expression = Expression( inside + 1, to - 1 ), Aggregate = "COUNT DISTINCT", Alias = alias };

					// SUM(DISTINCT x) and the like have no box on the sheet and stay written as
					// they are.
					if ( !Word( inside, "DISTINCT", "ALL" ) )
						return new QueryColumn { Expression = Expression( inside, to - 1 ), Aggregate = function, Alias = alias };
				}

				return new QueryColumn { Expression = Expression( from, to ), Alias = alias };
			}

			/// <summary>The conditions of a list, each with whether it is joined by OR (instead of AND) - told apart by where they stand.</summary>
			private List<(int, int, bool)> Split( int from, int to )
			{
				List<(int, int, bool)> parts = [];
				var start = from;
				var or    = false;
				var within = 0;

				for ( var i = from; i <= to; i++ )
				{
					// The AND inside BETWEEN a AND b is eaten by within, so it does not split the
					// condition.
					if ( i < to && Top( i ) && Word( i, "BETWEEN" ) )
					{
						within++;
						continue;
					}

					if ( i < to && Top( i ) && Word( i, "AND" ) && within > 0 )
					{
						within--;
						continue;
					}

					if ( i != to && !( Top( i ) && Word( i, "AND", "OR" ) ) )
						continue;

					if ( i == start )
						throw new Unreadable( i == to ? "A condition is missing after " + ( start > from ? Lit( start - 1 ).ToUpperInvariant() : "the clause's first word" ) + "." :
							"A condition is missing before " + Lit( i ).ToUpperInvariant() + "." );

					parts.Add( ( start, i, or ) );
					// Each part is marked by the word before it, so the first part is never OR.
					or    = i < to && Word( i, "OR" );
					start = i + 1;
				}

				return parts;
			}

			/// <summary>A list of conditions by its pieces, each kept in full when the sheet's simplified form cannot say it as is.</summary>
			private List<QueryCondition> Conditions( int from, int to, IReadOnlySet<string>? aliases )
				=> Split( from, to ).Select( part =>
				{
					var condition = Condition( part.Item1, part.Item2, aliases )
						?? new QueryCondition { Field = Expression( part.Item1, part.Item2, aliases ), Operator = "", Value = "" };
					condition.Or = part.Item3;
					return condition;
				} ).ToList();

			/// <summary>One condition told back as the sheet's simplified form of it, or null when that form is not the same condition (kept as it was).</summary>
			private QueryCondition? Condition( int from, int to, IReadOnlySet<string>? aliases )
			{
				// aliases is null for WHERE kept whole after moved ON conditions, but Condition is
				// only reached with a set there; None is passed from ON.
				if ( _kind == DatabaseKind.MySql && Json( from, to, aliases! ) is { } document )
					return document;

				// The condition's operators outside any bracket: the sheet says a condition with just one.
				List<(int, int, string, string)> at = [];

				for ( var i = from; i < to; i++ )
					if ( Top( i ) )
					{
						// The tokenizer may glue a sign to the operator, as in "=-"; only a
						// trailing "-" or "+" is accepted and put back before the value, anything
						// else gives up.
						if ( _pieces[i].Part == SqlSyntax.Part.Sign && Comparisons.FirstOrDefault( one => Lit( i ).StartsWith( one, StringComparison.Ordinal ) ) is { } sign )
						{
							var text = Lit( i )[sign.Length..];
							if ( text is "" or "-" or "+" )
								at.Add( ( i, i + 1, sign == "!=" ? "<>" : sign, text ) );
							else
								return null;
						}
						else if ( Word( i, "LIKE", "IN", "BETWEEN" ) )
						{
							var not = i > from && Word( i - 1, "NOT" );
							at.Add( ( not ? i - 1 : i, i + 1, ( not ? "NOT " : "" ) + Lit( i ).ToUpperInvariant(), "" ) );
						}
						else if ( Word( i, "IS" ) )
						{
							var not   = Word( i + 1, "NOT" );
							var after = i + ( not ? 2 : 1 );
							if ( !Word( after, "NULL" ) )
								return null;
							at.Add( ( i, after + 1, not ? "IS NOT NULL" : "IS NULL", "" ) );
						}
					}

				// Exactly one top-level operator, with something before it, is needed; a = b = c
				// or a lone IS NULL is kept in full.
				if ( at is not [ var ( begin, until, how, sticking ) ] || begin == from )
					return null;

				string field = Expression( from, begin, aliases );

				QueryCondition? say( string value, string expected )
				{
					QueryCondition condition = new() { Field = field, Operator = how, Value = value };
					// A simplified condition is kept only when the sheet renders it back to the
					// very same text, so nothing changes by going through the sheet.
					return _design.Condition( condition ) == expected ? condition : null;
				}

				// The right side, with a sign that stuck to the operator put back in front of it.
				string side( int start, int stop ) => ( start == until ? sticking : "" ) + Expression( start, stop, aliases );
				bool edge( int i ) => Top( i ) && Word( i, "AND" );

				switch ( how )
				{
					case "IS NULL": case "IS NOT NULL":
						return until == to ? say( "", field + " " + how ) : null;
					case "IN": case "NOT IN":
						string list;
						if ( until < to && Sign( until, "(" ) && _match[until] == to - 1 )
							list = Expression( until, to );
						else
							return null;
						return say( list, $"{field} {how} {list}" );
					case "BETWEEN": case "NOT BETWEEN":
						// Exactly one top-level AND, with something on both sides, is needed; the
						// four bracketings are tried until the sheet writes one back unchanged.
						if ( Enumerable.Range( until, to - until ).Where( edge ).ToList() is [ var join ] && join != until && join != to - 1 )
						{
							string left = Expression( until, join, aliases )!, right = Expression( join + 1, to, aliases )!;

							return new[] { ( left, right ), ( "(" + left + ")", right ), ( left, "(" + right + ")" ), ( "(" + left + ")", "(" + right + ")" ) }
								.Select( ends => say( ends.Item1 + " AND " + ends.Item2, $"{field} {how} {ends.Item1} AND {ends.Item2}" ) )
								.FirstOrDefault( said => said is not null );
						}
						else
							return null;
					case "LIKE": case "NOT LIKE":
						string pattern;
						if ( until < to )
							pattern = side( until, to );
						else
							return null;
						return say( pattern, $"{field} {how} {pattern}" );
					default:
						if ( until >= to )
							return null;

						string operand = side( until, to );
						// The value is tried bare and then in brackets, for the case where the
						// sheet adds them itself.
						return say( operand, $"{field} {how} {operand}" ) ?? say( "(" + operand + ")", $"{field} {how} ({operand})" );
				}
			}

			/// <summary>A JSON condition the sheet has a place for: JSON_CONTAINS, JSON_CONTAINS_PATH with 'one', or MEMBER OF.</summary>
			private QueryCondition? Json( int from, int to, IReadOnlySet<string> aliases )
			{
				// Said with the column's path read as text, or with the column as it is - whichever the sheet writes back the same.
				QueryCondition? say( string field, string how, string value, string expected )
				{
					// When the sheet's JSON form of the field ends in a quoted path reached by
					// "->'", the "->>'" form is tried first; null entries are dropped by OfType.
					string[] fields = [ QueryDesign.AsJson( field ) is var path && path.EndsWith( '\'' ) && path.Contains( "->'", StringComparison.Ordinal )
						? path.Replace( "->'", "->>'", StringComparison.Ordinal ) : null, field ];

					foreach ( var one in fields.OfType<string>().Distinct() )
					{
						QueryCondition condition = new() { Field = one, Operator = how, Value = value };
						if ( _design.Condition( condition ) == expected )
							return condition;
					}

					return null;
				}

				if ( Word( from, "JSON_CONTAINS", "JSON_CONTAINS_PATH" ) && Sign( from + 1, "(" ) && _match[from + 1] == to - 1 )
				{
					var arguments = Arguments( from + 1 ).Select( part => Expression( part.Item1, part.Item2, aliases ) ).ToList();

					if ( !Word( from, "JSON_CONTAINS" ) )
					{
						if ( arguments is { Count: >= 2 } list )
						{
							( var document, var how, var tail ) = ( list[0], list[1], list[2..] );

							// Only the 'one' mode with at least one path has a box on the sheet;
							// 'all' is kept as written.
							if ( how.Equals( "'one'", StringComparison.OrdinalIgnoreCase ) && tail is [ _, ..] )
								return say( document, "HAS PATH", string.Join( ", ", tail ), $"JSON_CONTAINS_PATH({document}, 'one', {string.Join( ", ", tail )})" );
						}

						return null;
					}

					if ( arguments is [ var first, var second ] )
						return say( first, "JSON CONTAINS", second, $"JSON_CONTAINS({first}, {second})" );

					return null;
				}

				// A value MEMBER OF(a document).
				for ( var k = from + 1; k + 2 < to; k++ )
					if ( Top( k ) && Word( k, "MEMBER" ) && Word( k + 1, "OF" ) && Sign( k + 2, "(" ) && _match[k + 2] == to - 1 && k + 3 < to - 1 )
					{
						var member = Expression( from, k, aliases );
						var candidates = Expression( k + 3, to - 1, aliases );

						return say( candidates, "MEMBER OF", member, member + " MEMBER OF(" + candidates + ")" );
					}

				return null;
			}

			/// <summary>The commas' pieces of what the brackets at open contain.</summary>
			private List<(int, int)> Arguments( int open )
			{
				List<(int, int)> parts = [];
				var start = open + 1;

				for ( var i = start; i <= _match[open]; i++ )
				{
					// Only commas exactly one bracket inside open, and in the same CASE depth,
					// split the arguments; empty arguments are skipped.
					if ( i == _match[open] || _depth[i] == _depth[open] + 1 && _cased[i] == _cased[open] && Sign( i, "," ) )
					{
						if ( i > start )
							parts.Add( ( start, i ) );
						start = i + 1;
					}
				}
				return parts;
			}

			/// <summary>The number of rows the SELECT gives, and the one it starts with - by LIMIT, OFFSET or FETCH.</summary>
			private void Rows()
			{
				( var i, var to ) = _rows;

				long? Number()
				{
					var minus  = Sign( i, "-" );
					var number = minus ? i + 1 : i;

					if ( number >= to || _pieces[number].Part != SqlSyntax.Part.Number || !decimal.TryParse( Lit( number ), NumberStyles.None, CultureInfo.InvariantCulture, out var value ) )
						throw new Unreadable( "How many rows the SELECT gives is not written as a number: the sheet has a box for a number." );

					i = number + 1;
					// A negative count, or one beyond long, gives no number instead of failing;
					// decimal lets big digit strings still be read.
					return minus || value > long.MaxValue ? null : (long) value;
				}

				void Fetch()
				{
					if ( !Word( ++i, "FIRST", "NEXT" ) )
						throw new Unreadable( "FETCH is not followed by FIRST or NEXT." );

					i++;
					_design.Limit = Number();

					if ( !Word( i, "ROW", "ROWS" ) || !Word( i + 1, "ONLY" ) )
						throw new Unreadable( "FETCH does not end with ROWS ONLY: the sheet has no place for anything else there." );

					i += 2;
				}

				void Limit()
				{
					++i;
					// LIMIT ALL sets no limit.
					if ( Word( i, "ALL" ) ) { i++; return; }
					var first = Number();

					if ( Sign( i, "," ) )
					{
						i++;
						// LIMIT a, b is offset a then count b; a negative offset becomes zero.
						_design.Offset = first ?? 0;
						_design.Limit  = Number();
					}
					else
						_design.Limit = first;
				}

				void Offset()
				{
					i++;
					_design.Offset = Number() ?? 0;
					if ( Word( i, "ROW", "ROWS" ) ) i++;
				}

				if ( i >= to )
					return;

				if ( Word( i, "LIMIT" ) )
				{
					Limit();

					if ( i < to && Word( i, "OFFSET" ) )
						Offset();
				}
				else if ( Word( i, "OFFSET" ) )
				{
					Offset();

					if ( i < to && Word( i, "FETCH" ) )
						Fetch();
					else if ( i < to && Word( i, "LIMIT" ) )
						Limit();
				}
				else
					Fetch();

				// Anything left, such as a second FETCH after LIMIT, is refused instead of being
				// dropped.
				if ( i < to )
					throw new Unreadable( "After the number of rows stands " + Shortened( Lit( i ) ) + ", which the sheet has no place for." );
			}
		}

		/// <summary>Whether two names are the same, case aside.</summary>
		private static bool Same( string one, string other ) => one.Equals( other, StringComparison.OrdinalIgnoreCase );
	}
}
