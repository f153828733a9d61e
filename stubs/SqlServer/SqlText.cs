// Stand-in for SQL Server (which cannot run here): reads T-SQL (tokens, statements of a batch) and rewrites the
// forms the project sends (LINQ to SQL's SQL 2008 queries, its raw SQL, the schema script) into SQLite SQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    enum TK { Word, Ident, Str, Num, Var, Op, Raw }

    class Tok
    {
        public TK K; public string S;
        public Tok(TK k, string s) { K = k; S = s; }
        public bool Is(string w) => K == TK.Word && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
        public bool IsOp(string o) => K == TK.Op && S == o;
        public string Up => K == TK.Word ? S.ToUpperInvariant() : null;
        public override string ToString() =>
            K == TK.Ident ? "\"" + S.Replace("\"", "\"\"") + "\"" : K == TK.Str ? "'" + S.Replace("'", "''") + "'" : S;
    }

    // ---------------- statements of a batch ----------------
    abstract class Stmt { }
    class SqlStmt : Stmt { public List<Tok> T; }
    class IfStmt : Stmt { public List<Tok> Cond; public Stmt Then, Else; }
    class Block : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    class TranStmt : Stmt { public string Verb; }
    class ExecStmt : Stmt { public string RetVar, Proc; public List<ExecArg> Args = new List<ExecArg>(); }
    class ExecArg { public string Name; public Tok Value; public bool Output; }
    class SkipStmt : Stmt { }

    static class SqlText
    {
        public static List<Tok> Lex(string sql)
        {
            var r = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    for (i++; i < n; i++)
                    {
                        if (sql[i] == close)
                        {
                            if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i++; continue; }
                            break;
                        }
                        sb.Append(sql[i]);
                    }
                    if (i >= n) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                    i++;
                    r.Add(new Tok(c == '\'' ? TK.Str : TK.Ident, sb.ToString()));
                    continue;
                }
                int s0 = i;
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    r.Add(new Tok(c == '@' ? TK.Var : TK.Word, sql.Substring(s0, i - s0)));
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                    {
                        i += 2; while (i < n && Uri.IsHexDigit(sql[i])) i++;
                        r.Add(new Tok(TK.Raw, "X'" + sql.Substring(s0 + 2, i - s0 - 2) + "'"));
                        continue;
                    }
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+'))
                    { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
                    r.Add(new Tok(TK.Num, sql.Substring(s0, i - s0)));
                    continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "||")
                { r.Add(new Tok(TK.Op, two)); i += 2; continue; }
                r.Add(new Tok(TK.Op, c.ToString())); i++;
            }
            return r;
        }

        // ---------------- batch → statements ----------------
        static readonly HashSet<string> StartWords = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END",
            "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "SET", "DECLARE", "PRINT", "USE", "COMMIT", "ROLLBACK", "RETURN", "TRUNCATE", "MERGE" };

        public static List<Stmt> Parse(string sql)
        {
            int i = 0;
            return ParseList(Lex(sql), ref i, false);
        }

        static List<Stmt> ParseList(List<Tok> t, ref int i, bool untilEnd)
        {
            var list = new List<Stmt>();
            while (i < t.Count)
            {
                if (t[i].IsOp(";")) { i++; continue; }
                if (untilEnd && t[i].Is("END")) { i++; return list; }
                list.Add(ParseOne(t, ref i));
            }
            if (untilEnd) throw new SqlError(102, "Incorrect syntax near the end of the batch: BEGIN without END.");
            return list;
        }

        static Stmt ParseOne(List<Tok> t, ref int i)
        {
            string w = t[i].Up;
            string next = i + 1 < t.Count ? t[i + 1].Up : null;
            switch (w)
            {
                case "IF":
                    {
                        int start = ++i;
                        i = CondEnd(t, i);
                        var s = new IfStmt { Cond = t.GetRange(start, i - start) };
                        if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near the end of the IF condition.");
                        s.Then = ParseOne(t, ref i);
                        while (i < t.Count && t[i].IsOp(";")) i++;
                        if (i < t.Count && t[i].Is("ELSE")) { i++; s.Else = ParseOne(t, ref i); }
                        return s;
                    }
                case "BEGIN":
                    if (next == "TRAN" || next == "TRANSACTION") { i = End(t, i + 1); return new TranStmt { Verb = "BEGIN" }; }
                    if (next == "TRY" || next == "CATCH") throw new SqlError(102, "BEGIN " + next + " is not supported by this stand-in.");
                    i++;
                    return new Block { Body = ParseList(t, ref i, true) };
                case "COMMIT": case "ROLLBACK":
                    i = End(t, i); return new TranStmt { Verb = w };
                case "EXEC": case "EXECUTE":
                    {
                        int end = End(t, i);
                        var s = ParseExec(t.GetRange(i + 1, end - i - 1));
                        i = end; return s;
                    }
                case "CREATE": case "ALTER":
                    {
                        string what = next == "OR" ? (i + 3 < t.Count ? t[i + 3].Up : null) : next;
                        if (what == "PROC" || what == "PROCEDURE" || what == "FUNCTION" || what == "TRIGGER")
                        { i = t.Count; return new SkipStmt(); } // procedures are built into the stand-in; the rest of the batch is the body
                        if (what == "VIEW") { var v = new SqlStmt { T = t.GetRange(i, t.Count - i) }; i = t.Count; return v; }
                        break;
                    }
                case "SET": case "PRINT": case "USE": case "RETURN":
                    if (w == "SET" && i + 1 < t.Count && t[i + 1].K == TK.Var) throw new SqlError(102, "Variables are not supported by this stand-in.");
                    // SET options, PRINT, USE and RETURN are dropped. PRINT sends no message and
                    // USE does not change the database. RETURN does not end the batch, so later
                    // statements still run, unlike in SQL Server.
                    i = End(t, i); return new SkipStmt();
                case "DECLARE":
                    throw new SqlError(102, "DECLARE is not supported by this stand-in.");
            }
            int e = End(t, i);
            var st = new SqlStmt { T = t.GetRange(i, e - i) };
            i = e;
            return st;
        }

        /// <summary>Index of the first token after the statement starting at <paramref name="start"/>.</summary>
        static int End(List<Tok> t, int start)
        {
            string first = t[start].Up;
            int depth = 0, cases = 0;
            bool values = false, select = first == "SELECT", set = false;
            for (int i = start + 1; i < t.Count; i++)
            {
                var k = t[i];
                if (k.IsOp("(")) depth++;
                else if (k.IsOp(")")) depth--;
                else if (k.IsOp(";") && depth == 0) return i;
                if (k.K != TK.Word || depth != 0) continue;
                string w = k.Up, prev = t[i - 1].Up;
                if (w == "CASE") { cases++; continue; }
                if (w == "END" && cases > 0) { cases--; continue; }
                if (cases > 0) continue;
                if (w == "VALUES") values = true;
                if (!StartWords.Contains(w)) continue;
                if (w == "SELECT")
                {
                    if ((first == "INSERT" && !values || first == "WITH") && !select) { select = true; continue; }
                    if (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT") continue;
                }
                if (w == "SET" && first == "UPDATE" && !set) { set = true; continue; }
                if ((w == "DELETE" || w == "UPDATE") && prev == "ON") continue;
                if (first == "ALTER" && (w == "DROP" || w == "ALTER")) continue;
                if (first == "DROP" && w == "IF") continue;
                return i;
            }
            return t.Count;
        }

        /// <summary>End of an IF condition: the first statement keyword outside parentheses.</summary>
        static int CondEnd(List<Tok> t, int i)
        {
            int depth = 0;
            for (; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")")) depth--;
                else if (depth == 0 && t[i].K == TK.Word && StartWords.Contains(t[i].Up) && t[i].Up != "END" && t[i].Up != "ELSE") return i;
            }
            return i;
        }

        static ExecStmt ParseExec(List<Tok> t)
        {
            var s = new ExecStmt();
            int i = 0;
            if (t.Count > 1 && t[0].K == TK.Var && t[1].IsOp("=")) { s.RetVar = t[0].S.ToLowerInvariant(); i = 2; }
            var name = new StringBuilder();
            if (i < t.Count && (t[i].K == TK.Word || t[i].K == TK.Ident))
            {
                name.Append(t[i++].S);
                while (i + 1 < t.Count && t[i].IsOp(".") && (t[i + 1].K == TK.Word || t[i + 1].K == TK.Ident)) { name.Append('.').Append(t[i + 1].S); i += 2; }
            }
            s.Proc = name.ToString();
            while (i < t.Count)
            {
                var a = new ExecArg();
                if (t[i].K == TK.Var && i + 1 < t.Count && t[i + 1].IsOp("=")) { a.Name = t[i].S.ToLowerInvariant(); i += 2; }
                if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near '='.");
                if (t[i].IsOp("-") && i + 1 < t.Count && t[i + 1].K == TK.Num) { a.Value = new Tok(TK.Num, "-" + t[i + 1].S); i += 2; }
                else a.Value = t[i++];
                if (i < t.Count && (t[i].Is("OUTPUT") || t[i].Is("OUT"))) { a.Output = true; i++; }
                s.Args.Add(a);
                if (i < t.Count)
                {
                    if (!t[i].IsOp(",")) throw new SqlError(102, $"Incorrect syntax near '{t[i]}'.");
                    i++;
                }
            }
            return s;
        }
    }

    /// <summary>Rewrites one T-SQL statement into SQLite SQL.</summary>
    class Translator
    {
        public static readonly HashSet<string> Schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "dbo", "due_sync", "due_utils", "INFORMATION_SCHEMA" };

        public readonly List<string> Vars = new List<string>();
        readonly bool ddl;
        readonly string now;

        public Translator(bool ddl)
        {
            this.ddl = ddl;
            now = SqlType.Canon(SqlType.RoundToDatetime(DateTime.Now));
        }

        /// <summary>The SQLite table name of a (schema, table): dbo tables keep their name, others are "schema.table".</summary>
        public static string TableName(string schema, string table) =>
            string.IsNullOrEmpty(schema) || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? table : schema + "." + table;

        public string Translate(List<Tok> src)
        {
            var o = Rewrite(src);
            ApplyTop(o);
            return Join(o);
        }

        public static string Join(List<Tok> o)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < o.Count; i++)
            {
                if (i > 0 && !o[i].IsOp(".") && !o[i - 1].IsOp(".")) sb.Append(' ');
                sb.Append(o[i]);
            }
            return sb.ToString();
        }

        static Tok Op(string s) => new Tok(TK.Op, s);
        static Tok Raw(string s) => new Tok(TK.Raw, s);

        public List<Tok> Rewrite(List<Tok> src)
        {
            var o = new List<Tok>();
            for (int i = 0; i < src.Count; i++)
            {
                var k = src[i];
                switch (k.K)
                {
                    case TK.Str:
                        o.Add(k);
                        // Every string literal outside DDL gets COLLATE NOCASE, so comparisons
                        // with it ignore case for ASCII letters only, whatever the column's SQL
                        // Server collation. A literal right after ESCAPE is left bare.
                        if (!ddl && !(i > 0 && src[i - 1].Is("ESCAPE"))) o.Add(Raw("COLLATE NOCASE"));
                        break;
                    case TK.Var:
                        if (k.S.StartsWith("@@"))
                        {
                            string v = k.S.ToUpperInvariant();
                            // @@IDENTITY and SCOPE_IDENTITY() both become last_insert_rowid(), so
                            // they give the same value even when a trigger inserts, where SQL
                            // Server tells them apart. Any other @@ name, such as @@TRANCOUNT,
                            // raises error 137 here.
                            if (v == "@@IDENTITY") o.Add(Raw("last_insert_rowid()"));
                            else if (v == "@@ROWCOUNT") o.Add(Raw("changes()"));
                            else throw new SqlError(137, $"Must declare the scalar variable \"{k.S}\".");
                            break;
                        }
                        string name = k.S.ToLowerInvariant();
                        if (!Vars.Contains(name)) Vars.Add(name);
                        o.Add(new Tok(TK.Var, name));
                        break;
                    case TK.Word: case TK.Ident:
                        i = Name(src, i, o);
                        break;
                    default:
                        o.Add(k);
                        break;
                }
            }
            return o;
        }

        /// <summary>A word, a function call or a dotted name starting at src[i]; returns the index of its last token.</summary>
        int Name(List<Tok> src, int i, List<Tok> o)
        {
            var k = src[i];
            bool call = i + 1 < src.Count && src[i + 1].IsOp("(");
            if (k.K == TK.Word && !(i + 2 < src.Count && src[i + 1].IsOp(".")))
            {
                string w = k.Up;
                if (call)
                {
                    int close = Close(src, i + 1);
                    switch (w)
                    {
                        case "GETDATE": case "SYSDATETIME": case "GETUTCDATE":
                            // In DDL the time comes from SQLite's strftime when the row is
                            // written. Elsewhere GETDATE, SYSDATETIME and CURRENT_TIMESTAMP become
                            // the literal taken when this Translator was built. SYSDATETIME is
                            // rounded to datetime precision, not kept at SQL Server's
                            // 100-nanosecond datetime2 precision.
                            if (ddl) o.AddRange(new[] { Op("("), Raw("strftime('%Y-%m-%d %H:%M:%f','now'" + (w == "GETUTCDATE" ? "" : ",'localtime'") + ")"), Op(")") });
                            else o.Add(new Tok(TK.Str, w == "GETUTCDATE" ? SqlType.Canon(SqlType.RoundToDatetime(DateTime.UtcNow)) : now));
                            return close;
                        case "SCOPE_IDENTITY": o.Add(Raw("last_insert_rowid()")); return close;
                        case "ISNULL": o.Add(Raw("IFNULL")); return i;
                        // SQLite's LENGTH counts trailing spaces, which SQL Server's LEN ignores,
                        // so 'ab ' gives 3 here and 2 there.
                        case "LEN": o.Add(Raw("LENGTH")); return i;
                        case "CONVERT": case "CAST": return Cast(src, i, close, o);
                    }
                }
                if (w == "COLLATE" && i + 1 < src.Count)
                {
                    // Any collation name containing _CS becomes BINARY and every other one becomes
                    // NOCASE. NOCASE folds only ASCII letters and compares accented letters
                    // exactly, so accent-insensitive or non-ASCII case-insensitive comparisons in
                    // SQL Server can give other results here.
                    o.Add(Raw(src[i + 1].S.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 ? "COLLATE BINARY" : "COLLATE NOCASE"));
                    return i + 1;
                }
                if (w == "CURRENT_TIMESTAMP") { o.Add(ddl ? Raw("(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))") : new Tok(TK.Str, now)); return i; }
                o.Add(k.S.StartsWith("#") ? new Tok(TK.Ident, k.S) : k);
                return i;
            }
            var parts = new List<Tok> { k };
            while (i + 2 < src.Count && src[i + 1].IsOp(".") && (src[i + 2].K == TK.Word || src[i + 2].K == TK.Ident || src[i + 2].IsOp("*")))
            {
                parts.Add(src[i + 2]); i += 2;
            }
            if (parts.Count >= 2 && parts[0].K != TK.Op && Schemas.Contains(parts[0].S) && !parts[1].IsOp("*"))
            {
                string table = TableName(parts[0].S, parts[1].S);
                parts.RemoveAt(0);
                parts[0] = new Tok(TK.Ident, table);
            }
            for (int p = 0; p < parts.Count; p++)
            {
                if (p > 0) o.Add(Op("."));
                o.Add(parts[p].IsOp("*") ? parts[p] : new Tok(TK.Ident, parts[p].S));
            }
            return i;
        }

        /// <summary>Index of the ')' that closes the '(' at <paramref name="open"/>.</summary>
        internal static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")") && --depth == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax: missing ')'.");
        }

        /// <summary>CONVERT(type, expr[, style]) / CAST(expr AS type) → the SQLite form that gives the same stored value.</summary>
        int Cast(List<Tok> src, int i, int close, List<Tok> o)
        {
            bool convert = src[i].Is("CONVERT");
            int split = -1, depth = 0, style = close;
            for (int j = i + 2; j < close; j++)
            {
                if (src[j].IsOp("(")) depth++;
                else if (src[j].IsOp(")")) depth--;
                else if (depth == 0 && (convert ? src[j].IsOp(",") : src[j].Is("AS")))
                {
                    if (split < 0) split = j; else if (convert) { style = j; break; }
                }
            }
            if (split < 0) throw new SqlError(102, $"Incorrect syntax near '{src[i].S}'.");
            var typeToks = convert ? src.GetRange(i + 2, split - i - 2) : src.GetRange(split + 1, close - split - 1);
            var expr = Rewrite(convert ? src.GetRange(split + 1, style - split - 1) : src.GetRange(i + 2, split - i - 2));
            var type = SqlType.Parse(TypeText(typeToks));
            if (type != null && type.IsDate)
            {
                // A date CONVERT ignores its style argument and only brings the value to the
                // stored 'yyyy-MM-dd HH:mm:ss.fff' form, where SQL Server would parse or format by
                // that style.
                o.Add(Op("(")); o.Add(Raw(CanonDate("(" + Join(expr) + ")", type.Kind == Kind.Date))); o.Add(Op(")"));
                return close;
            }
            bool dec = type != null && type.Kind == Kind.Decimal;
            // A DECIMAL target becomes ROUND(CAST(expr AS REAL), scale), so the value is a double.
            // Digits beyond double precision are lost, unlike SQL Server's exact decimal, and the
            // declared precision is never checked, so overflow raises no error.
            if (dec) { o.Add(Raw("ROUND")); o.Add(Op("(")); }
            o.Add(Raw("CAST")); o.Add(Op("("));
            o.AddRange(expr);
            string target = type == null || type.IsText || type.Kind == Kind.Guid ? "TEXT"
                : type.Kind == Kind.Float || type.Kind == Kind.Real || dec ? "REAL" : type.Kind == Kind.VarBinary ? "BLOB" : "INTEGER";
            o.Add(Raw("AS " + target)); o.Add(Op(")"));
            if (dec) { o.Add(Op(",")); o.Add(new Tok(TK.Num, type.Scale.ToString(CultureInfo.InvariantCulture))); o.Add(Op(")")); }
            if (target == "TEXT") o.Add(Raw("COLLATE NOCASE"));
            return close;
        }

        /// <summary>SQL that brings a date value to the stored form 'yyyy-MM-dd HH:mm:ss.fff' (also from 'yyyyMMdd' and ISO 'T' forms).</summary>
        public static string CanonDate(string c, bool dateOnly)
        {
            string d = $"COALESCE(strftime('%Y-%m-%d {(dateOnly ? "00:00:00.000" : "%H:%M:%f")}', CASE WHEN {c} GLOB '[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]*' " +
                $"THEN substr({c},1,4)||'-'||substr({c},5,2)||'-'||substr({c},7,2)||substr({c},9) ELSE {c} END), {c})";
            return $"CASE WHEN typeof({c}) = 'text' OR (typeof({c}) = 'integer' AND length({c}) = 8) THEN {d} ELSE {c} END";
        }

        /// <summary>A type written as tokens ("NVarChar", "(", "MAX", ")") as one declared-type string; MAX becomes -1 for SQLite.</summary>
        public static string TypeText(List<Tok> t)
        {
            var sb = new StringBuilder();
            foreach (var k in t)
            {
                string s = k.S.ToUpperInvariant();
                sb.Append(s == "MAX" ? "-1" : s);
            }
            string r = sb.ToString();
            return r == "SYSNAME" ? "NVARCHAR(128)" : r;
        }

        /// <summary>SELECT TOP (n) … → SELECT … LIMIT n, at the end of that SELECT's own parenthesis level.</summary>
        static void ApplyTop(List<Tok> o)
        {
            var pending = new List<KeyValuePair<int, List<Tok>>>();
            int depth = 0;
            for (int i = 0; i < o.Count; i++)
            {
                var k = o[i];
                if (k.IsOp("(")) { depth++; continue; }
                if (k.IsOp(")"))
                {
                    for (int p = pending.Count - 1; p >= 0; p--)
                        if (pending[p].Key == depth)
                        {
                            var lim = new List<Tok> { Raw("LIMIT") }; lim.AddRange(pending[p].Value);
                            o.InsertRange(i, lim); i += lim.Count; pending.RemoveAt(p);
                        }
                    depth--; continue;
                }
                if (!k.Is("SELECT")) continue;
                int j = i + 1;
                while (j < o.Count && (o[j].Is("DISTINCT") || o[j].Is("ALL"))) j++;
                if (j >= o.Count || !o[j].Is("TOP")) continue;
                int end = j + 1;
                if (end < o.Count && o[end].IsOp("(")) end = Close(o, end);
                var n = o.GetRange(j + 1, end - j);
                if (end + 1 < o.Count && (o[end + 1].Is("PERCENT") || o[end + 1].Is("WITH")))
                    throw new SqlError(102, "TOP … PERCENT / WITH TIES is not supported by this stand-in.");
                o.RemoveRange(j, end - j + 1);
                pending.Add(new KeyValuePair<int, List<Tok>>(depth, n));
            }
            foreach (var p in pending.OrderByDescending(x => x.Key))
            {
                o.Add(Raw("LIMIT")); o.AddRange(p.Value);
            }
        }

        /// <summary>The SQL Server type of each top-level select item written as CONVERT/CAST (SQLite does not keep it).</summary>
        public static List<SqlType> SelectHints(List<Tok> t)
        {
            var hints = new List<SqlType>();
            if (t.Count == 0 || !t[0].Is("SELECT")) return hints;
            int i = 1;
            while (i < t.Count && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) i++;
            if (i < t.Count && t[i].Is("TOP")) i = i + 1 < t.Count && t[i + 1].IsOp("(") ? Close(t, i + 1) + 1 : i + 2;
            int start = i, depth = 0;
            for (; i <= t.Count; i++)
            {
                bool stop = i == t.Count || (depth == 0 && (t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("UNION") || t[i].Is("ORDER") || t[i].Is("GROUP") || t[i].Is("INTO")));
                if (stop || (depth == 0 && t[i].IsOp(",")))
                {
                    hints.Add(ItemHint(t, start, i));
                    start = i + 1;
                    if (stop) break;
                    continue;
                }
                if (t[i].IsOp("(")) depth++;
                else if (t[i].IsOp(")")) depth--;
            }
            return hints;
        }

        static SqlType ItemHint(List<Tok> t, int s, int e)
        {
            while (s < e && t[s].IsOp("(")) s++;
            if (e - s < 4 || !(t[s].Is("CONVERT") || t[s].Is("CAST")) || !t[s + 1].IsOp("(")) return null;
            int close = Close(t, s + 1);
            int rest = close + 1;
            while (rest < e && t[rest].IsOp(")")) rest++;
            if (rest < e && t[rest].Is("AS")) rest++;
            if (rest < e && (t[rest].K == TK.Word || t[rest].K == TK.Ident || t[rest].K == TK.Str)) rest++;
            if (rest != e) return null;
            if (t[s].Is("CONVERT"))
            {
                int c = s + 2; while (c < close && !t[c].IsOp(",")) c++;
                return SqlType.Parse(TypeText(t.GetRange(s + 2, c - s - 2)));
            }
            int a = close - 1, depth = 0;
            for (; a > s; a--)
            {
                if (t[a].IsOp(")")) depth++; else if (t[a].IsOp("(")) depth--;
                else if (depth == 0 && t[a].Is("AS")) break;
            }
            return SqlType.Parse(TypeText(t.GetRange(a + 1, close - a - 1)));
        }
    }
}
