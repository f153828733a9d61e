// Stand-in for SQL Server (which cannot run here): one client connection speaking TDS 7.4 — PRELOGIN, LOGIN7,
// SQL batches, RPC (sp_executesql and named procedures) with OUTPUT parameters, transaction-manager requests and
// ATTENTION — with replies laid out as Mono's SqlClient reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    class Session
    {
        static readonly byte[] PreLogin = { 0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
            0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF, 0x0B, 0x00, 0x08, 0x34, 0x00, 0x00, 0x02, 0x00, 0x00 };
        static long lastTransaction;

        readonly TcpClient client;
        readonly NetworkStream net;
        Engine db;
        int packetSize = 4096;
        byte[] transaction;

        public Session(TcpClient c) { client = c; net = c.GetStream(); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var msg = Tds.ReadMessage(net, out byte type, out byte status);
                    if (msg == null) return;
                    var w = new Tds();
                    // The PRELOGIN reply is the same fixed bytes whatever the client sends,
                    // whereas SQL Server builds its answer from the options in the client's
                    // request.
                    if (type == 0x12) { Tds.Send(net, PreLogin, packetSize); continue; }
                    if (type == 0x10) { Login(msg, w); }
                    else if (db == null) w.Error(18456, "Login failed: LOGIN7 expected.", 14).Done(0xFD, 2, 0, 0);
                    else
                        lock (Engine.Gate)
                            try
                            {
                                // A reset here only rolls back an open transaction, whereas SQL
                                // Server also restores the session's SET options and other
                                // connection state.
                                if ((status & 0x08) != 0 && db.InTransaction) { db.Rollback(); transaction = null; } // RESETCONNECTION
                                switch (type)
                                {
                                    case 0x01: Batch(msg, w); break;
                                    case 0x03: Rpc(msg, w); break;
                                    case 0x0E: TransactionManager(msg, w); break;
                                    // ATTENTION is only acknowledged with a DONE carrying the
                                    // attention bit. Requests run to completion on this thread, so
                                    // nothing is cancelled.
                                    case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                                    default: w.Error(4002, $"Packet type 0x{type:X2} is not supported by this stand-in.").Done(0xFD, 2, 0, 0); break;
                                }
                            }
                            catch (Exception ex)
                            {   // e.g. a stored value that cannot be sent as its column's type: the request fails, the connection stays
                                Console.Error.WriteLine("error: " + ex);
                                w = new Tds().Error(50000, ex.Message).Done(0xFD, 2, 0, 0);
                            }
                    Tds.Send(net, w.ToArray(), packetSize);
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine("session: " + ex); }
            finally
            {
                if (db != null) lock (Engine.Gate) db.Dispose();
                client.Close();
            }
        }

        void Login(byte[] msg, Tds w)
        {
            int size = BitConverter.ToInt32(msg, 8);
            packetSize = size == 0 ? 4096 : Math.Max(512, Math.Min(32767, size));
            int dbOff = BitConverter.ToUInt16(msg, 68), dbLen = BitConverter.ToUInt16(msg, 70);
            // When LOGIN7 names no database, the fixed name "DUE" is reported instead of the
            // login's default database. Whatever the name, the login gets the same kind of fresh
            // Engine, and the name is only echoed in the ENVCHANGE.
            string database = dbLen > 0 ? Encoding.Unicode.GetString(msg, dbOff, dbLen * 2) : "DUE";
            lock (Engine.Gate) db = new Engine();
            w.EnvChange(1, Tds.BVarBytes(database), Tds.BVarBytes("master"));
            w.EnvChange(7, new byte[] { 5 }.Concat(Tds.Collation).ToArray(), new byte[] { 0 });
            w.EnvChange(2, Tds.BVarBytes("us_english"), Tds.BVarBytes(""));
            w.Token(0xAD, b => b.U8(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BVar("Microsoft SQL Server").Bytes(new byte[] { 11, 0, 0x08, 0x34 }));
            w.EnvChange(4, Tds.BVarBytes(packetSize.ToString()), Tds.BVarBytes("4096"));
            w.Done(0xFD, 0, 0, 0);
        }

        void Batch(byte[] msg, Tds w)
        {
            var r = new Tds(msg);
            r.SkipHeaders();
            string sql = Encoding.Unicode.GetString(msg, r.Pos, msg.Length - r.Pos);
            var results = new List<Result>();
            SqlError err = null;
            try { db.Run(sql, new Dictionary<string, Param>(), results); }
            catch (SqlError e) { err = e; Log(e, sql); }
            Write(w, results, 0xFD, err != null);
            if (err != null) w.Error(err.Number, err.Message).Done(0xFD, 2, 0, 0);
            else if (results.Count == 0) w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>Result sets and row counts; every DONE but the last of a batch carries MORE.</summary>
        static void Write(Tds w, List<Result> results, byte done, bool more)
        {
            for (int i = 0; i < results.Count; i++)
            {
                var res = results[i];
                if (res.Cols != null)
                {
                    w.U8(0x81).U16(res.Cols.Count);
                    foreach (var c in res.Cols)
                    {
                        w.I32(0).U16(0x0009);
                        c.Type.WriteTypeInfo(w);
                        w.BVar(c.Name);
                    }
                    foreach (var row in res.Rows)
                    {
                        w.U8(0xD1);
                        for (int k = 0; k < row.Length; k++) res.Cols[k].Type.WriteValue(w, row[k]);
                    }
                }
                bool last = i == results.Count - 1 && !more;
                w.Done(done, (res.Count >= 0 ? 0x10 : 0) | (last ? 0 : 0x01), res.CurCmd, Math.Max(res.Count, 0));
            }
        }

        void Rpc(byte[] msg, Tds w)
        {
            var r = new Tds(msg);
            r.SkipHeaders();
            int nameLen = r.U16();
            // Only the well-known procedure id 10 is recognized. Any other id, such as that of
            // sp_prepare, becomes "#" and is then run as EXEC [#], where SQL Server would run that
            // procedure.
            string sql = null, proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#") : r.Chars(nameLen);
            r.U16(); // option flags
            var ps = new List<Param>();
            SqlError err = null;
            var results = new List<Result>();
            try
            {
                while (!r.End && msg[r.Pos] != 0xFF && msg[r.Pos] != 0x80)
                {
                    var p = new Param { Name = r.BVarChar() };
                    p.Output = (r.U8() & 0x01) != 0;
                    p.Value = SqlType.ReadParam(r, out p.Type);
                    ps.Add(p);
                }
                var env = new Dictionary<string, Param>();
                if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    if (ps.Count == 0 || !(ps[0].Value is string)) throw new SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
                    sql = (string)ps[0].Value;
                    foreach (var p in ps.Skip(2)) env[p.Name.ToLowerInvariant()] = p;
                }
                else
                {   // a procedure called by name (CommandType.StoredProcedure): run it as EXEC with the parameters
                    var args = new List<string>();
                    foreach (var p in ps)
                    {
                        string n = string.IsNullOrEmpty(p.Name) ? "@__" + args.Count : p.Name;
                        env[n.ToLowerInvariant()] = p;
                        args.Add((string.IsNullOrEmpty(p.Name) ? "" : p.Name + " = ") + n + (p.Output ? " OUTPUT" : ""));
                    }
                    sql = "EXEC [" + proc.Replace(".", "].[") + "] " + string.Join(", ", args);
                }
                db.Run(sql, env, results);
            }
            catch (SqlError e) { err = e; Log(e, sql); }
            Write(w, results, 0xFF, true);
            if (err != null) w.Error(err.Number, err.Message);
            w.U8(0x79).I32(0);
            foreach (var p in ps.Where(p => p.Output && p.Type != null))
            {
                w.U8(0xAC).U16(0).BVar(p.Name).U8(0x01).I32(0).U16(0x0001);
                p.Type.WriteTypeInfo(w);
                p.Type.WriteValue(w, p.Value);
            }
            w.Done(0xFE, err != null ? 2 : 0, 0xE0, 0);
        }

        /// <summary>Errors also go to stderr, with the SQL that caused them.</summary>
        static void Log(SqlError e, string sql) => Console.Error.WriteLine($"error {e.Number}: {e.Message}\n  in: {sql}");

        void TransactionManager(byte[] msg, Tds w)
        {
            var r = new Tds(msg);
            r.SkipHeaders();
            int req = r.U16();
            try
            {
                switch (req)
                {
                    case 5: // TM_BEGIN_XACT
                        db.Begin();
                        transaction = BitConverter.GetBytes(Interlocked.Increment(ref lastTransaction));
                        w.EnvChange(8, new byte[] { 8 }.Concat(transaction).ToArray(), new byte[] { 0 });
                        break;
                    case 7: case 8: // TM_COMMIT_XACT / TM_ROLLBACK_XACT
                        if (req == 7) db.Commit(); else db.Rollback();
                        var old = transaction ?? new byte[8];
                        transaction = null;
                        w.EnvChange(req == 7 ? 9 : 10, new byte[] { 0 }, new byte[] { 8 }.Concat(old).ToArray());
                        break;
                    default:
                        throw new SqlError(8509, "Distributed transactions are not supported by this stand-in.");
                }
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception ex)
            {
                var e = Engine.Map(ex);
                w.Error(e.Number, e.Message).Done(0xFD, 2, 0, 0);
            }
        }
    }
}
