// Stand-in for SQL Server (which cannot run here): runs the statements of a T-SQL batch on SQLite (one SQLite
// connection per client connection, all access serialised), creates the database from the schema scripts,
// implements dbo.GetNewId and due_utils.ConditionallyCreateColumn natively, and maps SQLite errors to SQL Server's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class Param { public string Name; public SqlType Type; public object Value; public bool Output; }
    class Col { public string Name; public SqlType Type; }
    class Result { public List<Col> Cols; public List<object[]> Rows; public int CurCmd; public long Count = -1; }

    class Engine : IDisposable
    {
        /// <summary>Every use of SQLite happens inside lock(Gate).</summary>
        public static readonly object Gate = new object();
        static string dbFile;
        const string Counters = "due_utils.tabNuoviId";

        readonly SqliteConnection conn;
        int tranCount;
        public bool InTransaction => tranCount > 0;

        public Engine()
        {
            conn = new SqliteConnection("Data Source=" + dbFile + ";Version=3;");
            conn.Open();
        }

        public void Dispose() => conn.Dispose();

        // ---------------- database creation ----------------

        const string InfoSchema = @"
CREATE VIEW IF NOT EXISTS ""INFORMATION_SCHEMA.TABLES"" AS SELECT 'DUE' AS TABLE_CATALOG,
 (CASE WHEN instr(name,'.')>0 THEN substr(name,1,instr(name,'.')-1) ELSE 'dbo' END) COLLATE NOCASE AS TABLE_SCHEMA,
 (CASE WHEN instr(name,'.')>0 THEN substr(name,instr(name,'.')+1) ELSE name END) COLLATE NOCASE AS TABLE_NAME,
 (CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END) AS TABLE_TYPE
 FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE 'INFORMATION!_SCHEMA.%' ESCAPE '!';
CREATE VIEW IF NOT EXISTS ""INFORMATION_SCHEMA.COLUMNS"" AS SELECT 'DUE' AS TABLE_CATALOG,
 (CASE WHEN instr(m.name,'.')>0 THEN substr(m.name,1,instr(m.name,'.')-1) ELSE 'dbo' END) COLLATE NOCASE AS TABLE_SCHEMA,
 (CASE WHEN instr(m.name,'.')>0 THEN substr(m.name,instr(m.name,'.')+1) ELSE m.name END) COLLATE NOCASE AS TABLE_NAME,
 c.name COLLATE NOCASE AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION, c.dflt_value AS COLUMN_DEFAULT,
 (CASE WHEN c.""notnull"" THEN 'NO' ELSE 'YES' END) AS IS_NULLABLE,
 lower(CASE WHEN instr(c.type,'(')>0 THEN substr(c.type,1,instr(c.type,'(')-1) ELSE c.type END) AS DATA_TYPE
 FROM sqlite_master m JOIN pragma_table_info(m.name) c
 WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!' AND m.name NOT LIKE 'INFORMATION!_SCHEMA.%' ESCAPE '!';";

        const string CountersTable = "CREATE TABLE IF NOT EXISTS \"" + Counters + "\" (NomeSchema NVARCHAR(128) COLLATE NOCASE NOT NULL, " +
            "NomeTabella NVARCHAR(128) COLLATE NOCASE NOT NULL, NomeColonna NVARCHAR(128) COLLATE NOCASE NOT NULL, UltimoId INT NOT NULL, " +
            "PRIMARY KEY (NomeSchema, NomeTabella, NomeColonna))";

        /// <summary>Opens the database file, creating it from the scripts (T-SQL batches split on GO lines) when it does not exist.</summary>
        public static void Init(string file, IEnumerable<string> scripts)
        {
            dbFile = file;
            bool create = !File.Exists(file);
            string current = "";
            try
            {
                lock (Gate)
                    using (var e = new Engine())
                    {
                        e.Raw(InfoSchema);
                        if (create)
                            foreach (var script in scripts)
                            {
                                current = script + ": ";
                                foreach (var batch in Regex.Split(File.ReadAllText(script), @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                                    if (batch.Trim().Length > 0) e.Run(batch, new Dictionary<string, Param>(), new List<Result>());
                            }
                        e.Raw(CountersTable);
                        using (var c = e.conn.CreateCommand())
                        {
                            c.CommandText = "SELECT name FROM sqlite_master WHERE instr(name,'.') > 0";
                            using (var r = c.ExecuteReader())
                                while (r.Read()) Translator.Schemas.Add(r.GetString(0).Split('.')[0]);
                        }
                    }
            }
            catch (Exception ex)
            {
                if (create) File.Delete(file);
                throw new Exception(current + Map(ex).Message, ex);
            }
        }

        void Raw(string sql)
        {
            using (var c = conn.CreateCommand()) { c.CommandText = sql; c.CommandTimeout = 0; c.ExecuteNonQuery(); }
        }

        // ---------------- transactions ----------------

        public void Begin() { if (tranCount++ == 0) Raw("BEGIN"); }

        public void Commit()
        {
            if (tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--tranCount == 0) Raw("COMMIT");
        }

        public void Rollback()
        {
            if (tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            tranCount = 0; Raw("ROLLBACK");
        }

        // ---------------- batches ----------------

        /// <summary>Runs a T-SQL batch; each statement's result goes to <paramref name="results"/> (also when a later one fails).</summary>
        public void Run(string sql, Dictionary<string, Param> env, List<Result> results)
        {
            try
            {
                foreach (var s in SqlText.Parse(sql)) Exec(s, env, results);
            }
            catch (Exception ex) { throw Map(ex); }
        }

        void Exec(Stmt s, Dictionary<string, Param> env, List<Result> results)
        {
            switch (s)
            {
                case Block b: foreach (var x in b.Body) Exec(x, env, results); break;
                case IfStmt f:
                    {
                        var tr = new Translator(false);
                        string cond = tr.Translate(f.Cond);
                        object v;
                        using (var c = Cmd("SELECT CASE WHEN " + cond + " THEN 1 ELSE 0 END", tr.Vars, env)) v = c.ExecuteScalar();
                        var branch = Convert.ToInt64(v) == 1 ? f.Then : f.Else;
                        if (branch != null) Exec(branch, env, results);
                        break;
                    }
                case TranStmt t:
                    if (t.Verb == "BEGIN") Begin(); else if (t.Verb == "COMMIT") Commit(); else Rollback();
                    break;
                case ExecStmt x: Proc(x, env); break;
                case SqlStmt q: Statement(q.T, env, results); break;
            }
        }

        SqliteCommand Cmd(string sql, IEnumerable<string> vars, Dictionary<string, Param> env)
        {
            var c = conn.CreateCommand();
            c.CommandText = sql;
            c.CommandTimeout = 0;
            foreach (var v in vars)
            {
                if (!env.TryGetValue(v, out var p)) throw new SqlError(137, $"Must declare the scalar variable \"{v}\".");
                c.Parameters.AddWithValue(v, SqlType.ToSqlite(p.Value));
            }
            return c;
        }

        object Scalar(string sql, params object[] args)
        {
            using (var c = conn.CreateCommand())
            {
                c.CommandText = sql; c.CommandTimeout = 0;
                for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue("@a" + i, SqlType.ToSqlite(args[i]));
                var v = c.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        void Statement(List<Tok> t, Dictionary<string, Param> env, List<Result> results)
        {
            string w0 = t[0].Up, w1 = t.Count > 1 ? t[1].Up : null;
            // Only the schema name is recorded and no object is made in SQLite, whereas SQL Server
            // creates a real schema that can own objects.
            if (w0 == "CREATE" && w1 == "SCHEMA") { Translator.Schemas.Add(t[2].S); return; }
            if (w0 == "CREATE" && w1 == "TABLE") { CreateTable(t); return; }
            if (w0 == "ALTER" && w1 == "TABLE") { AlterTable(t); return; }
            // TRUNCATE TABLE runs here as DELETE FROM the same table, so delete triggers on it
            // fire, which they never do for a TRUNCATE in SQL Server.
            if (w0 == "TRUNCATE") t = new List<Tok> { new Tok(TK.Word, "DELETE"), new Tok(TK.Word, "FROM") }.Concat(t.Skip(2)).ToList();
            bool ddl = w0 == "CREATE" || w0 == "DROP" || w0 == "ALTER";
            if (ddl)
            {
                // CLUSTERED and NONCLUSTERED are simply removed, so they have no effect, while SQL
                // Server uses them to choose how the table or index is physically ordered.
                t = t.Where(k => !k.Is("CLUSTERED") && !k.Is("NONCLUSTERED")).ToList();
                if (w0 == "ALTER" || (w1 == "OR" && t.Count > 3))
                {   // ALTER VIEW / CREATE OR ALTER VIEW → drop and create
                    // Only views can be altered this way: an ALTER or CREATE OR ALTER of a
                    // procedure, function or trigger ends in error 102 here, while SQL Server
                    // accepts them.
                    int v = t.FindIndex(k => k.Is("VIEW"));
                    if (v < 0) throw new SqlError(102, $"Incorrect syntax near '{w1}'.");
                    Raw("DROP VIEW IF EXISTS " + new Translator(true).Translate(t.GetRange(v + 1, 1 + (t[v + 2].IsOp(".") ? 2 : 0))));
                    t = new List<Tok> { new Tok(TK.Word, "CREATE") }.Concat(t.Skip(v)).ToList();
                }
            }
            bool view = ddl && w0 == "CREATE" && t.Count > 1 && t[1].Is("VIEW");
            var tr = new Translator(ddl && !view);
            string sql = tr.Translate(t);
            if (w0 == "SELECT" || w0 == "WITH")
            {
                results.Add(Query(sql, tr.Vars, env, Translator.SelectHints(t)));
                return;
            }
            using (var c = Cmd(sql, tr.Vars, env))
            {
                int n = c.ExecuteNonQuery();
                int cmd = w0 == "INSERT" ? 0xC3 : w0 == "UPDATE" ? 0xC5 : w0 == "DELETE" || w0 == "TRUNCATE" ? 0xC4 : 0;
                results.Add(new Result { CurCmd = cmd, Count = cmd == 0 ? -1 : Math.Max(n, 0) });
            }
        }

        static readonly Regex PlainName = new Regex(@"^[A-Za-z_#@][\w@#$]*$");

        Result Query(string sql, List<string> vars, Dictionary<string, Param> env, List<SqlType> hints)
        {
            var res = new Result { Cols = new List<Col>(), Rows = new List<object[]>(), CurCmd = 0xC1 };
            string[] decl;
            using (var c = Cmd(sql, vars, env))
            using (var r = c.ExecuteReader())
            {
                int n = r.FieldCount;
                decl = new string[n];
                for (int i = 0; i < n; i++)
                {
                    decl[i] = r.GetDataTypeName(i);
                    string name = r.GetName(i);
                    res.Cols.Add(new Col { Name = string.IsNullOrEmpty(decl[i]) && !PlainName.IsMatch(name) ? "" : name });
                }
                while (r.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++) row[i] = Value(r, i);
                    res.Rows.Add(row);
                }
            }
            for (int i = 0; i < res.Cols.Count; i++)
            {
                var t = SqlType.Parse(decl[i]) ?? (i < hints.Count ? hints[i] : null) ?? SqlType.Infer(res.Rows.Select(x => x[i]));
                // SQLite does not enforce declared lengths and stores longer values, which SQL
                // Server would reject. A column holding any value longer than its declared size is
                // therefore reported with size -1.
                if ((t.Kind == Kind.NVarChar || t.Kind == Kind.VarBinary) && t.Size > 0 &&
                    res.Rows.Any(x => x[i] != null && (x[i] is byte[] b ? b.Length : SqlType.ToText(x[i]).Length) > t.Size))
                    t = new SqlType(t.Kind, -1);
                res.Cols[i].Type = t;
            }
            res.Count = res.Rows.Count;
            return res;
        }

        static object Value(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return null;
            object v;
            try { v = r.GetValue(i); }
            catch (Exception) { v = r.GetString(i); }   // a stored value that does not fit the declared type: its text
            switch (v)
            {
                case DBNull _: return null;
                case int n: return (long)n;
                case short n: return (long)n;
                case byte n: return (long)n;
                case float f: return (double)f;
                default: return v;
            }
        }

        // ---------------- DDL ----------------

        static List<List<Tok>> SplitCommas(List<Tok> t, int from, int to)
        {
            var parts = new List<List<Tok>>();
            int depth = 0, start = from;
            for (int i = from; i <= to; i++)
            {
                if (i == to || (depth == 0 && t[i].IsOp(",")))
                {
                    if (i > start) parts.Add(t.GetRange(start, i - start));
                    start = i + 1;
                    continue;
                }
                if (t[i].IsOp("(")) depth++; else if (t[i].IsOp(")")) depth--;
            }
            return parts;
        }

        /// <summary>A column definition: declared SQL Server type kept (SQLite reports it back), text columns COLLATE NOCASE.</summary>
        static string ColumnDef(List<Tok> d, out SqlType type)
        {
            int i = 1, end = 2;
            if (d.Count > 2 && d[2].IsOp("(")) end = Translator.Close(d, 2) + 1;
            string typeText = Translator.TypeText(d.GetRange(i, Math.Min(end, d.Count) - i));
            type = SqlType.Parse(typeText);
            var rest = new List<Tok>();
            for (int k = end; k < d.Count; k++)
            {
                // The IDENTITY clause and its seed and increment are thrown away, so the column
                // gets no automatic values from it, unlike SQL Server, which fills identity
                // columns itself on insert.
                if (d[k].Is("IDENTITY")) { if (k + 1 < d.Count && d[k + 1].IsOp("(")) k = Translator.Close(d, k + 1); continue; }
                // A declared COLLATE is ignored. Text and GUID columns always get NOCASE below,
                // whatever collation SQL Server would have applied.
                if (d[k].Is("COLLATE")) { k++; continue; }
                // ROWGUIDCOL and SPARSE are dropped without any effect here.
                if (d[k].Is("CLUSTERED") || d[k].Is("NONCLUSTERED") || d[k].Is("ROWGUIDCOL") || d[k].Is("SPARSE")) continue;
                rest.Add(d[k]);
            }
            bool nocase = type != null && (type.IsText || type.Kind == Kind.Guid);
            return new Tok(TK.Ident, d[0].S) + " " + typeText + (nocase ? " COLLATE NOCASE " : " ") + new Translator(true).Translate(rest);
        }

        void CreateTable(List<Tok> t)
        {
            int open = t.FindIndex(k => k.IsOp("("));
            var nameToks = new Translator(true).Rewrite(t.GetRange(2, open - 2));
            string table = nameToks.Last().S, q = new Tok(TK.Ident, table).ToString();
            int close = Translator.Close(t, open);
            var defs = new List<string>();
            var dates = new List<string>();
            foreach (var d in SplitCommas(t, open + 1, close))
            {
                string w = d[0].Up;
                // Inline INDEX definitions are skipped, so no index is built for them, whereas SQL
                // Server creates them together with the table.
                if (w == "INDEX") continue;
                if (w == "CONSTRAINT" || w == "PRIMARY" || w == "UNIQUE" || w == "FOREIGN" || w == "CHECK")
                {
                    var c = d.Where(k => !k.Is("CLUSTERED") && !k.Is("NONCLUSTERED")).ToList();
                    int with = c.FindIndex(k => k.Is("WITH"));
                    // Options after WITH on a constraint's index are cut off and never applied,
                    // unlike SQL Server, which applies them.
                    if (with > 0) c = c.Take(with).ToList();
                    defs.Add(new Translator(true).Translate(c));
                    continue;
                }
                defs.Add(ColumnDef(d, out var type));
                if (type != null && type.IsDate) dates.Add(new Tok(TK.Ident, d[0].S).ToString());
            }
            Raw("CREATE TABLE " + q + " (" + string.Join(", ", defs) + ")");
            if (dates.Count == 0) return;
            // dates are stored as 'yyyy-MM-dd HH:mm:ss.fff' so that they sort and compare; literals from scripts are brought to that form
            string set = string.Join(", ", dates.Select(c => c + " = " + Translator.CanonDate("NEW." + c, false)));
            string trg = new Tok(TK.Ident, "tds_dates_" + table).ToString().TrimEnd('"');
            Raw($"CREATE TRIGGER {trg}_i\" AFTER INSERT ON {q} BEGIN UPDATE {q} SET {set} WHERE rowid = NEW.rowid; END");
            Raw($"CREATE TRIGGER {trg}_u\" AFTER UPDATE OF {string.Join(", ", dates)} ON {q} BEGIN UPDATE {q} SET {set} WHERE rowid = NEW.rowid; END");
        }

        void AlterTable(List<Tok> t)
        {
            int i = 2;
            while (i < t.Count && !(t[i].Is("ADD") || t[i].Is("DROP") || t[i].Is("ALTER"))) i++;
            string q = new Translator(true).Translate(t.GetRange(2, i - 2));
            if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near ALTER TABLE.");
            if (t[i].Is("DROP") && i + 1 < t.Count && t[i + 1].Is("COLUMN"))
            {
                Raw("ALTER TABLE " + q + " DROP COLUMN " + new Translator(true).Translate(t.GetRange(i + 2, t.Count - i - 2)));
                return;
            }
            if (!t[i].Is("ADD") || (i + 1 < t.Count && (t[i + 1].Is("CONSTRAINT") || t[i + 1].Is("PRIMARY") || t[i + 1].Is("FOREIGN"))))
                throw new SqlError(102, "This form of ALTER TABLE is not supported by this stand-in (only ADD column / DROP COLUMN).");
            foreach (var d in SplitCommas(t, i + 1, t.Count))
                Raw("ALTER TABLE " + q + " ADD COLUMN " + ColumnDef(d, out _));
        }

        // ---------------- procedures ----------------

        static readonly string[] GetNewIdParams = { "@schemaname", "@tablename", "@columnname", "@checkconflictonsourcetable", "@newid" };
        static readonly string[] ConditionallyCreateColumnParams = { "@schemaname", "@tablename", "@columnname", "@datatype", "@nullability", "@defaultvalue",
            "@defaultconstraintname", "@addifmissing", "@withvalues", "@collation", "@checkexpression" };

        void Proc(ExecStmt x, Dictionary<string, Param> env)
        {
            string name = x.Proc.Contains('.') ? x.Proc : "dbo." + x.Proc;
            string[] names = name.Equals("dbo.GetNewId", StringComparison.OrdinalIgnoreCase) ? GetNewIdParams
                : name.Equals("due_utils.ConditionallyCreateColumn", StringComparison.OrdinalIgnoreCase) ? ConditionallyCreateColumnParams : null;
            if (names == null) throw new SqlError(2812, $"Could not find stored procedure '{x.Proc}'.");
            var a = new object[names.Length];
            var outVar = new string[names.Length];
            for (int i = 0; i < x.Args.Count; i++)
            {
                var arg = x.Args[i];
                int p = arg.Name == null ? i : Array.IndexOf(names, arg.Name);
                if (p < 0 || p >= names.Length)
                    throw new SqlError(8145, arg.Name == null ? $"Procedure or function {x.Proc} has too many arguments specified." : $"{arg.Name} is not a parameter for procedure {x.Proc}.");
                var v = arg.Value;
                if (v.K == TK.Var)
                {
                    if (!env.TryGetValue(v.S.ToLowerInvariant(), out var prm)) throw new SqlError(137, $"Must declare the scalar variable \"{v.S}\".");
                    a[p] = prm.Value;
                    if (arg.Output) outVar[p] = v.S.ToLowerInvariant();
                }
                else if (v.K == TK.Str) a[p] = v.S;
                else if (v.K == TK.Num) a[p] = decimal.Parse(v.S, NumberStyles.Float, CultureInfo.InvariantCulture);
                else if (v.Is("NULL") || v.Is("DEFAULT")) a[p] = null;
                else a[p] = v.S;
            }
            if (names == GetNewIdParams)
            {
                int id = GetNewId(Str(a[0]) ?? "dbo", Str(a[1]), Str(a[2]), a[3] != null && SqlType.ToLong(a[3]) != 0);
                if (outVar[4] != null) env[outVar[4]].Value = id;
            }
            else ConditionallyCreateColumn(a);
            if (x.RetVar != null)
            {
                if (!env.TryGetValue(x.RetVar, out var rv)) throw new SqlError(137, $"Must declare the scalar variable \"{x.RetVar}\".");
                rv.Value = 0;
            }
        }

        static string Str(object o) => o == null ? null : SqlType.ToText(o);
        static string Q(string name) => new Tok(TK.Ident, name).ToString();

        /// <summary>dbo.GetNewId: the next id for (schema, table, column) = max(last id given, MAX(column)) + 1, remembered.</summary>
        int GetNewId(string schema, string table, string column, bool checkTable)
        {
            if (table == null || column == null) throw new SqlError(201, "Procedure or function 'GetNewId' expects parameters '@tableName' and '@columnName'.");
            long max = 0;
            if (checkTable)
            {
                var m = Scalar($"SELECT MAX({Q(column)}) FROM {Q(Translator.TableName(schema, table))}");
                if (m != null) max = SqlType.ToLong(m);
            }
            var last = Scalar($"SELECT UltimoId FROM {Q(Counters)} WHERE NomeSchema = @a0 AND NomeTabella = @a1 AND NomeColonna = @a2", schema, table, column);
            long id = Math.Max(last == null ? 0 : SqlType.ToLong(last), max) + 1;
            if (last == null) Scalar($"INSERT INTO {Q(Counters)} (NomeSchema, NomeTabella, NomeColonna, UltimoId) VALUES (@a0, @a1, @a2, @a3)", schema, table, column, id);
            else Scalar($"UPDATE {Q(Counters)} SET UltimoId = @a3 WHERE NomeSchema = @a0 AND NomeTabella = @a1 AND NomeColonna = @a2", schema, table, column, id);
            return (int)id;
        }

        /// <summary>due_utils.ConditionallyCreateColumn: adds the column with that type, nullable, when the table lacks it.</summary>
        void ConditionallyCreateColumn(object[] a)
        {
            string table = Translator.TableName(Str(a[0]), Str(a[1])), column = Str(a[2]), type = Str(a[3]);
            if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM pragma_table_info(@a0)", table)) == 0)
                throw new SqlError(208, $"Invalid object name '{Str(a[0])}.{Str(a[1])}'.");
            if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM pragma_table_info(@a0) WHERE name = @a1 COLLATE NOCASE", table, column)) > 0) return;
            Raw("ALTER TABLE " + Q(table) + " ADD COLUMN " + ColumnDef(SqlText.Lex(Q(column) + " " + type), out _));
        }

        // ---------------- errors ----------------

        static readonly Dictionary<string, Func<Match, SqlError>> Errors = new Dictionary<string, Func<Match, SqlError>>
        {
            [@"^(?:no such column: (?:.*\.)?|table \S+ has no column named )(.+)$"] = m => new SqlError(207, $"Invalid column name '{m.Groups[1].Value}'."),
            [@"^no such table: (?:main\.)?(.+)$"] = m => new SqlError(208, $"Invalid object name '{m.Groups[1].Value}'."),
            [@"^UNIQUE constraint failed: ([^.]+(?:\.[^.]+)?)\.([^.,]+)"] = m => new SqlError(2627,
                $"Violation of PRIMARY KEY constraint 'PK_{Short(m.Groups[1].Value)}'. Cannot insert duplicate key in object '{Full(m.Groups[1].Value)}'."),
            [@"^NOT NULL constraint failed: ([^.]+(?:\.[^.]+)?)\.([^.]+)$"] = m => new SqlError(515,
                $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table 'DUE.{Full(m.Groups[1].Value)}'; column does not allow nulls. INSERT fails."),
            [@"^FOREIGN KEY constraint failed"] = m => new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint."),
            [@"^CHECK constraint failed: (.*)$"] = m => new SqlError(547, $"The statement conflicted with the CHECK constraint \"{m.Groups[1].Value}\"."),
            [@"^near ""(.*)"": syntax error"] = m => new SqlError(102, $"Incorrect syntax near '{m.Groups[1].Value}'."),
            [@"^no such function: (.+)$"] = m => new SqlError(195, $"'{m.Groups[1].Value}' is not a recognized built-in function name."),
            [@"^(?:table|view) (.+) already exists"] = m => new SqlError(2714, $"There is already an object named '{Short(m.Groups[1].Value.Trim('"'))}' in the database."),
            [@"^duplicate column name: (.+)$"] = m => new SqlError(2705, $"Column names in each table must be unique. Column name '{m.Groups[1].Value}' is specified more than once."),
            [@"database is locked|database table is locked"] = m => new SqlError(1222, "Lock request time out period exceeded."),
        };

        static string Short(string t) => t.Contains('.') ? t.Substring(t.IndexOf('.') + 1) : t;
        static string Full(string t) => t.Contains('.') ? t : "dbo." + t;

        /// <summary>
        /// Only the last non-empty line of a SQLite message is matched. Every UNIQUE failure comes
        /// out as error 2627 on a constraint named PK_ plus the table, even for a UNIQUE constraint
        /// or index, where SQL Server names the real constraint and uses 2601 for a unique index.
        /// Messages matching no pattern become error 50000, the number SQL Server gives to messages
        /// raised with RAISERROR.
        /// </summary>
        public static SqlError Map(Exception ex)
        {
            if (ex is SqlError se) return se;
            string msg = ex.Message.Split('\n').Last(l => l.Trim().Length > 0).Trim();
            if (ex is SqliteException)
                foreach (var kv in Errors)
                {
                    var m = Regex.Match(msg, kv.Key);
                    if (m.Success) return kv.Value(m);
                }
            return new SqlError(50000, msg);
        }
    }
}
