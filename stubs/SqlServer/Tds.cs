// Stand-in for SQL Server (which cannot run here): TDS 7.4 packet framing, a byte buffer that reads the
// client's messages and builds the server's replies, and the reply tokens, laid out as Mono's SqlClient reads them.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>An error returned to the client as an ERROR token (SqlException on its side).</summary>
    class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    class Tds
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        public static readonly Encoding Ansi = GetAnsi();
        static Encoding GetAnsi() { try { return Encoding.GetEncoding(1252); } catch { return Encoding.GetEncoding("iso-8859-1"); } }

        readonly MemoryStream ms;
        byte[] buf; int pos;

        public Tds() { ms = new MemoryStream(); }
        public Tds(byte[] data, int start = 0) { buf = data; pos = start; }

        // ---------- reading ----------
        public int Pos => pos;
        public bool End => pos >= buf.Length;
        public byte U8() => buf[pos++];
        public int U16() { int v = buf[pos] | buf[pos + 1] << 8; pos += 2; return v; }
        public int I32() { int v = BitConverter.ToInt32(buf, pos); pos += 4; return v; }
        public long I64() { long v = BitConverter.ToInt64(buf, pos); pos += 8; return v; }
        public byte[] Take(int n) { var b = new byte[n]; Array.Copy(buf, pos, b, 0, n); pos += n; return b; }
        public string Chars(int n) { var s = Encoding.Unicode.GetString(buf, pos, n * 2); pos += n * 2; return s; }
        public string BVarChar() => Chars(U8());
        public byte[] UsBytes() { int n = U16(); return n == 0xFFFF ? null : Take(n); }

        public byte[] Plp()
        {
            long total = I64();
            if (total == -1) return null;
            var o = new MemoryStream();
            for (int n; (n = I32()) != 0;) o.Write(Take(n), 0, n);
            return o.ToArray();
        }

        /// <summary>Skips ALL_HEADERS at the start of a batch, RPC or transaction-manager request.</summary>
        public void SkipHeaders() { int total = BitConverter.ToInt32(buf, pos); pos += total; }

        // ---------- writing ----------
        public Tds U8(int v) { ms.WriteByte((byte)v); return this; }
        public Tds U16(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); return this; }
        public Tds I32(int v) => Bytes(BitConverter.GetBytes(v));
        public Tds I64(long v) => Bytes(BitConverter.GetBytes(v));
        public Tds U64(ulong v) => Bytes(BitConverter.GetBytes(v));
        public Tds Bytes(byte[] b) { ms.Write(b, 0, b.Length); return this; }
        public Tds BVar(string s) { U8(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
        public Tds UsVar(string s) { U16(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() => ms.ToArray();

        /// <summary>A token with a 2-byte length: token(1) len(2) body.</summary>
        public Tds Token(byte token, Action<Tds> body)
        {
            var b = new Tds(); body(b); var bytes = b.ToArray();
            U8(token); U16(bytes.Length); return Bytes(bytes);
        }

        public Tds EnvChange(int type, byte[] newVal, byte[] oldVal) => Token(0xE3, b => b.U8(type).Bytes(newVal).Bytes(oldVal));
        public static byte[] BVarBytes(string s) { var t = new Tds(); t.BVar(s); return t.ToArray(); }

        public Tds Done(byte token, int status, int curcmd, long rows) { U8(token); U16(status); U16(curcmd); return I64(rows); }

        /// <summary>ERROR (0xAA) token: SqlClient raises SqlException with this number and text.</summary>
        public Tds Error(int number, string msg, int cls = 16) =>
            Token(0xAA, b => b.I32(number).U8(1).U8(cls).UsVar(msg).BVar("SQLSTANDIN").BVar("").I32(1));

        // ---------- packets ----------
        /// <summary>Reads one client message (all packets up to end-of-message); null when the client has gone.</summary>
        public static byte[] ReadMessage(Stream s, out byte type, out byte status)
        {
            type = 0; status = 0;
            var o = new MemoryStream();
            var h = new byte[8];
            while (true)
            {
                if (!Fill(s, h, 8)) return null;
                type = h[0]; status |= h[1];
                int len = h[2] << 8 | h[3];
                var body = new byte[len - 8];
                if (!Fill(s, body, body.Length)) return null;
                o.Write(body, 0, body.Length);
                if ((h[1] & 0x01) != 0) return o.ToArray();
            }
        }

        static bool Fill(Stream s, byte[] b, int n)
        {
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(b, got, n - got)) <= 0) return false;
            return true;
        }

        /// <summary>Sends a reply (packet type 0x04) split at the negotiated packet size.</summary>
        public static void Send(Stream s, byte[] payload, int packetSize)
        {
            int max = packetSize - 8, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(max, payload.Length - off);
                bool last = off + n >= payload.Length;
                var p = new byte[n + 8];
                p[0] = 0x04; p[1] = (byte)(last ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = id++;
                Array.Copy(payload, off, p, 8, n);
                s.Write(p, 0, p.Length);
                off += n;
            } while (off < payload.Length);
            s.Flush();
        }
    }
}
