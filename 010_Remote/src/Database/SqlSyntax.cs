namespace Remote.Database;

using Remote.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Reads a piece of SQL, paints it and offers to finish it.</summary>
///
/// <remarks>
/// <para>
/// One scan feeds both jobs. <see cref="Lines"/> cuts the pieces into the tokens of
/// every line, with the colours of <see cref="Token"/>. <see cref="Complete"/> offers
/// what the name at the caret can be and replaces that name with the chosen one. The
/// two follow the same scan so they can not come to disagree about a quote or a comment.
/// </para>
/// <para>
/// The dialect is what changes: <c>\</c> escapes, <c>#</c> comments, double-quoted
/// strings and backticks in MySQL, square brackets in SQL Server and SQLite, and the
/// dollar quotes and <c>$1</c> parameters of PostgreSQL.
/// </para>
/// </remarks>
public static class SqlSyntax
{
	/// <summary>How many offers are kept.</summary>
	private const int Most = 200;

	/// <summary>Walks the text from its first character, every piece with its kind.</summary>
	///
	/// <remarks>
	/// White space is skipped. A comment is one piece, so a <c>'</c> inside it opens
	/// nothing, the same way a quote inside a string does not.
	/// </remarks>
	private static System.Collections.Generic.List<Piece> Scan(string text, DatabaseKind kind)
	{
		var pieces = new System.Collections.Generic.List<Piece>();

		for (var at = 0; at < text.Length; )
		{
			var character = text[at];

			if (char.IsWhiteSpace(character)) { at++; continue; }

			var end = Next (text, at, kind, out var part, out var open);

			if (part is { } some) pieces.Add(new(at, end - at, some, open));

			at = end;
		}

		return pieces;
	}

	/// <summary>The pieces a statement is made of, a comment being none of them.</summary>
	internal static System.Collections.Generic.List<Piece> Pieces(string text, DatabaseKind kind)
		=> Scan(text, kind).FindAll(piece => piece.Part != Part.Comment);
	/// <summary>One piece at <paramref name="at"/>, and where it ends.</summary>
	///
	/// <remarks><c>part</c> is absent for a character that is no piece at all. <c>open</c>
	/// tells that a comment, a string or a quoted name was not closed, a line comment
	/// always counting as open.</remarks>
	private static int Next(string text, int at, DatabaseKind kind, out Part? part, out bool open)
	{
		var mysql   = kind == DatabaseKind.MySql;
		var dollars = kind == DatabaseKind.PostgreSql;
		var tsql    = kind == DatabaseKind.SqlServer;
		var sqlite  = kind == DatabaseKind.Sqlite;

		var character = text[at];
		var peeked = at + 1 < text.Length ? text[at + 1] : '\0';
		open = false;

		if (LineCommentAt (text, at, kind))
		{
			part = Part.Comment;
			open = true;

			// The line break itself is left out of the comment, so the next scan sees it as white
			// space.
			var until = text.IndexOf ('\n', at);

			return until < 0 ? text.Length : until;
		}

		if (BlockCommentAt (text, at))
		{
			part = Part.Comment;

			return BlockEnd (text, at, dollars || tsql, out open);
		}

		switch (character)
		{
			case '\'':  part = Part.Text; return QuoteEnd (text, at, '\'', backslash: mysql, oneLine: false, out open);

			// In the standard this names something and in MySQL it is a string.
			case '"' when !mysql:  part = Part.Quoted; return QuoteEnd (text, at, '"', false, !mysql, out open);
			// In MySQL a double quote opens a string with backslash escapes, painted as a value
			// and never as a name.
			case '"' :             part = Part.Text; return QuoteEnd (text, at, '"', true, false, out open);

			case '`' when mysql || sqlite:  part = Part.Quoted; return QuoteEnd (text, at, '`', false, true, out open);

			case '[' when tsql || sqlite:   part = Part.Quoted; return QuoteEnd (text, at, ']', false, true, out open);

			// A '$' with a digit after it is a positional parameter such as '$1', read before any
			// dollar quote is tried, so '$1' never opens a tag.
			case '$' when (dollars || sqlite) && char.IsAsciiDigit (peeked):  part = Part.Variable;     return Digits (text, at + 1);
			case '$' when sqlite && IsWordStart (peeked, kind): part = Part.Variable; return WordEnd (text, at + 1, kind);
			// Any other '$' on PostgreSQL is tried as a dollar quote; when there is no tag the '$'
			// alone is passed over as no piece, one character on.
			case '$' when dollars:
			{
				var closing = DollarEnd (text, at, out open);

				part = closing > 0 ? Part.Text : null;

				return closing > 0 ? closing : at + 1;
			}

			// '@name' and '@@name' are variables outside PostgreSQL, where '@' is an operator
			// sign. The second '@' needs a word character after it, so '@@' alone is not a
			// variable.
			case '@' when !dollars && (IsWordPart (peeked, kind) || (peeked == '@' && at + 2 < text.Length && IsWordPart (text[at + 2], kind))):
				part = Part.Variable;

				return WordEnd (text, peeked is '@' ? at + 2 : at + 1, kind);

			// The character before the ':' is checked so that the ':' inside '::' never opens a
			// parameter.
			case ':' when IsWordStart (peeked, kind) && (at == 0 || text[at - 1] != ':'):
				part = Part.Variable;  // A named parameter, never the name after a '::' cast ('SELECT d::date').

				return WordEnd (text, at + 1, kind);

			// '?' alone or '?3' is a parameter; on PostgreSQL '?' is an operator sign.
			case '?' when !dollars: part = Part.Variable; return Digits (text, at + 1);

			// A dot in front of a digit opens a number, unless it follows a name.
			case '(' or ')' or ',' or '.' or ';' or '[' or ']' or '{' or '}' when character != '.' || !char.IsAsciiDigit (peeked) || EndsName (text, at):
				part = Part.Sign;

				return at + 1;
		}

		if (char.IsAsciiDigit (character)
			// A dot reaches here only in front of a digit.
			|| character == '.')
		{ part = Part.Number; return NumberEnd (text, at); }

		if (IsWordStart (character, kind))
		{
			var end = WordEnd (text, at, kind);

			// 'N' and 'E' and 'B' and 'X' introduce a literal.
			if (end == at + 1 && end < text.Length && text[end] == '\'' && Introduces (character, kind))
			{ part = Part.Text; return QuoteEnd (text, end, '\'', backslash: mysql || (dollars && character is 'E' or 'e'), oneLine: false, out open); }

			part = Part.Word;

			return end;
		}

		if (IsSign (character, kind))
		{
			var end = at + 1;

			// A run of signs stops before a comment and before a ':' that opens a named
			// parameter.
			while (end < text.Length
				&& IsSign (text[end], kind)
				&& !LineCommentAt (text, end, kind)
				&& !BlockCommentAt (text, end)
				&& (text[end] != ':' || text[end - 1] == ':' || end + 1 >= text.Length || !IsWordStart (text[end + 1], kind)))
			end++;

			part = Part.Sign;

			return end;
		}

		part = null;

		return at + 1;
	}

