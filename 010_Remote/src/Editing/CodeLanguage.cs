/*
 * Describes each editor language, which includes its comment markers, the openers that deepen
 * indentation, its completion words and a way to colour text line by line, and chooses a language
 * for a file. The static constructor builds the fixed set of instances from shared rule tables.
 * Each instance gets either its own scanner factory or a CodeScanner that the constructor wraps
 * around its Rules, and the constructor then fills the name, extension and interpreter lookups
 * that Detect reads. Colour creates one scanner per call and feeds it the lines in order, so
 * anything left open at the end of one line carries into the next. Detect tries, in turn, the
 * exact file name, role-style names, the extension with backup suffixes removed, a shebang, the
 * leading characters, the directory and finally the shape of the content, and falls back to Plain.
 */
using Remote.Database;
using Remote.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Remote.Editing {
    /// The supported source languages. Colouring works a line at a time with
    /// a small state carried between lines.
    public sealed partial class CodeLanguage
    {
        /// <summary>
        /// Factory for a fresh scanner, called once per Colour call so no scanning state survives
        /// from one colouring to the next; null means lines are painted with nothing.
        /// </summary>
        private readonly Func<Scanner> _scanner;
        /// <summary>
        /// Null for languages that have a dedicated scanner (INI, YAML, TOML, XML, HTML, CSS,
        /// Markdown, Diff) and for Plain and SQL, which makes IgnoreCase false and Words empty for
        /// them.
        /// </summary>
        private readonly Rules _rules;
        /// <summary>
        /// Cache behind Words, null until the first read.
        /// </summary>
        private string[] _words;

        /// <summary>
        /// Only the static constructor calls this. Explicit arguments win and anything left out is
        /// derived from the rules when there are any.
        /// </summary>
        private CodeLanguage(string name, Func<Scanner> scanner, Rules rules = null, string lineComment = "", (string, string)? blockComment = null, string[] deepens = null)
        {
            Name = name;
            _rules = rules;
            // Shell passes no scanner but has ShellRules, so it gets a CodeScanner over them;
            // Plain passes neither and ends with a null factory.
            _scanner = scanner ?? (rules == null ? null : () => new CodeScanner(rules));
            // Python takes "#" from its rules. Batch's first rule entry is "::", but it passes
            // "rem" explicitly, so that wins. INI passes "#" without rules, and XML passes ""
            // without rules, which leaves it with no line comment.
            LineComment = lineComment.Length > 0 ? lineComment : rules?.LineComments.FirstOrDefault()?.Trim() ?? "";
            // Ruby takes ("=begin", "=end") from its rules; Shell has no block comments in its
            // rules and so gets null.
            BlockComment = blockComment ?? (rules != null && rules.BlockComments.Length > 0 ? rules.BlockComments[0] : null);
            // Only null falls back to the three brackets; an empty array, as INI and Dockerfile
            // pass, means nothing deepens.
            Deepens = deepens ?? ["{", "[", "("];
        }

        /// <summary>
        /// The display name, which is also what Named compares against and what ToString returns.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Empty when there is no line form, as for XML, HTML, CSS and Markdown.
        /// </summary>
        public string LineComment { get; }

        /// The block comment as its opening and closing markers, so a comment can
        /// be wrapped in them or a selection of whole lines opened and closed.
        /// Null when the language has no block form.
        public (string Open, string Close)? BlockComment { get; }

        /// The openers that deepen a block's indentation, for Enter-after-brace.
        /// The default is the three brackets; dialects whose blocks open after a
        /// word rather than a bracket say so.
        public IReadOnlyList<string> Deepens { get; }

        /// Whether the language treats the case of its keywords as insignificant.
        public bool IgnoreCase => _rules?.IgnoreCase ?? false;

        /// The words word completion offers for this language: its keywords and
        /// its builtins. Built once, with duplicates removed.
        public IReadOnlyList<string> Words => _words ??= _rules == null
            ? []
            : _rules.KeywordSet.Concat(_rules.BuiltinSet).Distinct(StringComparer.Ordinal).Order(StringComparer.OrdinalIgnoreCase).ToArray();

        /// The colours to paint each line of the text with, scanning them
        /// together because a comment or a string may be left open at the end of
        /// one line and run to the next.
        public IReadOnlyList<Token>[] Colour(string text, string[] lines)
        {
            // SQL is read as a whole by the query highlighter, in the MySQL dialect.
            if (this == Sql) return SqlSyntax.Lines(text, DatabaseKind.MySql);

            // One entry per input line, at the same index as the line it colours.
            var coloured = new IReadOnlyList<Token>[lines.Length];

            // A language without a scanner paints every line with nothing.
            if (_scanner == null)
            {
                // Every slot shares one empty array rather than allocating per line.
                Array.Fill(coloured, Array.Empty<Token>());
                return coloured;
            }

            // One scanner is used for the whole document, so its carried state only flows forward
            // through this loop.
            var scan = _scanner();
            // A single sink is reused for every line, and its collected tokens are handed over
            // line by line.
            var line = new Sink();

            for (var i = 0; i < lines.Length; i++)
            {
                // An overlong line is left uncoloured rather than scanned.
                if (lines[i].Length > MaximumLine) { coloured[i] = Array.Empty<Token>(); continue; }

                // Skipped overlong lines never reach the scanner, so the line after one starts in
                // whatever state the line before it left.
                scan.Line(lines[i], line);
                // A line that produced no tokens gets an empty collection instead of taking from
                // the sink.
                coloured[i] = line.Tokens.Count > 0 ? line.Take() : [];
            }

            return coloured;
        }

        /// <summary>
        /// Lets a list or drop-down show the language by its display name.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// The language Detect falls back to when nothing matches; it has no scanner, no comment
        /// markers and no completion words.
        /// </summary>
        public static CodeLanguage Plain { get; }
        public static CodeLanguage Shell { get; }
        public static CodeLanguage Php { get; }
        public static CodeLanguage Ini { get; }
        public static CodeLanguage Conf { get; }
        public static CodeLanguage Json { get; }
        public static CodeLanguage Yaml { get; }
        public static CodeLanguage Toml { get; }
        public static CodeLanguage Xml { get; }
        public static CodeLanguage Html { get; }
        public static CodeLanguage Css { get; }
        public static CodeLanguage JavaScript { get; }
        public static CodeLanguage Python { get; }
        public static CodeLanguage Perl { get; }
        public static CodeLanguage Ruby { get; }
        public static CodeLanguage Lua { get; }
        /// <summary>
        /// Has neither a scanner nor rules; Colour sends it to the SQL highlighter before the
        /// null-scanner branch could paint it blank.
        /// </summary>
        public static CodeLanguage Sql { get; }
        public static CodeLanguage Dockerfile { get; }
        public static CodeLanguage Makefile { get; }
        public static CodeLanguage Markdown { get; }
        public static CodeLanguage Diff { get; }
        public static CodeLanguage PowerShell { get; }
        public static CodeLanguage Batch { get; }
        public static CodeLanguage C { get; }
        public static CodeLanguage CSharp { get; }
        public static CodeLanguage Java { get; }
        public static CodeLanguage Go { get; }
        public static CodeLanguage Rust { get; }

        /// <summary>
        /// Every language in a fixed order; Named returns the first whose name matches.
        /// </summary>
        public static IReadOnlyList<CodeLanguage> All { get; }

        /// <summary>
        /// Matches the display name ignoring case, so "c#" finds CSharp while "c" finds nothing
        /// because C's name is "C / C++"; an unknown name gives null.
        /// </summary>
        public static CodeLanguage Named(string name) =>
            All.FirstOrDefault(language => language.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// A section header like "[mysqld]".
        [GeneratedRegex(@"^\s*\[[^\]]+\]\s*$", RegexOptions.Multiline)]
        private static partial Regex Section();

        /// <summary>
        /// A line that starts with a key made of word characters, dots or hyphens followed by '='.
        /// For example, "innodb.buffer-size = 1G" matches, while "listen 80;" does not, and neither
        /// does "# key = v", because '#' is not in the key's class.
        /// </summary>
        [GeneratedRegex(@"^\s*[\w.-]+\s*=", RegexOptions.Multiline)]
        private static partial Regex Setting();

        /// Chooses the language by name, extension and then content, because
        /// configuration files on a server often have no extension at all.
        public static CodeLanguage Detect(string path, string text = "")
        {
            // Backslashes become slashes so a Windows-style path splits on its last segment and
            // the directory checks below still find their folders.
            var unix = path.Replace('\\', '/');
            // The last path segment, lowercased; every key in ByName and ByExtension is lowercase
            // for this reason, since both compare ordinally.
            var name = unix[(unix.LastIndexOf('/') + 1)..].ToLowerInvariant();
            // Content checks look only at the first 8000 characters, so a large file costs no more
            // to classify than a small one.
            var head = text.Length > 8000 ? text[..8000] : text;

            // Exact names come before extensions, so a file called "config" is Conf while
            // "web.config" reaches the extension table and is XML.
            if (ByName.TryGetValue(name, out var exact)) return exact;

            // Files named by their role: .env.local is INI, Dockerfile.dev is a
            // Dockerfile.
            if (name.StartsWith("dockerfile.", StringComparison.Ordinal)) return Dockerfile;
            // A name starting ".env." resolves to INI here.
            if (name.StartsWith(".env.", StringComparison.Ordinal)) return name[0] == '.' ? Ini : Dockerfile;

            // A *.conf is INI when it has sections and a flat server config
            // otherwise, so content has to decide.
            // A trailing marker makes a copy out of any config: a backup keeps the
            // language of what it once was.
            var base_name = name;
            // Each marker is tried once, in list order, and only when something remains before it.
            // "my.cnf.bak" becomes "my.cnf" and then INI by extension. The stripped name is not
            // checked against ByName again, so "hosts.bak" becomes "hosts", has no extension and
            // goes on to the content checks.
            foreach (var marker in Markers)
                if (base_name.EndsWith(marker, StringComparison.Ordinal) && base_name.Length > marker.Length)
                    base_name = base_name[..^marker.Length];

            // Requiring dot > 0 keeps a leading dot from counting as an extension: ".npmrc.bak"
            // strips to ".npmrc", whose extension is "".
            var dot = base_name.LastIndexOf('.');
            var extension = dot > 0 ? base_name[(dot + 1)..] : "";
            // A .conf file with any "[section]" line is INI; otherwise it is a flat config,
            // whatever its directory.
            if (extension is "conf")
            {
                if (Section().IsMatch(head)) return Ini;
                return Conf;
            }

            // An extension that is absent or not in the table falls through to the shebang and
            // content checks.
            if (ByExtension.TryGetValue(extension, out var language)) return language;

            // A shebang names the interpreter.
            var firstLine = head.Split('\n', 2)[0].Trim();
            // The interpreters are searched in order and matched as substrings anywhere in the
            // first line, and the first hit wins: "#!/usr/bin/env bash" contains "bash" and gives
            // Shell. A shebang naming none of them falls through.
            if (firstLine.StartsWith("#!", StringComparison.Ordinal))
                foreach (var (marker, guess) in Interpreters)
                    if (firstLine.Contains(marker, StringComparison.Ordinal)) return guess;

            // A document with no extension and no shebang may still say what it
            // is in its first characters.
            var opening = head.TrimStart();
            // These prefixes are compared ignoring case after leading whitespace is trimmed, so "
            // <?PHP" still counts.
            if (opening.StartsWith("<?php", StringComparison.OrdinalIgnoreCase)) return Php;
            if (opening.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)) return Xml;
            if (opening.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
                || opening.StartsWith("<html", StringComparison.OrdinalIgnoreCase)) return Html;
            // A leading brace alone is not enough; there must also be a quoted key followed by a
            // colon somewhere in the first 8000 characters.
            if (opening.StartsWith('{') && opening.Contains("\":", StringComparison.Ordinal)) return Json;

            // systemd units and sectioned PHP configuration are INI; the other
            // server configuration directories hold flat configs.
            var place = "/" + unix.ToLowerInvariant();
            // Prefixing "/" lets a relative path such as "systemd/app.service" still contain
            // "/systemd/". A path under "/php/" is INI only when it also has a section header.
            if (place.Contains("/systemd/", StringComparison.Ordinal)
                || (place.Contains("/php/", StringComparison.Ordinal) && Section().IsMatch(head))) return Ini;

            // "/cron" has no trailing slash, so it matches directories such as cron.d and
            // cron.daily as well as a folder named cron.
            if (place.Contains("/nginx/", StringComparison.Ordinal)
                || place.Contains("/apache2/", StringComparison.Ordinal)
                || place.Contains("/httpd/", StringComparison.Ordinal)
                || place.Contains("/cron", StringComparison.Ordinal)
                || place.Contains("/ssh/", StringComparison.Ordinal)
                || place.Contains("/sudoers.d/", StringComparison.Ordinal)
                || place.Contains("/logrotate.d/", StringComparison.Ordinal)) return Conf;

            // A sectioned file with settings in it is INI.
            if (Section().IsMatch(head) && Setting().IsMatch(head)) return Ini;

            // An extensionless file with # comments is a server configuration
            // (fstab, resolv.conf, hosts) unless most of its lines exist to be
            // assigned to.
            if (extension.Length == 0 && head.Split('\n').Any(line => line.TrimStart().StartsWith('#')))
            {
                // Setting lines are compared with half the non-blank, non-comment lines, rounded
                // down. With 10 such lines and 3 settings, 3 <= 5 gives Conf. With 6 settings it
                // gives INI, and with 5 lines and 3 settings the limit is 2, which also gives INI.
                if (Setting().Matches(head).Count <= head.Split('\n').Count(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#')) / 2)
                    return Conf;
                // Most of the file's lines are assignments, so it is read as INI.
                return Ini;
            }

            // Nothing named, extended, headed or shaped the file, so it is plain text.
            return Plain;
        }

        // Lines longer than this are left uncoloured.
        private const int MaximumLine = 4000;

        // Suffixes that backups and packaged copies add to a file's name.
        private static readonly string[] Markers = [".bak", ".orig", ".old", ".save", ".dist", ".sample", ".example", ".default", ".dpkg-dist", ".dpkg-old", ".rpmnew", ".rpmsave", ".swp", "~"];

        /// <summary>
        /// Extension without its dot, lowercase, mapped to its language.
        /// </summary>
        private static readonly Dictionary<string, CodeLanguage> ByExtension;
        /// <summary>
        /// Whole lowercase file names, consulted before any extension.
        /// </summary>
        private static readonly Dictionary<string, CodeLanguage> ByName;
        /// <summary>
        /// Shebang substrings in the order they are tried; because matching is by substring, an
        /// entry listed earlier takes precedence over a later one that also occurs in the line.
        /// </summary>
        private static readonly (string Marker, CodeLanguage Language)[] Interpreters;

        /// <summary>
        /// Shared quote definitions reused by several rule tables. Static field initializers run in
        /// textual order, so these must stay above every Rules field that lists them, or those
        /// tables would capture null.
        /// </summary>
        private static readonly Quote Double = new Quote("\"", "\"", '\\', false, false, TokenKind.ShellString);
        private static readonly Quote Single = new Quote("'", "'", '\\', false, false, TokenKind.ShellString);
        private static readonly Quote Back = new Quote("`", "`", '\\', true, false, TokenKind.ShellString);

        /// <summary>
        /// The common C keywords, which CRules extends with a space before its C++ additions.
        /// </summary>
        private const string CWords = "break case continue default do else for goto if return switch while sizeof struct union enum typedef static extern const volatile inline register";

        /// <summary>
        /// The first comment marker, "#", becomes Shell's LineComment, and having no block comments
        /// leaves its BlockComment null.
        /// </summary>
        internal static readonly Rules ShellRules = new Rules
        {
            LineComments = ["#"],
            CommentAtWordStart = true,
            Dollar = true,
            Options = true,
            Commands = true,
            Heredoc = Heredoc.Shell,
            WordExtra = "-.",
            Operators = "|&;<>(){}=`!",
            Quotes =
            [
                new Quote("\"", "\"", '\\', true, true, TokenKind.ShellString),
                new Quote("'", "'", '\0', true, false, TokenKind.ShellString),
                new Quote("`", "`", '\\', true, false, TokenKind.ShellString),
            ],
            Keywords = "if then else elif fi for while until do done case esac in function select time return exit break continue local export readonly declare typeset unset shift source alias unalias set trap eval exec true false",
            Builtins = "echo printf read cd pwd test ls cat cp mv rm mkdir rmdir touch chmod chown chgrp ln grep egrep fgrep sed awk cut sort uniq head tail wc find xargs tar gzip gunzip zip unzip curl wget ssh scp rsync sudo su systemctl service journalctl apt apt-get dpkg yum dnf rpm pacman apk kill killall pkill ps top df du mount umount date sleep basename dirname tee tr which env id whoami hostname uname ip ping crontab useradd usermod userdel groupadd passwd make git docker php python python3 perl node npm mysql psql nginx apache2ctl openssl diff patch less more nano vi vim",
        };

        /// <summary>
        /// PHP passes its comment markers explicitly and adds ":" to the usual brackets as an
        /// opener that deepens indentation.
        /// </summary>
        internal static readonly Rules PhpRules = new Rules
        {
            LineComments = ["//", "#"],
            BlockComments = [("/*", "*/")],
            Dollar = true,
            Calls = true,
            IgnoreCase = true,
            Heredoc = Heredoc.Php,
            Exit = "?>",
            Quotes =
            [
                new Quote("\"", "\"", '\\', true, true, TokenKind.ShellString),
                new Quote("'", "'", '\\', true, false, TokenKind.ShellString),
            ],
            Keywords = "abstract and array as break callable case catch class clone const continue declare default do echo else elseif empty enddeclare endfor endforeach endif endswitch endwhile enum eval exit extends final finally fn for foreach function global goto if implements include include_once instanceof insteadof interface isset list match namespace new or print private protected public readonly require require_once return static switch throw trait try unset use var while xor yield true false null self parent int float bool string void mixed never object iterable",
            Builtins = "array_key_exists array_keys array_map array_merge array_values count date define defined die explode file_exists file_get_contents file_put_contents fclose fopen fwrite header implode in_array intval is_array is_null is_numeric is_string json_decode json_encode preg_match preg_replace printf sprintf str_contains str_replace strlen strpos strtolower strtoupper substr time trim var_dump",
        };

        /// <summary>
        /// "module" is both a keyword and a builtin here, and Words lists it once because of the
        /// ordinal Distinct. The same rules serve the TypeScript extensions in ByExtension.
        /// </summary>
        internal static readonly Rules JavaScriptRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Calls = true,
            Directive = '@',
            Quotes = [Double, Single, Back],
            Keywords = "abstract any as async await boolean break case catch class const constructor continue debugger declare default delete do else enum export extends false finally for from function get if implements import in instanceof interface is keyof let module namespace new null number of private protected public readonly return set static string super switch this throw true try type typeof undefined unknown var void while with yield",
            Builtins = "Array Boolean Date Error JSON Map Math Number Object Promise RegExp Set String Symbol console document window require module exports process",
        };

        /// <summary>
        /// Used for flat server configs; with no block comments, Conf's BlockComment is null.
        /// </summary>
        private static readonly Rules ConfRules = new Rules
        {
            LineComments = ["#"],
            CommentAtWordStart = true,
            Dollar = true,
            Directives = true,
            WordExtra = "-.",
            Operators = "{};",
            Quotes = [Double, Single],
            IgnoreCase = true,
            Keywords = "on off yes no true false none all any",
        };

        private static readonly Rules JsonRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Quotes = [Double],
            KeyStrings = true,
            Keywords = "true false null",
        };

        /// <summary>
        /// Python's LineComment comes from here as "#"; it has no block comments, so BlockComment
        /// stays null.
        /// </summary>
        private static readonly Rules PythonRules = new Rules
        {
            LineComments = ["#"],
            Calls = true,
            Directive = '@',
            Quotes =
            [
                new Quote("\"\"\"", "\"\"\"", '\\', true, false, TokenKind.ShellString),
                new Quote("'''", "'''", '\\', true, false, TokenKind.ShellString),
                Double,
                Single,
            ],
            Keywords = "False None True and as assert async await break class continue def del elif else except finally for from global if import in is lambda match nonlocal not or pass raise return try while with yield case self",
            Builtins = "abs all any bool bytes dict enumerate filter float format getattr hasattr input int isinstance iter len list map max min next object open print range repr reversed round set setattr sorted str sum super tuple type zip",
        };

        /// <summary>
        /// Perl has no block comments here, so its BlockComment is null and only "#" can comment
        /// out lines.
        /// </summary>
        private static readonly Rules PerlRules = new Rules
        {
            LineComments = ["#"],
            CommentAtWordStart = true,
            Dollar = true,
            Calls = true,
            Heredoc = Heredoc.Shell,
            Quotes =
            [
                new Quote("\"", "\"", '\\', true, true, TokenKind.ShellString),
                new Quote("'", "'", '\\', true, false, TokenKind.ShellString),
            ],
            Keywords = "and cmp continue do else elsif eq for foreach ge gt if last le local lt my ne next no not or our package redo require return sub unless until use while xor",
            Builtins = "chomp chop close defined delete die each exists grep join keys length map open pop print printf push ref reverse scalar shift sort splice split sprintf substr unshift values wantarray warn",
        };

        /// <summary>
        /// Has no builtins, so Ruby's completion words are its keywords alone; the "=begin"/"=end"
        /// pair becomes its BlockComment.
        /// </summary>
        private static readonly Rules RubyRules = new Rules
        {
            LineComments = ["#"],
            BlockComments = [("=begin", "=end")],
            Calls = true,
            Heredoc = Heredoc.Shell,
            Quotes =
            [
                new Quote("\"", "\"", '\\', true, false, TokenKind.ShellString),
                new Quote("'", "'", '\\', true, false, TokenKind.ShellString),
                Back,
            ],
            Keywords = "alias and begin break case class def defined? do else elsif end ensure false for if in module next nil not or redo rescue retry return self super then true undef unless until when while yield require require_relative include extend attr_accessor attr_reader attr_writer private protected public raise puts",
        };

        /// <summary>
        /// Lua's LineComment becomes "--" and its BlockComment becomes ("--[[", "]]").
        /// </summary>
        private static readonly Rules LuaRules = new Rules
        {
            LineComments = ["--"],
            BlockComments = [("--[[", "]]")],
            Calls = true,
            Quotes = [Double, Single, new Quote("[[", "]]", '\0', true, false, TokenKind.ShellString)],
            Keywords = "and break do else elseif end false for function goto if in local nil not or repeat return then true until while",
            Builtins = "assert error ipairs next pairs pcall print require select setmetatable getmetatable tonumber tostring type unpack string table math io os",
        };

        /// <summary>
        /// Only keywords are listed, all uppercase, so Dockerfile's completion words are these
        /// instructions, sorted ignoring case.
        /// </summary>
        private static readonly Rules DockerRules = new Rules
        {
            LineComments = ["#"],
            CommentAtWordStart = true,
            Dollar = true,
            Options = true,
            Quotes = [new Quote("\"", "\"", '\\', false, true, TokenKind.ShellString), Single],
            Operators = "|&;=",
            Keywords = "FROM AS RUN CMD LABEL MAINTAINER EXPOSE ENV ADD COPY ENTRYPOINT VOLUME USER WORKDIR ARG ONBUILD STOPSIGNAL HEALTHCHECK SHELL",
        };

        /// <summary>
        /// Makefile rules list no block comments and no builtins, so its completion words are just
        /// these directives.
        /// </summary>
        private static readonly Rules MakeRules = new Rules
        {
            LineComments = ["#"],
            Dollar = true,
            Targets = true,
            Options = true,
            Quotes = [new Quote("\"", "\"", '\\', false, true, TokenKind.ShellString), Single],
            Operators = "|&;=",
            Keywords = "ifeq ifneq ifdef ifndef else endif include define endef export unexport override vpath",
        };

        /// <summary>
        /// PowerShell's BlockComment becomes ("&lt;#", "#&gt;") from here.
        /// </summary>
        private static readonly Rules PowerShellRules = new Rules
        {
            LineComments = ["#"],
            BlockComments = [("<#", "#>")],
            Dollar = true,
            Options = true,
            IgnoreCase = true,
            WordExtra = "-",
            Operators = "|;={}",
            Quotes =
            [
                new Quote("\"", "\"", '`', true, true, TokenKind.ShellString),
                new Quote("'", "'", '\0', true, false, TokenKind.ShellString),
            ],
            Keywords = "begin break catch class continue data do dynamicparam else elseif end enum exit filter finally for foreach from function if in param process return switch throw trap try until using while",
            Builtins = "Write-Host Write-Output Write-Error Get-Item Get-ChildItem Get-Content Set-Content Add-Content Remove-Item Copy-Item Move-Item New-Item Test-Path Join-Path Split-Path Get-Process Stop-Process Start-Process Get-Service Start-Service Stop-Service Restart-Service Select-Object Where-Object ForEach-Object Sort-Object Measure-Object Invoke-WebRequest Invoke-RestMethod ConvertTo-Json ConvertFrom-Json",
        };

        /// <summary>
        /// The first marker is "::", but the Batch language passes "rem" explicitly, so "rem" is
        /// what it comments lines with.
        /// </summary>
        private static readonly Rules BatchRules = new Rules
        {
            LineComments = ["::", "rem ", "@rem "],
            CommentAtWordStart = true,
            IgnoreCase = true,
            Options = false,
            Quotes = [new Quote("\"", "\"", '\0', false, false, TokenKind.ShellString)],
            Operators = "|&<>()=",
            Keywords = "call cd chdir cls copy defined del dir do echo else endlocal equ errorlevel exist exit for geq goto gtr if in leq lss md mkdir move neq not pause popd pushd rd ren rmdir set setlocal shift start title type xcopy",
        };

        /// <summary>
        /// Keywords are CWords joined to the C++ additions with a space.
        /// </summary>
        private static readonly Rules CRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Calls = true,
            LineDirective = true,
            Quotes = [Double, Single],
            Keywords = CWords + " auto bool char double float int long short signed unsigned void class namespace template typename public private protected virtual override final new delete this try catch throw using nullptr true false constexpr noexcept operator friend explicit mutable",
            Builtins = "NULL size_t int8_t int16_t int32_t int64_t uint8_t uint16_t uint32_t uint64_t std string vector map printf malloc free memcpy strlen",
        };

        /// <summary>
        /// Has no builtins, so C# completion offers its keywords only.
        /// </summary>
        private static readonly Rules CSharpRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Calls = true,
            LineDirective = true,
            Quotes = [new Quote("\"\"\"", "\"\"\"", '\0', true, false, TokenKind.ShellString), Double, Single],
            Keywords = "abstract as async await base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach get goto if implicit in init int interface internal is lock long namespace new null object operator out override params private protected public readonly record ref required return sbyte sealed set short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using var virtual void volatile when where while with yield",
        };

        /// <summary>
        /// Java's triple-quote text block is listed before the single double quote.
        /// </summary>
        private static readonly Rules JavaRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Calls = true,
            Directive = '@',
            Quotes = [new Quote("\"\"\"", "\"\"\"", '\\', true, false, TokenKind.ShellString), Double, Single],
            Keywords = "abstract assert boolean break byte case catch char class const continue default do double else enum extends false final finally float for goto if implements import instanceof int interface long native new null package private protected public record return short static strictfp super switch synchronized this throw throws transient true try var void volatile while",
        };

        /// <summary>
        /// Go lists raw backtick strings alongside its ordinary quotes, so a backtick string is
        /// coloured like the other quoted text.
        /// </summary>
        private static readonly Rules GoRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Calls = true,
            Quotes = [Double, Single, new Quote("`", "`", '\0', true, false, TokenKind.ShellString)],
            Keywords = "break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil iota",
            Builtins = "append bool byte cap close complex copy delete error float32 float64 int int8 int16 int32 int64 len make new panic print println recover rune string uint uint8 uint16 uint32 uint64 uintptr",
        };

        /// <summary>
        /// Rust lists "self" and "Self" as separate keywords, and both survive in Words because
        /// Distinct compares ordinally.
        /// </summary>
        private static readonly Rules RustRules = new Rules
        {
            LineComments = ["//"],
            BlockComments = [("/*", "*/")],
            Calls = true,
            Quotes = [new Quote("\"", "\"", '\\', true, false, TokenKind.ShellString)],
            Keywords = "as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type unsafe use where while",
            Builtins = "bool char f32 f64 i8 i16 i32 i64 i128 isize str u8 u16 u32 u64 u128 usize String Vec Option Result Some None Ok Err Box println print format vec panic",
        };

        /// <summary>
        /// Runs after all static field initializers, so every Rules table and shared quote already
        /// exists when the languages are built here.
        /// </summary>
        static CodeLanguage()
        {
            // Passing neither scanner nor rules leaves Plain with a null factory, no comment
            // markers and no words.
            Plain = new CodeLanguage("Plain text", null);
            Shell = new CodeLanguage("Shell", null, ShellRules, deepens: ["then", "do", "else", "{", "(", " in"]);
            Php = new CodeLanguage("PHP", () => new PhpScanner(), PhpRules, "//", ("/*", "*/"), ["{", "[", "(", ":"]);
            Ini = new CodeLanguage("INI", () => new IniScanner(false), null, "#", deepens: []);
            Conf = new CodeLanguage("Conf", null, ConfRules, deepens: ["{"]);
            Json = new CodeLanguage("JSON", null, JsonRules, deepens: ["{", "["]);
            Yaml = new CodeLanguage("YAML", () => new YamlScanner(), null, "#", deepens: [":"]);
            Toml = new CodeLanguage("TOML", () => new IniScanner(true), null, "#", deepens: ["[", "{"]);
            Xml = new CodeLanguage("XML", () => new MarkupScanner(false), null, "", ("<!--", "-->"), []);
            Html = new CodeLanguage("HTML", () => new MarkupScanner(true), null, "", ("<!--", "-->"), ["{"]);
            Css = new CodeLanguage("CSS", () => new CssScanner(), null, "", ("/*", "*/"), ["{"]);
            JavaScript = new CodeLanguage("JavaScript", null, JavaScriptRules);
            Python = new CodeLanguage("Python", null, PythonRules, deepens: [":", "{", "[", "("]);
            Perl = new CodeLanguage("Perl", null, PerlRules);
            Ruby = new CodeLanguage("Ruby", null, RubyRules, deepens: [" do", "{", "[", "("]);
            Lua = new CodeLanguage("Lua", null, LuaRules, deepens: ["then", "do", "else", "{", "(", ")"]);
            // Carries only comment markers and "(" for indentation; colouring comes from the SQL
            // highlighter in Colour.
            Sql = new CodeLanguage("SQL", null, null, "--", ("/*", "*/"), ["("]);
            Dockerfile = new CodeLanguage("Dockerfile", null, DockerRules, deepens: []);
            Makefile = new CodeLanguage("Makefile", null, MakeRules, deepens: []);
            Markdown = new CodeLanguage("Markdown", () => new MarkdownScanner(), null, "", ("<!--", "-->"), []);
            Diff = new CodeLanguage("Diff", () => new DiffScanner(), null, deepens: []);
            PowerShell = new CodeLanguage("PowerShell", null, PowerShellRules);
            Batch = new CodeLanguage("Batch", null, BatchRules, "rem", deepens: ["("]);
            C = new CodeLanguage("C / C++", null, CRules);
            CSharp = new CodeLanguage("C#", null, CSharpRules);
            Java = new CodeLanguage("Java", null, JavaRules);
            Go = new CodeLanguage("Go", null, GoRules);
            Rust = new CodeLanguage("Rust", null, RustRules);

            // All must list every instance for Named to find it.
            All = [Plain, Shell, Php, Ini, Conf, Json, Yaml, Toml, Xml, Html, Css, JavaScript, Python, Perl, Ruby, Lua, Sql, Dockerfile, Makefile, Markdown, Diff, PowerShell, Batch, C, CSharp, Java, Go, Rust];

            // Each list is space-separated; the empty entries Split would produce are dropped.
            ByExtension = Extensions(
                (Shell, "sh bash zsh ksh ash dash bashrc profile"),
                (Php, "php phtml php5 php7 php8 inc"),
                (Ini, "ini cnf cfg service socket timer mount automount target path slice scope network netdev link desktop properties env editorconfig gitconfig repo reg"),
                (Toml, "toml"),
                (Json, "json jsonc map webmanifest"),
                (Yaml, "yml yaml"),
                (Xml, "xml xsd xsl xslt svg plist csproj vbproj props targets config resx xaml slnx wsdl rss atom"),
                (Html, "html htm xhtml vue"),
                (Css, "css scss less"),
                (JavaScript, "js mjs cjs jsx ts tsx"),
                (Python, "py pyw"),
                (Perl, "pl pm"),
                (Ruby, "rb rake gemspec"),
                (Lua, "lua"),
                (Sql, "sql"),
                (Markdown, "md markdown"),
                (Diff, "diff patch"),
                (PowerShell, "ps1 psm1 psd1"),
                (Batch, "bat cmd"),
                (C, "c h cc cpp cxx hpp hh"),
                (CSharp, "cs"),
                (Java, "java"),
                (Go, "go"),
                (Rust, "rs"),
                (Plain, "txt log csv"));

            // Names here are matched whole before extensions, so "php.ini" and "sysctl.conf" get
            // their listed language even though the extension route would give the same or a
            // different one.
            ByName = Extensions(
                (Dockerfile, "dockerfile containerfile"),
                (Makefile, "makefile gnumakefile"),
                (Shell, ".bashrc .bash_profile .bash_aliases .bash_logout .profile .zshrc .zprofile .kshrc profile bash.bashrc"),
                (Conf, "crontab hosts fstab sshd_config ssh_config sudoers .htaccess resolv.conf exports hosts.allow hosts.deny nsswitch.conf logrotate.conf config"),
                (Ini, ".gitconfig .editorconfig .npmrc .env my.cnf php.ini sysctl.conf os-release"),
                (Ruby, "vagrantfile gemfile rakefile"),
                (Plain, "authorized_keys known_hosts passwd group shadow"));

            // Order matters only where one marker contains another; "bash" appears before "sh",
            // and both give Shell.
            Interpreters =
            [
                ("bash", Shell),
                ("zsh", Shell),
                ("ksh", Shell),
                ("dash", Shell),
                ("ash", Shell),
                ("sh", Shell),
                ("python", Python),
                ("perl", Perl),
                ("ruby", Ruby),
                ("php", Php),
                ("node", JavaScript),
                ("lua", Lua),
            ];
        }

        /// Builds a lookup from space-separated lists of extensions or names.
        private static Dictionary<string, CodeLanguage> Extensions(params (CodeLanguage Language, string Words)[] languages)
        {
            // Keys are compared ordinally, and a word listed more than once keeps the language of
            // its last listing, because assignment overwrites.
            var map = new Dictionary<string, CodeLanguage>(StringComparer.Ordinal);
            foreach (var (language, words) in languages)
                foreach (var extension in words.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    map[extension] = language;

            return map;
        }
    }
}
