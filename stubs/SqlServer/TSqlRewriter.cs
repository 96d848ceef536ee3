// T-SQL -> PostgreSQL for the SQL Server stand-in: tokeniser, batch parser (statements, IF/ELSE, BEGIN..END) and
// token rewrites. Known limits (not rewritten): T-SQL variables (DECLARE/SET @v), temp tables (#t), TRY/CATCH, WHILE,
// cursors, UPDATE/DELETE with a FROM join, MERGE, OUTPUT clauses, computed columns, triggers, multi-statement table
// functions, scalar functions other than BEGIN RETURN expr END, CONVERT styles, LIKE character classes, sys.* catalogs,
// and case-insensitive string comparison (PostgreSQL compares case-sensitively).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

enum K { Word, QId, Str, Num, Var, SysVar, Op, Raw }

sealed class Tok
{
    public K Kind; public string Text; public string Name; public string Pre = " "; public int Start;
    public Tok(K kind, string text, string name = null) { Kind = kind; Text = text; Name = name; }
    public static Tok Raw(string text) => new Tok(K.Raw, text);
    public bool Is(string w) => Kind == K.Word && Text.Equals(w, StringComparison.OrdinalIgnoreCase);
    public bool IsAny(params string[] ws) => Kind == K.Word && ws.Any(w => Text.Equals(w, StringComparison.OrdinalIgnoreCase));
    public bool IsOp(string o) => Kind == K.Op && Text == o;
    public string Up => Kind == K.Word ? Text.ToUpperInvariant() : "";
    /// <summary>An identifier (not a keyword): bare word, [bracketed] or "quoted".</summary>
    public bool IsIdent => Kind == K.QId || (Kind == K.Word && !TSql.Keywords.Contains(Text));
    public string Ident => Kind == K.QId ? Name : Text;
    public override string ToString() => Text;
}

abstract class Node { }
sealed class StmtNode : Node { public List<Tok> Toks; public string Src; }
sealed class IfNode : Node { public List<Tok> Cond; public Node Then, Else; }
sealed class BlockNode : Node { public List<Node> Body = new(); }

sealed class RewriteCtx
{
    public long RowCount; public int TranCount; public bool NoScopeIdentity;   // no row inserted yet in this scope
    public Dictionary<string, string> VarMap;   // @name (lower, without @) -> replacement SQL (function bodies)
}