	private static bool LineCommentAt(string text, int at, DatabaseKind kind)
		=> text[at] == '#'
		? kind == DatabaseKind.MySql
		: text[at] == '-'
			&& at + 1 < text.Length
			// MySQL wants the second dash followed by a space, '5--5' being 10 there.
			&& text[at + 1] == '-'
			&& (kind != DatabaseKind.MySql || at + 2 >= text.Length || char.IsWhiteSpace (text[at + 2]));

	private static bool BlockCommentAt(string text, int at)
		=> text[at] == '/' && at + 1 < text.Length && text[at + 1] == '*';

	/// <summary>Where a block comment closes, at its two signs or at the end of the text.</summary>
	///
	/// <remarks>
	/// A comment that never closes runs to the end of the text and is left open.
	///
	/// <para>
	/// <paramref name="nests"/> is what the two dialects of slash-star differ in, PostgreSQL
	/// and SQL Server counting the depth where MySQL and the standard end at the first.
	/// </para>
	/// </remarks>
	private static int BlockEnd(string text, int at, bool nests, out bool open)
	{
		var depth = 1;

		// The loop stops one short of the end because every test looks at a pair. A lone '*' as
		// the last character leaves the comment open.
		for (var scan = at + 2; scan + 1 < text.Length;)
		{
			if (text[scan] == '*' && text[scan + 1] == '/')
			{
				scan += 2;

				if (--depth is 0) { open = false; return scan; }
			}
			else if (nests && text[scan] == '/' && text[scan + 1] == '*') { depth++; scan += 2; }
			else scan++;
		}

		open = true;

		return text.Length;
	}

	/// <summary>Where a string or a quoted name opened at <paramref name="at"/> closes.</summary>
	///
	/// <remarks>
	/// Doubling the close character is an escape; the backslash escapes are MySQL's. With
	/// <paramref name="oneLine"/> an unclosed quote is cut off at the first line break,
	/// otherwise it runs on to the end of the text.
	/// </remarks>
	private static int QuoteEnd(string text, int at, char close, bool backslash, bool oneLine, out bool open)
	{
		var scan = at + 1;

		while (scan < text.Length)
		{
			var character = text[scan];

			// A backslash skips the next character, whatever it is, so "'a\''" stays one string. A
			// trailing backslash can step past the end, which the Math.Min at the end clamps.
			if (backslash && character == '\\') { scan += 2; continue; }

			if (character == close)
			{
				// A doubled close character is taken as an escaped one, so 'it''s' is one piece of
				// seven characters.
				if (scan + 1 < text.Length && text[scan + 1] == close) { scan += 2; continue; }

				open = false;

				return scan + 1;
			}

			if (oneLine && character == '\n') break;

			scan++;
		}

		open = true;

		// scan can be one past the length after a trailing backslash escape; the clamp keeps the
		// end inside the text.
		return Math.Min (scan, text.Length);
	}

	/// <summary>The end of the dollar quote at <paramref name="at"/>, or zero when it is no quote.</summary>
	private static int DollarEnd(string text, int at, out bool open)
	{
		// '$1' is a reference to an argument, not the end of a quote; the tag runs on until
		// a '$' that closes it, or ends at the first character that is no part of one.
		open = false;

		var end = at + 1;

		while (end < text.Length && (char.IsLetterOrDigit (text[end]) || text[end] == '_')) end++;

		// No '$' closing the tag means this is no dollar quote. Zero is the signal, and it can
		// never be a real end because the end always lies past a '$'.
		if (end >= text.Length || text[end] != '$') return 0;

		// The tag includes both of its dollars, so for '$fn$body$fn$' the tag is '$fn$' and the
		// search for the close starts after it.
		var tag = text.AsSpan (at, end + 1 - at);
		var closing = text.AsSpan (end + 1).IndexOf (tag, StringComparison.Ordinal);

		open = closing < 0;

		// The end is the index just past the closing tag; an unclosed body runs to the end of the
		// text and is marked open.
		return open ? text.Length : end + 1 + closing + tag.Length;
	}

	/// <summary>Where a number starting at <paramref name="at"/> ends.</summary>
	private static int NumberEnd(string text, int at)
	{
		var end = at;

		// A '0x' prefix only skips its two characters; the hex digits are taken up by the
		// letter-and-digit run below.
		if (text[end] == '0' && end + 1 < text.Length && text[end + 1] is 'X' or 'x')
			end += 2;
		else
		{
			end = Digits (text, end);

			// A fraction runs on after the dot.
			if (end < text.Length && text[end] == '.') end = Digits (text, end + 1);

			// An exponent counts only when a digit follows the 'e' and its sign.
			if (end + 1 < text.Length && text[end] is 'E' or 'e')
			{
				// For '1e+5' the skip is 2, so the digit looked at is '5'; '1e' alone or '1e+'
				// leaves the exponent out, and the run below still keeps it in the number.
				var skip = text[end + 1] is '+' or '-' ? 2 : 1;
				var digit = end + skip;

				if (digit < text.Length && char.IsAsciiDigit (text[digit])) end = Digits (text, digit);
			}
		}

		// Letters and digits run on into the number, so '1abc' stays one piece.
		while (end < text.Length && (char.IsLetterOrDigit (text[end]) || text[end] == '_')) end++;

		// A lone '.' before a non-digit never reaches here, but the floor makes sure a number
		// piece is always at least one character, so the scan always moves on.
		return Math.Max (end, at + 1);
	}

	/// <summary>Where a run of digits starting at <paramref name="at"/> ends.</summary>
	private static int Digits(string text, int at)
	{
		while (at < text.Length && char.IsAsciiDigit (text[at])) at++;

		return at;
	}

	/// <summary>Where a word starting at <paramref name="at"/> ends.</summary>
	private static int WordEnd(string text, int at, DatabaseKind kind)
	{
		while (at < text.Length && IsWordPart (text[at], kind)) at++;

		return at;
	}

	private static bool IsWordStart(char c, DatabaseKind kind)
		=> char.IsLetter (c) || c == '_' || (c == '#' && kind == DatabaseKind.SqlServer);
	private static bool IsWordPart(char c, DatabaseKind kind)
		=> char.IsLetterOrDigit (c) || c == '$' || c == '_' || ((c == '#' || c == '@') && kind == DatabaseKind.SqlServer);

	/// <summary>Whether a character is an operator sign, a run of them being one operator such as '<c>&gt;=</c>' or '<c>||</c>'.</summary>
	private static bool IsSign(char c, DatabaseKind kind)
		=> c is '!' or '%' or '&' or '*' or '+' or '-' or '/' or ':' or '<' or '=' or '>' or '^' or '|' or '~'
			|| (c is '?' or '@' or '#' && kind == DatabaseKind.PostgreSql);

	/// <summary>The letters that make a literal of what follows them in a quote of their own.</summary>
	private static bool Introduces(char letter, DatabaseKind kind)
		=> char.ToUpperInvariant (letter) switch
		{
			'X' => true,
			'N' => kind != DatabaseKind.Sqlite,
			'B' => kind is DatabaseKind.MySql or DatabaseKind.PostgreSql,
			'E' => kind == DatabaseKind.PostgreSql,
			_ => false,
		};

	/// <summary><see langword="true"/> when the character before <paramref name="at"/> ends a name, a quoted name or a call.</summary>
	private static bool EndsName(string text, int at)
		=> at > 0 && (char.IsLetterOrDigit (text[at - 1]) || text[at - 1] is '_' or '"' or '$' or ']' or '`' or ')');

	/// <summary><see langword="true"/> when <paramref name="piece"/> is the single sign <paramref name="sign"/>.</summary>
	internal static bool Is(string text, Piece piece, char sign)
		=> piece.Part == Part.Sign && piece.Length == 1 && text[piece.Start] == sign;

	internal static bool IsWord(string text, Piece piece, params ReadOnlySpan<string> words)
	{
		if (piece.Part == Part.Word)
			foreach (var word in words)
				if (text.AsSpan (piece.Start, piece.Length).Equals (word, StringComparison.OrdinalIgnoreCase)) return true;

		return false;
	}

	private static bool Same(string one, string other) => one.Equals (other, StringComparison.OrdinalIgnoreCase);

	/// <summary>Every line of <paramref name="text"/> as the tokens that paint it.</summary>
	///
	/// <returns>One entry per line, from the first to the last, and an empty list for a line
	/// that holds nothing that is painted.</returns>
	/// <remarks>
	/// A token that runs from one line to the next is cut into the pieces of the lines it
	/// covers, one painted on each.
	/// </remarks>
	public static IReadOnlyList<Remote.Scripting.Token>[] Lines(string text, DatabaseKind kind)
	{
		// The starts of the lines, one more than each '\n'. A text ending in a line break gets a
		// last, empty line.
		var starts = new System.Collections.Generic.List<int> { 0 };

		for (var scan = text.IndexOf ('\n'); scan >= 0; scan = text.IndexOf ('\n', scan + 1))
			starts.Add (scan + 1);

		var lines = new System.Collections.Generic.List<Remote.Scripting.Token>[starts.Count];

		for (var i = 0; i < lines.Length; i++) lines[i] = [];

		var words = SqlWords.For (kind);
		var pieces = Scan (text, kind);
		var first = 0;

		for (var i = 0; i < pieces.Count; i++)
		{
			var piece = pieces[i];

			var kindOfToken = piece.Part switch
			{
				Part.Comment => Remote.Scripting.TokenKind.Comment,
				Part.Text    => Remote.Scripting.TokenKind.Value,
				Part.Quoted  => Remote.Scripting.TokenKind.Name,

				Part.Number   => Remote.Scripting.TokenKind.Number,
				Part.Variable => Remote.Scripting.TokenKind.Variable,
				Part.Sign     => Remote.Scripting.TokenKind.Operator,

				_ => WordKind (text, pieces, i, words),
			};

			// A word the dialect marks as Empty gets no token at all.
			if (kindOfToken is Remote.Scripting.TokenKind.Empty) continue;

			// The line the piece starts on, the lines before it having been passed by earlier pieces.
			while (first + 1 < starts.Count && starts[first + 1] <= piece.Start) first++;

			for (var row = first; row < starts.Count && starts[row] < piece.End; row++)
			{
				var from = Math.Max (piece.Start, starts[row]);
				// The end of a row is one before the next start, dropping the '\n'; a '\r' before
				// it stays in the row.
				var to = Math.Min (piece.End, row + 1 < starts.Count ? starts[row + 1] - 1 : text.Length);

				// The line break itself is painted on no line.
				if (to > from) lines[row].Add (new (from - starts[row], to - from, kindOfToken));
			}
		}

		// This copies into an array of the read-only interface so that callers see IReadOnlyList
		// rather than the lists that were filled.
		var painted = new IReadOnlyList<Remote.Scripting.Token>[lines.Length];

		System.Array.Copy (lines, painted, lines.Length);

		return painted;
	}