static class TSql
{
    public static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase) {
        "ADD","ALL","ALTER","AND","ANY","APPLY","AS","ASC","AUTHORIZATION","BEGIN","BETWEEN","BREAK","BROWSE","BULK","BY",
        "CASCADE","CASE","CAST","CHECK","CLOSE","CLUSTERED","COLLATE","COLUMN","COMMIT","CONSTRAINT","CONTINUE","CONVERT",
        "CREATE","CROSS","CURRENT","CURSOR","DATABASE","DEALLOCATE","DECLARE","DEFAULT","DELETE","DENY","DESC","DISTINCT",
        "DROP","ELSE","END","ESCAPE","EXCEPT","EXEC","EXECUTE","EXISTS","FETCH","FOR","FOREIGN","FROM","FULL","FUNCTION",
        "GO","GOTO","GRANT","GROUP","HAVING","IDENTITY","IDENTITY_INSERT","IF","IN","INDEX","INNER","INSERT","INTERSECT",
        "INTO","IS","JOIN","KEY","LEFT","LIKE","MERGE","NOCHECK","NONCLUSTERED","NOT","NULL","OF","OFF","ON","OPEN",
        "OPTION","OR","ORDER","OUTER","OUTPUT","OVER","PERCENT","PIVOT","PRIMARY","PRINT","PROC","PROCEDURE","RAISERROR",
        "REFERENCES","RETURN","RETURNS","REVOKE","RIGHT","ROLLBACK","ROWGUIDCOL","SAVE","SCHEMA","SELECT","SET","TABLE",
        "THEN","TIES","TO","TOP","TRAN","TRANSACTION","TRIGGER","TRUNCATE","UNION","UNIQUE","UNPIVOT","UPDATE","USE",
        "VALUES","VIEW","WHEN","WHERE","WHILE","WITH","NO","ACTION","ROWS","ONLY","NEXT","OFFSET","LATERAL","READONLY","OUT" };

    // PostgreSQL reserved words that are ordinary names in T-SQL: quoted when used as identifiers.
    static readonly HashSet<string> PgReserved = new(StringComparer.OrdinalIgnoreCase) {
        "ANALYSE","ANALYZE","ARRAY","ASYMMETRIC","BOTH","CONCURRENTLY","DEFERRABLE","DO","FREEZE","ILIKE","INITIALLY",
        "LEADING","LOCALTIME","LOCALTIMESTAMP","NOTNULL","OVERLAPS","PLACING","RETURNING","SIMILAR","SYMMETRIC","TRAILING",
        "VARIADIC","VERBOSE","WINDOW" };

    static readonly HashSet<string> TypeNames = new(StringComparer.OrdinalIgnoreCase) {
        "bit","tinyint","smallint","int","integer","bigint","money","smallmoney","datetime","smalldatetime","datetime2","date",
        "time","datetimeoffset","nvarchar","varchar","nchar","char","ntext","text","xml","sql_variant","sysname","varbinary",
        "binary","image","rowversion","uniqueidentifier","real","float","decimal","numeric" };

    static readonly HashSet<string> WithOptions = new(StringComparer.OrdinalIgnoreCase) {
        "NOLOCK","READUNCOMMITTED","UPDLOCK","ROWLOCK","HOLDLOCK","READPAST","XLOCK","PAGLOCK","TABLOCK","TABLOCKX","NOWAIT",
        "READCOMMITTED","REPEATABLEREAD","SERIALIZABLE","FORCESEEK","NOEXPAND","PAD_INDEX","STATISTICS_NORECOMPUTE",
        "IGNORE_DUP_KEY","ALLOW_ROW_LOCKS","ALLOW_PAGE_LOCKS","FILLFACTOR","DATA_COMPRESSION","OPTIMIZE_FOR_SEQUENTIAL_KEY",
        "SORT_IN_TEMPDB","DROP_EXISTING","ONLINE","MAXDOP","STATISTICS_INCREMENTAL" };

    // ---------------------------------------------------------------- tokeniser
    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>(); var pre = new StringBuilder(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { pre.Append(c); i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; pre.Append(' '); continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (i < n && depth > 0);
                pre.Append(' '); continue;
            }
            int start = i; Tok t;
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; t = new Tok(K.Str, ReadQuoted(s, ref i, '\'', '\'')); }
            else if (c == '\'') t = new Tok(K.Str, ReadQuoted(s, ref i, '\'', '\''));
            else if (c == '[') { var q = ReadQuoted(s, ref i, '[', ']'); t = new Tok(K.QId, q, q[1..^1].Replace("]]", "]")); }
            else if (c == '"') { var q = ReadQuoted(s, ref i, '"', '"'); t = new Tok(K.QId, q, q[1..^1].Replace("\"\"", "\"")); }
            else if (c == '@')
            {
                bool sys = i + 1 < n && s[i + 1] == '@'; i += sys ? 2 : 1;
                while (i < n && IsWordChar(s[i])) i++;
                t = new Tok(sys ? K.SysVar : K.Var, s[start..i]);
            }
            else if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                t = Tok.Raw("'\\x" + s[(start + 2)..i] + "'::bytea");
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < n && char.IsDigit(s[i + 2]))))
                { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                t = new Tok(K.Num, s[start..i]);
            }
            else if (char.IsLetter(c) || c == '_' || c == '#')
            {
                while (i < n && IsWordChar(s[i])) i++;
                t = new Tok(K.Word, s[start..i]);
            }
            else
            {
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two is "<>" or "!=" or ">=" or "<=" or "!<" or "!>" or "::" or "||" or "+=" or "-=" or "*=" or "/=") { i += 2; t = new Tok(K.Op, two); }
                else { i++; t = new Tok(K.Op, c.ToString()); }
            }
            t.Pre = pre.ToString(); t.Start = start; pre.Clear(); list.Add(t);
        }
        return list;
    }

    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@';

    static string ReadQuoted(string s, ref int i, char open, char close)
    {
        int start = i; i++;
        while (i < s.Length)
        {
            if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { i += 2; continue; } i++; return s[start..i]; }
            i++;
        }
        // Unlike SQL Server, which rejects an unclosed quotation mark, this stub appends the
        // closing character to an unterminated string or quoted name and returns it as if it were
        // complete.
        return s[start..] + close;
    }

    public static IEnumerable<string> SplitGo(string sql) =>
        Regex.Split(sql, @"^[ \t]*GO[ \t]*(?:\d+[ \t]*)?;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
             .Where(b => !string.IsNullOrWhiteSpace(b));

    public static int Match(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")") && --depth == 0) return i;
        }
        return t.Count - 1;
    }

    public static string Emit(IEnumerable<Tok> toks, RewriteCtx ctx = null)
    {
        var sb = new StringBuilder();
        foreach (var t in toks)
        {
            sb.Append(sb.Length == 0 ? "" : (t.Pre.Length == 0 ? "" : t.Pre));
            switch (t.Kind)
            {
                // A [bracketed] or "quoted" name is written lower-cased inside double quotes. SQL
                // Server keeps the spelling of such a name as written, so [OrderId] and [orderid]
                // both become "orderid" here.
                case K.QId: sb.Append('"').Append(t.Name.ToLowerInvariant().Replace("\"", "\"\"")).Append('"'); break;
                case K.Var:
                    var v = t.Text[1..].ToLowerInvariant();
                    if (ctx?.VarMap != null && ctx.VarMap.TryGetValue(v, out var r)) sb.Append(r); else sb.Append('@').Append(v);
                    break;
                case K.Word: sb.Append(PgReserved.Contains(t.Text) ? "\"" + t.Text.ToLowerInvariant() + "\"" : t.Text); break;
                default: sb.Append(t.Text); break;
            }
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- batch parser
    public static List<Node> Parse(string src)
    {
        var p = new Parser { T = Tokenize(src), Src = src };
        var nodes = new List<Node>();
        while (p.P < p.T.Count)
        {
            if (p.T[p.P].IsOp(";") || p.T[p.P].IsAny("END", "ELSE")) { p.P++; continue; }
            nodes.Add(p.Statement());
        }
        return nodes;
    }

    sealed class Parser
    {
        public List<Tok> T; public string Src; public int P;
        Tok At(int i) => i < T.Count ? T[i] : new Tok(K.Op, "");

        public Node Statement()
        {
            var t = T[P];
            if (t.Is("IF"))
            {
                P++;
                var n = new IfNode { Cond = Simple("IF").Toks };
                n.Then = Statement();
                while (At(P).IsOp(";")) P++;
                if (At(P).Is("ELSE")) { P++; n.Else = Statement(); }
                return n;
            }
            if (t.Is("BEGIN") && !At(P + 1).IsAny("TRAN", "TRANSACTION", "DISTRIBUTED"))
            {
                P++; if (At(P).IsAny("TRY", "CATCH")) P++;
                var b = new BlockNode();
                while (P < T.Count && !T[P].Is("END"))
                {
                    if (T[P].IsOp(";")) { P++; continue; }
                    b.Body.Add(Statement());
                }
                P++; if (At(P).IsAny("TRY", "CATCH")) P++;
                return b;
            }
            return Simple(null);
        }

        bool WholeBatch(int p)
        {
            if (!At(p).IsAny("CREATE", "ALTER")) return false;
            int q = p + 1; if (At(q).Is("OR") && At(q + 1).Is("ALTER")) q += 2;
            return At(q).IsAny("PROC", "PROCEDURE", "FUNCTION", "VIEW", "TRIGGER");
        }

        /// <summary>Tokens of one statement: up to ';' or the start of the next statement at depth 0.
        /// kindOverride "IF" collects an IF condition.</summary>
        public StmtNode Simple(string kindOverride)
        {
            int start = P;
            if (kindOverride == null && WholeBatch(P)) { P = T.Count; return new StmtNode { Toks = T.GetRange(start, T.Count - start), Src = Src }; }
            string kind = kindOverride ?? (T[P].IsOp("(") ? "SELECT" : T[P].Up);
            int depth = 0, caseDepth = 0; bool seenValues = false, seenSelect = false, seenMain = false;
            if (kindOverride == null) { if (T[P].IsOp("(")) depth++; P++; }
            for (; P < T.Count; P++)
            {
                var k = T[P];
                if (k.IsOp("(")) { depth++; continue; }
                if (k.IsOp(")")) { depth--; continue; }
                if (depth > 0) continue;
                if (k.IsOp(";")) { var st = new StmtNode { Toks = T.GetRange(start, P - start), Src = Src }; P++; return st; }
                if (k.Kind != K.Word) continue;
                var prev = T[P - 1 >= 0 ? P - 1 : 0];
                switch (k.Up)
                {
                    case "CASE": caseDepth++; continue;
                    case "END": if (caseDepth > 0) { caseDepth--; continue; } goto done;
                    case "ELSE": if (caseDepth > 0) continue; goto done;
                    case "VALUES": seenValues = true; continue;
                    case "BEGIN": if (kind == "IF") goto done; break;
                }
                if (P > start && StartsNew(k.Up, prev, kind, ref seenValues, ref seenSelect, ref seenMain)) goto done;
            }
        done:
            return new StmtNode { Toks = T.GetRange(start, P - start), Src = Src };
        }

        bool StartsNew(string u, Tok prev, string kind, ref bool seenValues, ref bool seenSelect, ref bool seenMain)
        {
            switch (u)
            {
                case "SELECT":
                    if (prev.IsAny("UNION", "ALL", "EXCEPT", "INTERSECT")) return false;
                    if (kind == "INSERT" && !seenValues && !seenSelect) { seenSelect = true; return false; }
                    if (kind == "WITH" && !seenMain) { seenMain = true; return false; }
                    return true;
                case "INSERT": case "UPDATE": case "DELETE": case "MERGE":
                    if ((prev.Is("ON") && kind is "CREATE" or "ALTER") || kind is "GRANT" or "DENY" or "REVOKE") return false;
                    if (kind == "WITH" && !seenMain) { seenMain = true; return false; }
                    return true;
                case "SET":
                    return !(kind is "UPDATE" or "ALTER" or "MERGE" || (kind == "CREATE" && prev.IsAny("DELETE", "UPDATE")));
                case "ALTER": case "DROP":
                    return kind != "ALTER";
                case "IF":
                    return !prev.IsAny("TABLE", "VIEW", "INDEX", "FUNCTION", "PROCEDURE", "PROC", "SCHEMA", "SEQUENCE",
                        "TRIGGER", "TYPE", "COLUMN", "CONSTRAINT", "DATABASE");
                case "WITH":
                    return At(P + 1).IsIdent && (At(P + 2).Is("AS") || At(P + 2).IsOp("(")) && !At(P + 1).Is("CHECK");
                case "CREATE": case "TRUNCATE": case "EXEC": case "EXECUTE": case "WHILE": case "DECLARE":
                case "PRINT": case "RETURN": case "BEGIN": case "USE": case "COMMIT": case "ROLLBACK": case "SAVE":
                case "RAISERROR": case "THROW": case "GRANT": case "DENY": case "REVOKE": case "GOTO":
                    return true;
            }
            return false;
        }
    }

    // ---------------------------------------------------------------- rewrites
    public static (string Sql, List<Tok> Toks) Rewrite(List<Tok> input, RewriteCtx ctx)
    {
        var t = new List<Tok>(input);
        while (t.Count > 0 && t[^1].IsOp(";")) t.RemoveAt(t.Count - 1);
        int f = 0; if (t.Count > 0 && t[0].Is("CREATE") && t.Count > 2 && t[1].Is("OR") && t[2].Is("ALTER")) f = 2;
        bool ddl = t.Count > f + 1 && ((t[0].IsAny("CREATE", "ALTER") && t[f + 1].Is("TABLE")) || t[0].Is("DECLARE"));
        bool clean = ddl || (t.Count > 0 && t[0].IsAny("CREATE", "ALTER"));
        if (t.Count > f + 1 && t[0].Is("CREATE") && f == 2) { t.RemoveRange(1, 2); t.Insert(1, Tok.Raw("OR REPLACE")); }
        else if (t.Count > 1 && t[0].Is("ALTER") && t[1].Is("VIEW")) t[0] = Tok.Raw("CREATE OR REPLACE");
        Hints(t);
        ConvertToCast(t);
        Ddl(t, clean, ddl);
        if (ddl && t[0].Is("ALTER")) AlterTable(t);
        Top(t);
        Apply(t);
        for (int i = 0; i + 3 < t.Count; i++)
            if (t[i].IsAny("DATEADD", "DATEDIFF", "DATEDIFF_BIG", "DATEPART", "DATENAME") && t[i + 1].IsOp("(") && t[i + 2].Kind == K.Word && t[i + 3].IsOp(","))
            { var w = t[i + 2]; t[i + 2] = new Tok(K.Str, "'" + w.Text.ToLowerInvariant() + "'") { Pre = w.Pre }; if (t[i].Is("DATEDIFF_BIG")) t[i] = new Tok(K.Word, "datediff") { Pre = t[i].Pre }; }
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (t[i].Is("COUNT_BIG") && t[i + 1].IsOp("(")) t[i] = new Tok(K.Word, "count") { Pre = t[i].Pre };
            else if (t[i].Is("COUNT") && t[i + 1].IsOp("("))
            {
                int close = Match(t, i + 1);
                if (close + 2 < t.Count && t[close + 1].Is("OVER") && t[close + 2].IsOp("(")) close = Match(t, close + 2);
                t.Insert(close + 1, new Tok(K.Raw, "::int4") { Pre = "" });
            }
        }
        SelectAliases(t);
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.Kind == K.SysVar)
            {
                // Several system variables become constants fixed when the statement is rewritten.
                // In SQL Server, @@ERROR holds the error number of the previous statement, while
                // here it is always 0. SET DATEFIRST and SET LANGUAGE change @@DATEFIRST and
                // @@LANGUAGE in SQL Server, but here they always give 7 and us_english. @@VERSION
                // and @@SERVERNAME are fixed strings.
                string r = k.Text.ToUpperInvariant() switch
                {
                    "@@IDENTITY" => "dbo.scope_identity()", "@@ROWCOUNT" => (ctx?.RowCount ?? 0).ToString(CultureInfo.InvariantCulture),
                    "@@TRANCOUNT" => (ctx?.TranCount ?? 0).ToString(CultureInfo.InvariantCulture),
                    "@@VERSION" => "'Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (stand-in on PostgreSQL)'",
                    "@@SERVERNAME" => "'MIMEREX-SQL'", "@@SPID" => "pg_backend_pid()", "@@ERROR" => "0", "@@DATEFIRST" => "7",
                    "@@LANGUAGE" => "'us_english'", _ => null
                };
                if (r != null) t[i] = new Tok(K.Raw, r) { Pre = k.Pre };
            }
            else if (ctx?.NoScopeIdentity == true && k.Is("SCOPE_IDENTITY") && i + 2 < t.Count && t[i + 1].IsOp("(") && t[i + 2].IsOp(")"))
            {
                t.RemoveRange(i, 3);
                t.Insert(i, new Tok(K.Raw, "NULL::numeric") { Pre = k.Pre });
            }
            else if (k.Is("NEXT") && i + 3 < t.Count && t[i + 1].Is("VALUE") && t[i + 2].Is("FOR"))
            {
                int e = i + 3; var name = new StringBuilder(t[e].IsIdent ? t[e].Ident : t[e].Text);
                while (e + 2 < t.Count && t[e + 1].IsOp(".")) { e += 2; name.Append('.').Append(t[e].Ident); }
                t.RemoveRange(i, e - i + 1);
                t.Insert(i, new Tok(K.Raw, "nextval('" + name.ToString().ToLowerInvariant().Replace("'", "''") + "')") { Pre = k.Pre });
            }
        }
        if (t.Count > 1 && t[0].Is("DELETE") && !t[1].Is("FROM") && !t[1].IsOp("(")) t.Insert(1, Tok.Raw("FROM"));
        if (t.Count > 1 && t[0].Is("INSERT") && !t[1].Is("INTO")) t.Insert(1, Tok.Raw("INTO"));
        return (Emit(t, ctx), t);
    }

    static void Hints(List<Tok> t)
    {
        // Table hints such as WITH (NOLOCK) or (UPDLOCK), and index options listed in WITH (...),
        // are removed. None of their locking, isolation or storage effects take place, whereas SQL
        // Server applies them.
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (t[i].Is("WITH") && t[i + 1].IsOp("(") && i + 2 < t.Count && t[i + 2].Kind == K.Word && WithOptions.Contains(t[i + 2].Text))
                t.RemoveRange(i, Match(t, i + 1) - i + 1);
            else if (t[i].IsOp("(") && i > 0 && t[i - 1].IsIdent && t[i + 1].Kind == K.Word && WithOptions.Contains(t[i + 1].Text)
                     && !t[i + 1].Is("FILLFACTOR"))
                t.RemoveRange(i, Match(t, i) - i + 1);
        }
    }

    static List<List<Tok>> Args(List<Tok> t, int open, int close)
    {
        var args = new List<List<Tok>> { new() }; int depth = 0;
        for (int i = open + 1; i < close; i++)
        {
            if (t[i].IsOp("(")) depth++; else if (t[i].IsOp(")")) depth--;
            if (depth == 0 && t[i].IsOp(",")) { args.Add(new()); continue; }
            args[^1].Add(t[i]);
        }
        return args;
    }

    static void ConvertToCast(List<Tok> t)
    {
        for (int i = t.Count - 2; i >= 0; i--)
        {
            if (t[i].IsAny("TRY_CAST") && t[i + 1].IsOp("(")) t[i] = new Tok(K.Word, "CAST") { Pre = t[i].Pre };
            if (!t[i].IsAny("CONVERT", "TRY_CONVERT") || !t[i + 1].IsOp("(")) continue;
            int close = Match(t, i + 1); var a = Args(t, i + 1, close);
            if (a.Count < 2) continue;
            var repl = new List<Tok> { new Tok(K.Word, "CAST") { Pre = t[i].Pre }, new Tok(K.Op, "(") { Pre = "" } };
            repl.AddRange(a[1]); repl.Add(new Tok(K.Word, "AS"));
            repl.Add(new Tok(a[0][0].Kind, a[0][0].Text, a[0][0].Name)); repl.AddRange(a[0].Skip(1)); repl.Add(new Tok(K.Op, ")") { Pre = "" });
            t.RemoveRange(i, close - i + 1); t.InsertRange(i, repl);
        }
    }

    /// <summary>T-SQL type name (+ arguments) -> PostgreSQL type.</summary>
    public static string MapType(string name, string args)
    {
        bool max = args != null && args.Trim().Equals("max", StringComparison.OrdinalIgnoreCase);
        string a = args == null ? "" : "(" + args + ")";
        // datetime becomes timestamp(3), which keeps whole milliseconds. SQL Server datetime
        // rounds to steps of .000, .003 and .007 seconds, so stored values can differ in the last
        // digit. bit becomes boolean rather than a 0/1 number.
        return name.ToLowerInvariant() switch
        {
            "bit" => "boolean", "tinyint" => "smallint", "money" => "numeric(19,4)", "smallmoney" => "numeric(10,4)",
            "datetime" => "timestamp(3)", "smalldatetime" => "timestamp(0)", "datetime2" => "timestamp", "time" => "time",
            "datetimeoffset" => "timestamptz", "nvarchar" or "varchar" => max ? "text" : "varchar" + a,
            "nchar" or "char" => "char" + a, "ntext" or "text" or "xml" or "sql_variant" => "text", "sysname" => "varchar(128)",
            "varbinary" or "binary" or "image" or "rowversion" => "bytea", "uniqueidentifier" => "uuid",
            "int" or "integer" => "integer", var other => other + a
        };
    }

    /// <summary>Maps the type starting at t[i] (with its parenthesised arguments) in place.</summary>
    static void MapTypeAt(List<Tok> t, int i)
    {
        string args = null; int end = i;
        if (i + 1 < t.Count && t[i + 1].IsOp("(")) { end = Match(t, i + 1); args = Emit(t.GetRange(i + 2, end - i - 2)).Trim(); }
        var pg = MapType(t[i].Ident, args);
        var pre = t[i].Pre; t.RemoveRange(i, end - i + 1); t.Insert(i, new Tok(K.Raw, pg) { Pre = pre });
    }

    public static string MapTypeTokens(List<Tok> toks)
    {
        var t = new List<Tok>(toks);
        if (t.Count > 0 && TypeNames.Contains(t[0].Ident)) MapTypeAt(t, 0);
        return Emit(t).Trim();
    }

    static void Ddl(List<Tok> t, bool clean, bool ddl)
    {
        var openers = new Stack<string>();
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsOp("(")) { openers.Push(i > 0 && t[i - 1].Kind == K.Word ? t[i - 1].Up : ""); continue; }
            if (k.IsOp(")")) { if (openers.Count > 0) openers.Pop(); continue; }
            // COLLATE and its collation name are dropped in every statement. A comparison or
            // column that SQL Server would treat case-insensitively, or by another collation, here
            // uses PostgreSQL's default ordering.
            if (k.Is("COLLATE") && i + 1 < t.Count) { t.RemoveRange(i, 2); i--; continue; }
            if (clean)
            {
                // CLUSTERED, NONCLUSTERED, ROWGUIDCOL and SPARSE are dropped. This also removes
                // the ON PRIMARY and TEXTIMAGE_ON filegroup clauses, so none of the storage layout
                // SQL Server would apply is kept.
                if (k.IsAny("CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL", "SPARSE")) { t.RemoveAt(i); i--; continue; }
                if (k.Is("NOT") && i + 2 < t.Count && t[i + 1].Is("FOR") && t[i + 2].Is("REPLICATION")) { t.RemoveRange(i, 3); i--; continue; }
                if (k.Is("ON") && i + 1 < t.Count && t[i + 1].Ident.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) && !(i + 2 < t.Count && t[i + 2].Is("KEY")))
                { t.RemoveRange(i, 2); i--; continue; }
                if (k.IsAny("TEXTIMAGE_ON", "FILESTREAM_ON") && i + 1 < t.Count) { t.RemoveRange(i, 2); i--; continue; }
                if (k.Is("WITH") && i + 1 < t.Count && t[i + 1].IsAny("CHECK", "NOCHECK")) { t.RemoveRange(i, 2); i--; continue; }
                if (k.Is("IDENTITY"))
                {
                    string extra = "";
                    if (i + 1 < t.Count && t[i + 1].IsOp("("))
                    {
                        int close = Match(t, i + 1); var a = Args(t, i + 1, close);
                        string seed = a.Count > 0 ? Emit(a[0]).Trim() : "1", inc = a.Count > 1 ? Emit(a[1]).Trim() : "1";
                        if (seed != "1" || inc != "1") extra = $" (START WITH {seed} INCREMENT BY {inc})";
                        t.RemoveRange(i + 1, close - i);
                    }
                    // SQL Server rejects an explicit value for an IDENTITY column unless
                    // IDENTITY_INSERT is ON. GENERATED BY DEFAULT accepts an explicit value at any
                    // time, so such inserts succeed here where SQL Server would fail.
                    t[i] = new Tok(K.Raw, "GENERATED BY DEFAULT AS IDENTITY" + extra) { Pre = k.Pre };
                    continue;
                }
                int after = i + 1; while (after < t.Count && t[after].IsAny("CLUSTERED", "NONCLUSTERED")) after++;
                if ((k.Is("KEY") && i > 0 && t[i - 1].Is("PRIMARY")) || (k.Is("UNIQUE") && !(after < t.Count && t[after].Is("INDEX"))))
                {
                    int j = i + 1; while (j < t.Count && t[j].IsAny("CLUSTERED", "NONCLUSTERED")) t.RemoveAt(j);
                    if (j < t.Count && t[j].IsOp("("))
                    {
                        int close = Match(t, j);
                        // ASC and DESC inside a PRIMARY KEY or UNIQUE column list are removed, so
                        // the key's index is always built ascending. SQL Server would honour a
                        // DESC key order.
                        for (int m = close - 1; m > j; m--) if (t[m].IsAny("ASC", "DESC")) t.RemoveAt(m);
                    }
                }
            }
            if ((k.Kind == K.Word || k.Kind == K.QId) && TypeNames.Contains(k.Ident) && i > 0 && !(i + 1 < t.Count && t[i + 1].IsOp(".")))
            {
                var prev = t[i - 1];
                bool castAs = prev.Is("AS") && openers.Count > 0 && openers.Peek() == "CAST";
                bool defPos = ddl && (prev.Kind == K.Var || prev.IsIdent || prev.IsAny("RETURNS", "TYPE"));
                if (castAs || defPos) MapTypeAt(t, i);
            }
        }
    }

    static void AlterTable(List<Tok> t)
    {
        // ALTER TABLE x {CHECK|NOCHECK} CONSTRAINT ... is a no-op (recognised by the caller); here the clause forms:
        int i = 2; while (i < t.Count && (t[i].IsIdent || t[i].IsOp("."))) i++;
        if (i >= t.Count) return;
        if (t[i].Is("ADD"))
        {
            int j = i + 1; if (j + 1 < t.Count && t[j].Is("CONSTRAINT")) j += 2;
            int forAt = t.FindIndex(j, x => x.Is("FOR"));
            if (j < t.Count && t[j].Is("DEFAULT") && forAt > 0 && forAt + 1 < t.Count)
            {   // ADD [CONSTRAINT n] DEFAULT expr FOR col  ->  ALTER COLUMN col SET DEFAULT expr
                var expr = t.GetRange(j + 1, forAt - j - 1); var col = t[forAt + 1];
                t.RemoveRange(i, t.Count - i);
                t.Add(Tok.Raw("ALTER COLUMN")); t.Add(col); t.Add(Tok.Raw("SET DEFAULT")); t.AddRange(expr);
                return;
            }
        }
        if (t[i].Is("ALTER") && i + 2 < t.Count && t[i + 1].Is("COLUMN"))
        {   // ALTER COLUMN c type [NULL|NOT NULL]
            var col = t[i + 2]; string nullability = null;
            if (t[^1].Is("NULL")) { if (t.Count > 1 && t[^2].Is("NOT")) { nullability = "SET NOT NULL"; t.RemoveRange(t.Count - 2, 2); } else { nullability = "DROP NOT NULL"; t.RemoveAt(t.Count - 1); } }
            t.Insert(i + 3, Tok.Raw("TYPE"));
            if (nullability != null) { t.Add(new Tok(K.Op, ",") { Pre = "" }); t.Add(Tok.Raw("ALTER COLUMN")); t.Add(col); t.Add(Tok.Raw(nullability)); }
            return;
        }
        if (t[i].IsAny("ADD", "DROP"))
        {   // ADD a int, b int -> ADD a int, ADD b int (same for DROP COLUMN / DROP CONSTRAINT)
            string head = t[i].Up;
            if (head == "DROP" && i + 1 < t.Count && t[i + 1].IsAny("COLUMN", "CONSTRAINT")) head += " " + t[i + 1].Up;
            int depth = 0;
            for (int j = i + 1; j < t.Count; j++)
            {
                if (t[j].IsOp("(")) depth++; else if (t[j].IsOp(")")) depth--;
                else if (depth == 0 && t[j].IsOp(",") && j + 1 < t.Count && !t[j + 1].IsAny("ADD", "DROP", "ALTER")) t.Insert(j + 1, Tok.Raw(head));
            }
        }
    }

    static void Top(List<Tok> t)
    {
        for (int i = t.Count - 1; i >= 0; i--)
        {
            if (!t[i].Is("SELECT")) continue;
            int j = i + 1; if (j < t.Count && t[j].IsAny("DISTINCT", "ALL")) j++;
            if (j >= t.Count || !t[j].Is("TOP")) continue;
            int k = j + 1; List<Tok> expr;
            if (k < t.Count && t[k].IsOp("(")) { int close = Match(t, k); expr = t.GetRange(k, close - k + 1); k = close + 1; }
            else { expr = new List<Tok> { t[k] }; k++; }
            // For TOP n PERCENT no LIMIT is inserted and the TOP clause is simply removed, so the
            // query returns every row. SQL Server returns only that percentage of the rows.
            bool percent = k < t.Count && t[k].Is("PERCENT"); if (percent) k++;
            // WITH TIES is dropped and a plain LIMIT is used. Rows that tie with the last one on
            // the ORDER BY are cut off here, while SQL Server would include them.
            if (k + 1 < t.Count && t[k].Is("WITH") && t[k + 1].Is("TIES")) k += 2;
            int depth = 0, e = i;
            for (; e < t.Count; e++)
            {
                if (t[e].IsOp("(")) depth++;
                else if (t[e].IsOp(")")) { if (depth == 0) break; depth--; }
            }
            if (!percent) { t.Insert(e, Tok.Raw("LIMIT")); t.InsertRange(e + 1, expr.Select(x => x)); }
            t.RemoveRange(j, k - j);
        }
    }

    static void Apply(List<Tok> t)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (t[i].Is("CROSS") && t[i + 1].Is("APPLY")) { t[i] = new Tok(K.Raw, "CROSS JOIN LATERAL") { Pre = t[i].Pre }; t.RemoveAt(i + 1); }
            else if (t[i].Is("OUTER") && t[i + 1].Is("APPLY"))
            {
                t[i] = new Tok(K.Raw, "LEFT JOIN LATERAL") { Pre = t[i].Pre }; t.RemoveAt(i + 1);
                int k = i + 1;
                if (k < t.Count && t[k].IsOp("(")) k = Match(t, k) + 1;
                else
                {
                    while (k + 1 < t.Count && t[k + 1].IsOp(".")) k += 2;
                    k++; if (k < t.Count && t[k].IsOp("(")) k = Match(t, k) + 1;
                }
                if (k < t.Count && t[k].Is("AS")) k++;
                if (k < t.Count && t[k].IsIdent) k++;
                if (k < t.Count && t[k].IsOp("(")) k = Match(t, k) + 1;
                t.Insert(k, Tok.Raw("ON TRUE"));
            }
        }
    }

    static readonly HashSet<string> SelectListEnd = new(StringComparer.OrdinalIgnoreCase) {
        "FROM","INTO","WHERE","GROUP","ORDER","HAVING","UNION","EXCEPT","INTERSECT","LIMIT","OPTION","FOR","WINDOW" };

    /// <summary>SELECT name = expr  ->  SELECT expr AS name</summary>
    static void SelectAliases(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Is("SELECT")) continue;
            int s = i + 1; if (s < t.Count && t[s].IsAny("DISTINCT", "ALL")) s++;
            int depth = 0, k = s;
            for (; k <= t.Count; k++)
            {
                bool end = k == t.Count || (depth == 0 && (t[k].IsOp(",") || (t[k].Kind == K.Word && SelectListEnd.Contains(t[k].Text)))) || (t[k].IsOp(")") && depth == 0);
                if (!end) { if (t[k].IsOp("(")) depth++; else if (t[k].IsOp(")")) depth--; continue; }
                if (k - s >= 3 && t[s].IsIdent && t[s + 1].IsOp("="))
                {
                    var name = t[s]; var pre = name.Pre;
                    var expr = t.GetRange(s + 2, k - s - 2);
                    expr[0] = new Tok(expr[0].Kind, expr[0].Text, expr[0].Name) { Pre = pre };
                    t.RemoveRange(s, k - s); t.InsertRange(s, expr);
                    t.Insert(s + expr.Count, Tok.Raw("AS")); t.Insert(s + expr.Count + 1, new Tok(name.Kind, name.Text, name.Name));
                }
                if (k == t.Count || !t[k].IsOp(",")) break;
                s = k + 1;
            }
        }
    }

    // ---------------------------------------------------------------- names (result columns in the case T-SQL wrote them)
    /// <summary>Identifiers of a statement: aliases (after AS or an expression) and all others, keyed lower-case.</summary>
    public static void Names(List<Tok> t, Dictionary<string, string> aliases, Dictionary<string, string> others)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (!k.IsIdent || (i + 1 < t.Count && t[i + 1].IsOp("("))) continue;
            var prev = i > 0 ? t[i - 1] : null;
            bool alias = prev != null && (prev.Is("AS") || prev.Is("END") || prev.IsOp(")") || prev.Kind is K.Num or K.Str or K.QId or K.Var || prev.IsIdent);
            (alias ? aliases : others).TryAdd(k.Ident.ToLowerInvariant(), k.Ident);
        }
    }

    /// <summary>Identifiers a DDL statement defines (to record the schema's spelling).</summary>
    public static IEnumerable<string> DdlNames(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
            if (t[i].IsIdent && !(i + 1 < t.Count && t[i + 1].IsOp("(") && t[i].Kind == K.Word) && !TypeNames.Contains(t[i].Ident))
                yield return t[i].Ident;
    }

    // ---------------------------------------------------------------- CREATE FUNCTION / PROCEDURE headers
    public sealed class RParam { public string Name, PgType; public List<Tok> Default; public bool Output; }

    public sealed class Routine
    {
        public bool IsFunction, OrAlter, ReturnsTable; public string Name, PgName;
        public List<RParam> Params = new(); public List<Tok> ReturnType, Body; public int BodyStart;

        public static Routine Parse(List<Tok> t)
        {
            var r = new Routine(); int p = 0;
            if (t[p].Is("ALTER")) { r.OrAlter = true; p++; }
            else { p++; if (t[p].Is("OR")) { r.OrAlter = true; p += 2; } }
            r.IsFunction = t[p].Is("FUNCTION"); p++;
            var nameToks = new List<Tok> { t[p] };
            while (p + 2 < t.Count && t[p + 1].IsOp(".")) { nameToks.Add(t[p + 1]); nameToks.Add(t[p + 2]); p += 2; }
            p++;
            r.Name = nameToks[^1].Ident; r.PgName = Emit(nameToks).Replace(" ", "");
            bool paren = p < t.Count && t[p].IsOp("("); if (paren) p++;
            while (p < t.Count)
            {
                if (paren && t[p].IsOp(")")) { p++; break; }
                if (!paren && t[p].IsAny("AS", "WITH")) break;
                if (t[p].IsOp(",")) { p++; continue; }
                if (t[p].Kind != K.Var) throw new SqlError(102, $"Incorrect syntax near '{t[p].Text}'.");
                var rp = new RParam { Name = t[p].Text[1..].ToLowerInvariant() }; p++;
                if (t[p].Is("AS")) p++;
                var type = new List<Tok>(); int depth = 0;
                for (; p < t.Count; p++)
                {
                    if (t[p].IsOp("(")) depth++; else if (t[p].IsOp(")")) { if (depth == 0) break; depth--; }
                    if (depth == 0 && (t[p].IsOp(",") || t[p].IsOp("=") || t[p].IsAny("OUTPUT", "OUT", "READONLY") || (!paren && t[p].IsAny("AS", "WITH")))) break;
                    type.Add(t[p]);
                }
                rp.PgType = MapTypeTokens(type);
                if (p < t.Count && t[p].IsOp("="))
                {
                    p++; rp.Default = new List<Tok>();
                    for (depth = 0; p < t.Count; p++)
                    {
                        if (t[p].IsOp("(")) depth++; else if (t[p].IsOp(")")) { if (depth == 0) break; depth--; }
                        if (depth == 0 && (t[p].IsOp(",") || t[p].IsAny("OUTPUT", "OUT", "READONLY") || (!paren && t[p].IsAny("AS", "WITH")))) break;
                        rp.Default.Add(t[p]);
                    }
                }
                // OUTPUT and OUT mark a parameter as output. READONLY is accepted and skipped
                // without any effect on the parameter.
                while (p < t.Count && t[p].IsAny("OUTPUT", "OUT", "READONLY")) { rp.Output |= !t[p].Is("READONLY"); p++; }
                r.Params.Add(rp);
            }
            if (r.IsFunction)
            {
                if (!t[p].Is("RETURNS")) throw new SqlError(102, "Incorrect syntax near RETURNS.");
                p++;
                if (t[p].Is("TABLE")) { r.ReturnsTable = true; p++; }
                else if (t[p].Kind == K.Var) throw new SqlError(50000, "The SQL Server stand-in does not support multi-statement table-valued functions.");
                else
                {
                    r.ReturnType = new List<Tok>();
                    while (p < t.Count && !t[p].IsAny("AS", "WITH")) r.ReturnType.Add(t[p++]);
                }
            }
            if (p < t.Count && t[p].Is("WITH")) while (p < t.Count && !t[p].Is("AS")) p++;
            if (p >= t.Count || !t[p].Is("AS")) throw new SqlError(102, "Incorrect syntax near the routine body.");
            p++;
            r.Body = t.GetRange(p, t.Count - p); r.BodyStart = p < t.Count ? t[p].Start : 0;
            return r;
        }
    }
}

sealed class SqlError : Exception
{
    public int Number; public byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}