	private static Remote.Scripting.TokenKind WordKind(string text, System.Collections.Generic.List<Piece> pieces, int index, SqlWords words)
	{
		var piece = pieces[index];

		// A word that touches a dot, as in 's.t', is a name part and is never painted as a keyword
		// or function.
		if (piece.Start > 0 && text[piece.Start - 1] == '.' || piece.End < text.Length && text[piece.End] == '.') return Remote.Scripting.TokenKind.Text;

		var span = text.AsSpan (piece.Start, piece.Length);

		// An '(' leaves room between itself and the name in front of it, so the space is
		// skipped before the brace is asked for.
		if (words.IsFunction (span))
		{
			var after = piece.End;

			while (after < text.Length && (text[after] is '\t' or ' ')) after++;

			if (after < text.Length && text[after] == '(') return Remote.Scripting.TokenKind.Program;
		}

		return words.IsKeyword (span) ? Remote.Scripting.TokenKind.Keyword : Remote.Scripting.TokenKind.Text;
	}

	// ------------------------------------------------------------------
	//  The statement at the caret
	// ------------------------------------------------------------------

	/// <summary>The statement the caret is in, as a start and a length.</summary>
	///
	/// <remarks>
	/// A statement is what ends at a <c>;</c>. The caret belongs to the last statement that
	/// begins before it, or to the one after that when a line break stands between the
	/// caret and the end of the statement.
	/// </remarks>
	public static (int Start, int Length) StatementAt(string text, int caret, DatabaseKind kind)
	{
		caret = Math.Clamp (caret, 0, text.Length);

		var statements = Split (text, kind);

		if (statements.Count is 0) return (0, 0);

		// No statement begins at or before a caret in leading space, so -1 becomes the first
		// statement.
		var which = statements.FindLastIndex (statement => statement.Start <= caret);
		which = Math.Max (which, 0);

		var end = statements[which].Ended;

		// A caret past the ';' on the same line stays with the statement it ends. Once a line
		// break lies between them, the next statement is taken, if there is one.
		if (caret > end && which + 1 < statements.Count && text.AsSpan (end, caret - end).Contains ('\n'))
		which++;

		return (statements[which].Start, statements[which].End - statements[which].Start);
	}

	/// <summary>Every statement of <paramref name="text"/>, in order and without their <c>;</c>.</summary>
	///
	/// <remarks>
	/// Empty statements between two <c>;</c> are left out.
	/// </remarks>
	public static IReadOnlyList<string> Statements(string text, DatabaseKind kind)
	{
		List<string> statements = [];

		statements.AddRange (Split (text, kind).Select (statement => text[statement.Start..statement.End]));

		// The list is wrapped so that callers get only the read-only view.
		return new System.Collections.ObjectModel.ReadOnlyCollection<string> (statements);
	}

	/// <summary>Every statement of <paramref name="text"/> with where it begins and where what is said of it ends.</summary>
	///
	/// <remarks>
	/// <c>Start</c> and <c>End</c> bound the first and the last piece of a statement, comments
	/// left out, and <c>Ended</c> is where its <c>;</c> stands or the end of the text.
	/// </remarks>
	private static System.Collections.Generic.List<(int Start, int End, int Ended)> Split(string text, DatabaseKind kind)
	{
		var statements = new System.Collections.Generic.List<(int Start, int End, int Ended)>();

		var first = -1;
		var last = -1;

		foreach (var piece in Scan (text, kind))
		{
			// Comments are left out, so Start and End never take in a leading or trailing comment.
			if (piece.Part is Part.Comment) continue;

			if (Is (text, piece, ';'))
			{
				// A ';' with nothing before it since the last one, as in ';;', adds nothing.
				if (first >= 0) statements.Add ((first, last, piece.Start));
				first = -1;

				continue;
			}

			first = first < 0 ? piece.Start : first;
			last = piece.End;
		}

		if (first >= 0) statements.Add ((first, last, text.Length));

		return statements;
	}

	// ------------------------------------------------------------------
	//  Completion
	// ------------------------------------------------------------------

	/// <summary>What the name at the caret can be finished as, <see langword="null"/> when nothing fits.</summary>
	///
	/// <remarks>
	/// After '<c>name.</c>' it offers the columns of the table or alias so named, or the
	/// tables of the schema or database so named. Anywhere else it offers what the place in
	/// the statement allows: tables after <c>FROM</c> and <c>JOIN</c>, the columns and
	/// aliases of the tables the statement reads, and the dialect's words.
	///
	/// <para>
	/// <paramref name="asked"/> tells that the list was asked for rather than opened by a
	/// keystroke, so it is offered even where nothing is typed yet.
	/// </para>
	/// </remarks>
	public static Remote.Scripting.Completions? Complete(string text, int caret, bool asked, DatabaseKind kind, ISqlCatalog? catalog = null)
	{
		caret = Math.Clamp (caret, 0, text.Length);

		var pieces = Scan (text, kind);

		// The piece the caret is in or at the end of.
		var token = pieces.FindIndex (piece => piece.Start < caret && caret <= piece.End);
		var quote = '\0';
		var typed = "";
		var closed = false;

		if (token >= 0)
		{
			var here = pieces[token];
			// An open piece counts as being inside even at its end, since typing there still goes
			// into it.
			var inside = caret < here.End || here.Open;

			// Inside a number, a parameter, a comment or a string there is nothing to complete.
			if (here.Part is Part.Number or Part.Variable || (here.Part is Part.Comment or Part.Text && inside)) return null;

			if (here.Part == Part.Word) typed = text[here.Start..caret];

			// An open quoted name is cut at the caret, and what follows it is read again as
			// pieces of its own.
			else if (here.Part == Part.Quoted && inside)
			{
				// In a closed quoted name only a caret right before the closing quote completes;
				// anywhere further in, nothing is offered.
				if (!here.Open && caret < here.End - 1) return null;

				quote = text[here.Start];
				typed = text[(here.Start + 1)..caret];
				closed = !here.Open;

				if (here.Open && caret < here.End)
				{
					// The open quote swallowed the rest of the text. It is cut at the caret and
					// the rest is scanned again, so that the tables and clauses after it are still
					// read.
					pieces[token] = here with { Length = caret - here.Start };
					pieces.InsertRange (token + 1, Scan (text[caret..here.End], kind).Select (rest => rest with { Start = rest.Start + caret }));
				}
			}
		}

		// The replaced range starts at the opening quote when there is one, so the quote is
		// written again with the choice.
		var start = caret - typed.Length - (quote is '\0' ? 0 : 1);

		// The statement's own pieces, limited to before its last one where that is not before the caret, and to its first where the caret is in it.
		var dot = pieces.FindLastIndex (piece => piece.End <= start);
		var first = 0;
		var last = pieces.Count;

		for (var scan = 0; scan < pieces.Count; scan++)
		{
			if (!Is (text, pieces[scan], ';')) continue;

			// The first ';' after that piece ends the statement, and every ';' before it moves the
			// start past itself.
			if (scan > dot) { last = scan; break; }

			first = scan + 1;
		}

		var words = SqlWords.For (kind);
		var read = pieces.GetRange (first, last - first).FindAll (piece => piece.Part != Part.Comment);
		// The sources come from the whole statement, so tables named after the caret count too;
		// the place from this call is overwritten below.
		var sources = Read (text, read, words, out var place);

		List<Choice>? choices;

		// Only a dot touching the name counts, so 't .c' is not taken as qualified.
		if (dot >= 0 && pieces[dot].End == start && Is (text, pieces[dot], '.'))
			choices = AfterDot (Qualifier (text, pieces, dot), sources, kind, catalog);
		else
		{
			if (typed.Length is 0 && !asked) return null;

			// Only what comes before the name tells the place it stands at.
			var newest = read.FindAll (piece => piece.End <= start);
			// The place is read again from the pieces before the name alone; the whole statement
			// would give the place at its end.
			Read (text, newest, words, out place);

			// Right after a table only a word of two letters or more is completed unasked.
			if (!asked && place is Place.AfterTable && typed.Length < 2) return null;

			choices = Anywhere (text, newest, place, sources, words, kind, catalog, quote is not '\0');
		}

		if (choices is null) return null;

		var matching = choices.FindAll (choice => choice.Name.StartsWith (typed, StringComparison.OrdinalIgnoreCase));

		// Anywhere else in the name, after everything that begins with it, so the name that was mistyped is found too.
		if (typed.Length > 0) matching.AddRange (choices.Where (choice => choice.Sort < Sort.Keyword && choice.Name.IndexOf (typed, StringComparison.OrdinalIgnoreCase) > 0));

		var seen = new System.Collections.Generic.HashSet<(Sort, string, string)>();

		// A choice is dropped when its kind, its name and its schema, ignoring case, have been
		// seen before. The first stays, so prefix matches keep their place ahead of the contains
		// matches.
		matching.RemoveAll (choice => !seen.Add ((choice.Sort, choice.Name.ToUpperInvariant(), (choice.Schema ?? "").ToUpperInvariant())));

		// Unasked, nothing is offered when every choice is what is already typed.
		if (matching.Count is 0 || (!asked && matching.TrueForAll (choice => Same (choice.Name, typed)))) return null;

		// Typing only in lower case gets keywords and functions in lower case; mixed or upper
		// typing keeps the catalogue's case.
		var lower = typed.Any (char.IsLower) && !typed.Any (char.IsUpper);
		var dialect = SqlDialect.For (kind);

		// A name is quoted the way the typed quote opened it, or the dialect's way when it needs quotes.
		string quoted (string name) => quote is '\0' ? NeedsQuotes (name, kind, words) ? dialect.Quote (name) : name : Wrap (name, quote);

		string insert (Choice choice)
		{
			if (choice.Sort == Sort.Keyword) return lower ? choice.Name.ToLowerInvariant() : choice.Name;

			if (choice.Sort == Sort.Function) return (lower ? choice.Name.ToLowerInvariant() : choice.Name) + "(";

			// A non-default schema is put before the name, each part quoted on its own.
			var included = choice.Schema is { } schema ? quoted (schema) + "." : "";
			var name = included + quoted (choice.Name);

			// The closing quote is already in the text and is not repeated.
			return closed ? name[..^1] : name;
		}

		return new Remote.Scripting.Completions (start, caret - start,
			new System.Collections.ObjectModel.ReadOnlyCollection<Remote.Scripting.Completion> ([.. matching.Take (Most).Select (choice => new Remote.Scripting.Completion (choice.Name, insert (choice), choice.Form, choice.Says))]));
	}

	/// <summary>The names of a path before the '<c>.</c>' at <paramref name="dot"/>, first to last.</summary>
	private static System.Collections.Generic.List<string> Qualifier(string text, System.Collections.Generic.List<Piece> pieces, int dot)
	{
		var path = new System.Collections.Generic.List<string>();

		// The walk goes back two pieces at a time over name, dot, name, and each pair must touch,
		// so 'a . b.' gives only 'b'.
		for (var at = dot - 1; at >= 0 && IsName (pieces[at]) && pieces[at].End == pieces[at + 1].Start; at -= 2)
		{
			path.Insert (0, Name (text, pieces[at]));

			if (at == 0 || !Is (text, pieces[at - 1], '.') || pieces[at - 1].End != pieces[at].Start) break;
		}

		return path;
	}

	internal static bool IsName(Piece piece)
		=> piece.Part == Part.Word || (piece.Part == Part.Quoted && !piece.Open);

	/// <summary>The word a piece names, without the quotes and with the doubled ones unwrapped.</summary>
	///
	/// <remarks>
	/// A bracket closes with '<c>]</c>', every other quote with itself.
	/// </remarks>
	internal static string Name(string text, Piece piece)
	{
		if (piece.Part != Part.Quoted) return text[piece.Start..(piece.Start + piece.Length)];

		var close = text[piece.Start] is '[' ? ']' : text[piece.Start];

		// An open quote has no close character to strip, so only the opener is left out of the
		// length.
		return text.Substring (piece.Start + 1, piece.Length - (piece.Open ? 1 : 2)).Replace (new string (close, 2), close.ToString());
	}

	private static string Wrap(string name, char quote)
	{
		var close = quote is '[' ? ']' : quote;

		return quote + name.Replace (close.ToString(), new string (close, 2)) + close;
	}

	/// <summary>Whether a word must be wrapped to be read as itself at that place in the text.</summary>
	///
	/// <remarks>
	/// PostgreSQL folds an unquoted name to lower case, so a name with a capital letter is
	/// quoted there.
	/// </remarks>
	private static bool NeedsQuotes(string name, DatabaseKind kind, SqlWords words)
		=> name.Length is 0
			|| !(char.IsAsciiLetter (name[0]) || name[0] == '_')
			|| !name.All (c => char.IsAsciiLetterOrDigit (c) || c == '_')
			|| words.IsReserved (name.AsSpan())
			|| (kind == DatabaseKind.PostgreSql && name.Any (char.IsAsciiLetterUpper));

	/// <summary>The tables the statement reads from, and the place the caret is at.</summary>
	///
	/// <remarks>One forward pass.</remarks>
	private static System.Collections.Generic.List<Source> Read(string text, System.Collections.Generic.List<Piece> pieces, SqlWords words, out Place place)
	{
		var sources = new System.Collections.Generic.List<Source>();
		place = Place.Anything;

		// One entry per open '('. It is true once a SELECT is seen inside, so a FROM there names
		// tables, while in 'EXTRACT(x FROM d)' it does not.
		var inside = new System.Collections.Generic.Stack<bool>();

		for (var i = 0; i < pieces.Count; i++)
		{
			var piece = pieces[i];
			// The place is reset on each piece, so it tells what follows the last piece read;
			// Tables sets it when a list ends the pieces.
			place = Place.Anything;

			if (Is (text, piece, '(')) { inside.Push (false); continue; }

			if (Is (text, piece, ')') && inside.Count > 0) { inside.Pop(); continue; }

			// A SELECT inside a '(' makes it a subquery, whose FROM names tables.
			if (IsWord (text, piece, "SELECT") && inside.Count > 0) { inside.Pop(); inside.Push (true); continue; }

			// Outside any parenthesis FROM always counts, because the stack is empty.
			if (!Names (text, pieces, i, inside.Count is 0 || inside.Peek())) continue;

			// After TABLE or VIEW a following word is never taken for an alias.
			var table = !IsWord (text, piece, "TABLE", "VIEW");

			// Words such as 'IF NOT EXISTS' and 'ONLY' between the keyword and the name are passed
			// over.
			while (++i < pieces.Count && IsWord (text, pieces[i], "IF", "NOT", "EXISTS", "ONLY")) { }

			// Less one, because the loop's i++ steps onto the piece that ended the list.
			i = Tables (text, pieces, i, words, table, sources, out place) - 1;
		}

		return sources;
	}

	/// <summary>Whether the word at <paramref name="index"/> says a table follows it, <paramref name="select"/> being whether the parenthesis it stands in, if any, holds a query.</summary>
	private static bool Names(string text, System.Collections.Generic.List<Piece> pieces, int index, bool select)
	{
		var word = pieces[index];

		if (IsWord (text, word, "JOIN", "STRAIGHT_JOIN", "INTO", "TABLE", "VIEW", "DESCRIBE", "TRUNCATE", "REFERENCES")) return true;

		// A FROM counts only where a query is read, and not in 'IS DISTINCT FROM'.
		if (IsWord (text, word, "FROM")) return select && (index is 0 || !IsWord (text, pieces[index - 1], "DISTINCT"));

		// 'ON DUPLICATE KEY UPDATE', 'FOR UPDATE', 'DO UPDATE' and 'ON UPDATE' name no table.
		if (IsWord (text, word, "UPDATE")) return index is 0 || !IsWord (text, pieces[index - 1], "KEY", "FOR", "DO", "ON");

		// DESC names a table only as the first word, never as a sort order.
		if (IsWord (text, word, "DESC")) return index is 0;

		// An ON names a table in 'CREATE INDEX ... ON t' or 'DROP ... ON t', but not once a SELECT
		// or JOIN has come before it.
		return IsWord (text, word, "ON") && IsWord (text, pieces[0], "CREATE", "DROP") && !pieces.Take (index).Any (earlier => IsWord (text, earlier, "SELECT", "JOIN"));
	}

	/// <summary>Reads the tables listed from <paramref name="i"/> on, each with its alias, and returns where the list ends.</summary>
	///
	/// <remarks>
	/// The tables of a list separated by commas are read one after another, and the place
	/// moves on with each. A reserved word is never a name, and stops the list.
	/// </remarks>
	private static int Tables(string text, System.Collections.Generic.List<Piece> pieces, int i, SqlWords words, bool aliased, System.Collections.Generic.List<Source> sources, out Place place)
	{
		while (true)
		{
			place = Place.Table;

			// The place stays Table when the list ends here, so a caret right after FROM or a
			// comma gets tables.
			if (i >= pieces.Count || !IsName (pieces[i]) || (pieces[i].Part == Part.Word && words.IsReserved (text.AsSpan (pieces[i].Start, pieces[i].Length)))) return i;

			List<string> path = [Name (text, pieces[i++])];

			for (; i + 1 < pieces.Count && Is (text, pieces[i], '.') && IsName (pieces[i + 1]); i += 2) path.Add (Name (text, pieces[i + 1]));

			place = Place.AfterTable;
			string? alias = null;
			var explicitly = aliased && i < pieces.Count && IsWord (text, pieces[i], "AS");

			// After 'AS' with nothing else, the place is Alias, and nothing is offered.
			if (explicitly) { i++; place = Place.Alias; }

			// Without 'AS' a keyword is no alias, it begins the next clause.
			if (aliased && i < pieces.Count && IsName (pieces[i]) && (explicitly || pieces[i].Part == Part.Quoted || !words.IsKeyword (text.AsSpan (pieces[i].Start, pieces[i].Length))))
			{
				alias = Name (text, pieces[i]);
				place = Place.AfterTable;
				i++;
			}

			sources.Add (new (path, alias));

			// A comma goes on to the next table; anything else ends the list.
			if (i >= pieces.Count || !Is (text, pieces[i], ',')) return i;

			i++;
		}
	}

	/// <summary>The table of <paramref name="tables"/> that <paramref name="path"/> names,
	/// <paramref name="kind"/> telling which schema is the default one.</summary>
	///
	/// <remarks>
	/// The last name is the table and the one before it, where there is one, its schema or
	/// database. A match in the same case and a table outside any named schema rank first.
	/// </remarks>
	internal static TableEntry? Find(IReadOnlyList<TableEntry> tables, IReadOnlyList<string> path, DatabaseKind kind)
	{
		TableEntry? found = null;
		var rank = -1;

		foreach (var table in tables)
		{
			if (!Same (table.Path.Name, path[^1])) continue;

			// With a qualifier, only tables in that schema or database are kept.
			if (path.Count > 1 && !IsIn (table, path[^2])) continue;

			// Worth 0 to 3: an exact-case name gives 2 and the default schema gives 1. A tie keeps
			// the first found.
			var score = (table.Path.Name == path[^1] ? 2 : 0) + (Qualified (table, kind) ? 0 : 1);

			if (score > rank) { rank = score; found = table; }
		}

		return found;
	}

	/// <summary>Whether <paramref name="table"/> lies in the schema, or without one the database, called <paramref name="name"/>.</summary>
	private static bool IsIn(TableEntry table, string name)
		=> Same (table.Path.Schema.Length > 0 ? table.Path.Schema : table.Path.Database, name);

	/// <summary>Whether a table lies in a schema other than the default one, '<c>dbo</c>' on SQL Server and '<c>public</c>' elsewhere.</summary>
	private static bool Qualified(TableEntry table, DatabaseKind kind)
		=> table.Path.Schema.Length > 0 && !Same (table.Path.Schema, kind is DatabaseKind.SqlServer ? "dbo" : "public");

	/// <summary>Columns and table picks after a '<c>name.</c>' in <paramref name="path"/>.</summary>
	///
	/// <remarks>
	/// A single name is looked up as an alias the statement gives first, then as a table it
	/// reads, then as a table of the catalogue; the columns of the table found are offered.
	/// Where no table is found the name is taken for a schema or a database, and its tables
	/// are offered.
	/// </remarks>
	private static System.Collections.Generic.List<Choice>? AfterDot(System.Collections.Generic.List<string> path, System.Collections.Generic.List<Source> sources, DatabaseKind kind, ISqlCatalog? catalog)
	{
		// Without a catalogue or its tables there is nothing to offer after a dot.
		if (path.Count is 0 || catalog?.Tables is not { } tables) return null;

		// A single name is first taken for an alias the statement gives a table.
		var named = path.Count is 1 ? sources.Find (source => source.Alias is { } alias && Same (alias, path[0])) : null;

		var qualified = named is not null ? Find (tables, named.Path, kind) : null;

		// An alias whose table is not in the catalogue offers nothing, rather than falling back to
		// a schema of that name.
		if (named is not null && qualified is null) return null;

		// Then for a table the statement reads without an alias.
		if (qualified is null && path.Count is 1)
		{
			var alone = sources.Find (source => source.Alias is null && Same (source.Path[^1], path[0]));

			qualified = alone is null ? null : Find (tables, alone.Path, kind);
		}

		qualified ??= Find (tables, path, kind);

		if (qualified is not null)
		{
			// A table with no known columns offers nothing.
			if (catalog.Columns (qualified.Path) is not { } columns) return null;

			return [.. columns.Select (column => Column (column, qualified))];
		}

		// Otherwise the name is a schema or a database, and its tables are offered.
		return tables.Where (entry => IsIn (entry, path[^1])).Select (entry => Table (entry, kind, bare: true)).ToList();
	}

	/// <summary>What is offered where no dot stands before the name: tables, columns, aliases and the dialect's words.</summary>
	private static System.Collections.Generic.List<Choice>? Anywhere(string text, System.Collections.Generic.List<Piece> read, Place place, System.Collections.Generic.List<Source> sources, SqlWords words, DatabaseKind kind, ISqlCatalog? catalog, bool named)
	{
		List<Choice> choices = [];
		var tables = catalog?.Tables ?? [];
		var last = read.Count > 0 ? read[^1] : default;
		// After 'AS' in a select list an alias is being written, so no columns or functions are
		// offered.
		var afterAs = place is Place.Anything && IsWord (text, last, "AS");

		// Where an alias is being written nothing is offered.
		if (place is Place.Alias) return null;

		// After USE or DATABASE the databases of the server are offered.
		if (IsWord (text, last, "USE", "DATABASE")) { choices.AddRange (catalog?.Databases?.Select (database => new Choice (Sort.Database, database, "database", "A database of the server")) ?? []); return choices; }

		if (place is Place.Table)
		{
			choices.AddRange (tables.Select (table => Table (table, kind, bare: false)));

			var offered = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Each schema once, beside the tables.
			choices.AddRange (tables.Select (table => table.Path.Schema).Where (schema => schema.Length > 0 && offered.Add (schema)).Select (schema => new Choice (Sort.Schema, schema, "schema", "A schema of the database")));
		}
		else if (place is Place.Anything && !afterAs && catalog is not null)
		{
			// Every table of the sources is offered its columns, and every renamed one the name it is given.
			var took = new System.Collections.Generic.HashSet<TablePath>();

			foreach (var source in sources)
			{
				// A table read twice offers its columns once.
				if (Find (tables, source.Path, kind) is not { } table || !took.Add (table.Path)) continue;

				if (catalog.Columns (table.Path) is { } columns)
					choices.AddRange (columns.Select (column => Column (column, table)));
			}

			choices.AddRange (sources.Where (source => source.Alias is not null).Select (source => new Choice (Sort.Alias, source.Alias!, "alias of " + source.Path[^1], "The name this statement gives " + string.Join ('.', source.Path))));

			choices.AddRange (tables.Select (table => Table (table, kind, bare: false)));
		}

		// Inside a typed quote only names fit, so keywords and functions are left out.
		if (named) return choices;

		var functions = place is Place.Table || (place is Place.Anything && !afterAs);

		// The dialect's keywords, and its functions where a value or a table may stand.
		choices.AddRange (words.Offered.Where (word => functions || !word.Function)
			.Select (word => word.Function
				? new Choice (Sort.Function, word.Word, "function", "")
				: new Choice (Sort.Keyword, word.Word, "keyword", "")));

		return choices;
	}

	/// <summary>The choice a column is offered as.</summary>
	private static Choice Column(ColumnDefinition column, TableEntry table)
	{
		// A nullable column adds nothing; an empty native type is dropped, so no ', ' stands
		// alone.
		var facts = new[] { column.NativeType, column.Nullable ? "" : "NOT NULL" }.Where (fact => fact.Length > 0).ToArray();

		return new (Sort.Column, column.Name, column.NativeType,
			"Column of " + table.Path.Name + (facts.Length > 0
				? ": " + string.Join (", ", facts)
				: ""));
	}

	/// <summary>The choice a table is offered as, with its schema when that is not the default one and <paramref name="bare"/> is not set.</summary>
	private static Choice Table(TableEntry table, DatabaseKind kind, bool bare)
	{
		var kindOfTable = table.IsView ? "view" : "table";

		return new (Sort.Table, table.Path.Name, kindOfTable + (table.Path.Schema.Length > 0 ? " in " + table.Path.Schema : ""),
			"A " + kindOfTable + " of the database", bare || !Qualified (table, kind) ? null : table.Path.Schema);
	}

	/// <summary>One piece of the text, from <see cref="Start"/> for <see cref="Length"/> characters.</summary>
	internal readonly record struct Piece(int Start, int Length, Part Part, bool Open = false)
	{
		/// <summary>Where the piece ends.</summary>
		public int End => Start + Length;
	}

	/// <summary>What a piece of the text is.</summary>
	internal enum Part
	{
		/// <summary>A '<c>--</c>' or '<c>/* */</c>' comment, counting nested ones on PostgreSQL and SQL Server.</summary>
		Comment,

		/// <summary>A <c>'string'</c>, plain, <c>E'\t'</c> on PostgreSQL and <c>X'0A'</c> or <c>N'x'</c> elsewhere.</summary>
		Text,

		/// <summary>A quoted name, in double quotes, backticks or brackets.</summary>
		Quoted,

		/// <summary>A number, a hex one as well.</summary>
		Number,

		/// <summary>A word, which the dialect may call a keyword, a function or no word at all.</summary>
		Word,

		/// <summary>A bound variable or parameter: <c>$1</c>, <c>$name</c>, <c>@name</c>, <c>:name</c> or <c>?1</c>.</summary>
		Variable,

		/// <summary>A run of operator signs, or a single bracket, comma, dot or semicolon.</summary>
		Sign,
	}

	/// <summary>Where a word falls in the reading of the statement.</summary>
	private enum Place { Anything, Table, AfterTable, Alias, }

	/// <summary>What kind of thing a choice is said to be.</summary>
	private enum Sort { Column, Alias, Table, Schema, Database, Keyword, Function, }

	/// <summary>A table a statement reads, by the path of names it was written with, and its alias.</summary>
	private sealed record Source(System.Collections.Generic.IReadOnlyList<string> Path, string? Alias);

	/// <summary>One thing a name can be finished as.</summary>
	private sealed record Choice(Sort Sort, string Name, string Form, string Says, string? Schema = null);
}
