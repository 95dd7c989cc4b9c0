// Stand-in for SQL Server used to run the service here: one client connection speaking TDS 7.4
// (as Mono's managed System.Data.SqlClient does) and running its requests on PostgreSQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>
    /// Speaks SQL Server's TDS protocol on one client socket and runs the requests on PostgreSQL.
    /// Run reads whole messages, joining packets until the end-of-message bit, and dispatches
    /// prelogin, login, SQL batches, sp_executesql calls and transaction requests. Batches go
    /// through Translator and run on Npgsql. Results are encoded as tokens with Tokens and split
    /// into packets of the size agreed at login, while Reader decodes RPC parameters. Login has to
    /// come first, since it sets the database that every later connection opens.
    /// </summary>
    class TdsConnection
    {
        const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
        static readonly byte[] CollationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        static int nextSpid = 51;

        readonly Stream net;
        readonly string pgBase;
        readonly bool verbose;
        readonly int spid = System.Threading.Interlocked.Increment(ref nextSpid);
        int packetSize = 4096;
        string database;
        NpgsqlConnection pg;
        NpgsqlTransaction tx;
        long txId;

        public TdsConnection(TcpClient client, string pgBase, bool verbose)
        {
            net = client.GetStream(); this.pgBase = pgBase; this.verbose = verbose;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var msg = ReadMessage(out byte type, out byte status);
                    if (msg == null) break;
                    if ((status & 0x08) != 0 && (status & 0x10) == 0) EndTransaction(false); // RESETCONNECTION
                    switch (type)
                    {
                        case 0x12: Send(PreloginReply()); break;
                        case 0x10: if (!Login(msg)) return; break;
                        case 0x01: Send(Execute(Encoding.Unicode.GetString(msg, SkipHeaders(msg), msg.Length - SkipHeaders(msg)), null)); break;
                        case 0x03: Send(Rpc(msg)); break;
                        case 0x0E: Send(TransactionRequest(msg)); break;
                        // An attention is read only after the request before it has finished and
                        // its reply has been sent, so nothing is cancelled here; the reply only
                        // acknowledges it, whereas SQL Server stops the running request.
                        case 0x06: { if (verbose) Console.Error.WriteLine($"[spid {spid}] attention"); var w = new Tokens(); w.Done(TokDone, DoneAttn, 0, 0); Send(w); break; }
                        default: { var w = new Tokens(); w.Error(50000, "Request type not supported by the SQL Server stand-in: " + type); w.Done(TokDone, DoneError, 0, 0); Send(w); break; }
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine($"[spid {spid}] {e}"); }
            finally
            {
                try { EndTransaction(false); } catch { }
                net.Dispose();
            }
        }

        // ---------- packets ----------
        byte[] ReadExact(int n)
        {
            var b = new byte[n]; int got = 0;
            while (got < n) { int r = net.Read(b, got, n - got); if (r <= 0) return null; got += r; }
            return b;
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            var ms = new MemoryStream(); type = 0; status = 0;
            while (true)
            {
                var h = ReadExact(8);
                if (h == null) return null;
                type = h[0]; status |= h[1];
                var body = ReadExact(((h[2] << 8) | h[3]) - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                if ((h[1] & 0x01) != 0) return ms.ToArray();
            }
        }

        void Send(Tokens w)
        {
            var data = w.ToArray(); int off = 0; byte id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - off);
                bool last = off + n >= data.Length;
                var h = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, id++, 0 };
                net.Write(h, 0, 8); net.Write(data, off, n); off += n;
            } while (off < data.Length);
            net.Flush();
        }

        static int SkipHeaders(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0; // ALL_HEADERS (TDS 7.2+)

        // ---------- PRELOGIN / LOGIN7 ----------
        static Tokens PreloginReply()
        {
            // options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, MARS (off); then terminator
            var w = new Tokens();
            byte[] opts = { 0, 1, 2, 4 }; int[] lens = { 6, 1, 1, 1 };
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++) { w.B(opts[i]); w.B((byte)(off >> 8)); w.B((byte)off); w.B(0); w.B((byte)lens[i]); off += lens[i]; }
            w.B(0xFF);
            w.Bytes(new byte[] { 11, 0, 0x08, 0x34, 0, 0 }); // 11.0.2100
            w.B(2); w.B(0); w.B(0);
            return w;
        }

        /// <summary>
        /// Accepts any user name and password, reading only packet size, language and catalog; it
        /// fails only when opening or reading the catalog's PostgreSQL database throws, whereas SQL
        /// Server checks the credentials.
        /// </summary>
        bool Login(byte[] m)
        {
            string Str(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
            packetSize = Math.Clamp((int)BitConverter.ToUInt32(m, 8), 512, 32767);
            string language = Str(64), catalog = Str(68);
            var w = new Tokens();
            if (catalog == "") catalog = "master";
            try
            {
                using (var c = new NpgsqlConnection(ConnString(catalog))) { c.Open(); Translator.Learn(c, catalog); }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[spid {spid}] login to {catalog} failed: {e.Message}");
                w.Error(4060, $"Cannot open database \"{catalog}\" requested by the login. The login failed.", 11);
                w.Done(TokDone, DoneError, 0, 0); Send(w);
                return false;
            }
            database = catalog;
            w.EnvString(1, catalog, "master");
            w.EnvBytes(7, CollationBytes, new byte[0]);
            w.EnvString(2, language == "" ? "us_english" : language, "");
            var ack = new Tokens();
            ack.B(1); ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); ack.BVarchar("Microsoft SQL Server"); ack.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
            w.B(0xAD); w.U16(ack.Length); w.Bytes(ack.ToArray());
            w.EnvString(4, packetSize.ToString(), "4096");
            w.Done(TokDone, 0, 0, 0);
            Send(w);
            return true;
        }

        // getdate() is localtimestamp: the session runs in this machine's time zone, as SQL Server would.
        static readonly string Zone = TimeZoneInfo.Local.Id.Contains('/') || TimeZoneInfo.Local.Id == "UTC" ? TimeZoneInfo.Local.Id : null;
        string ConnString(string catalog) => new NpgsqlConnectionStringBuilder(pgBase) { Database = catalog.ToLowerInvariant(), Timezone = Zone }.ToString();

        // ---------- transactions ----------
        Tokens TransactionRequest(byte[] m)
        {
            var r = new Reader(m, SkipHeaders(m)); var w = new Tokens();
            ushort req = r.U16();
            try
            {
                if (req == 5) Begin(r, w);
                else if (req == 7 || req == 8)
                {
                    string name = r.BVarchar(); bool again = r.Pos < m.Length && r.U8() != 0;
                    if (tx == null) throw new TdsError(3902, "The " + (req == 7 ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    if (req == 8 && name != "") tx.Rollback(name);
                    else { long old = txId; EndTransaction(req == 7); w.EnvBytes((byte)(req == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(old)); }
                    if (again) Begin(r, w);
                }
                else if (req == 9) { if (tx == null) throw new TdsError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction."); tx.Save(r.BVarchar()); }
                else throw new TdsError(50000, "Transaction request not supported by the SQL Server stand-in: " + req);
                w.Done(TokDone, 0, 0, 0);
            }
            catch (Exception e) { w.Error(e); w.Done(TokDone, DoneError, 0, 0); }
            return w;
        }

        void Begin(Reader r, Tokens w)
        {
            byte iso = r.U8(); r.BVarchar();
            if (tx != null) throw new TdsError(50000, "Nested transactions are not supported by the SQL Server stand-in.");
            // Snapshot (5) has no counterpart here and maps to PostgreSQL's repeatable read. Any
            // other value, including 0 ("no change"), gives read committed, whereas SQL Server
            // keeps the session's current level.
            var level = iso switch
            {
                1 => System.Data.IsolationLevel.ReadUncommitted, 3 => System.Data.IsolationLevel.RepeatableRead,
                4 => System.Data.IsolationLevel.Serializable, 5 => System.Data.IsolationLevel.RepeatableRead, _ => System.Data.IsolationLevel.ReadCommitted
            };
            OpenPg(); tx = pg.BeginTransaction(level); txId++;
            w.EnvBytes(8, BitConverter.GetBytes(txId), new byte[0]);
        }

        void EndTransaction(bool commit)
        {
            if (tx != null) { if (commit) tx.Commit(); else tx.Rollback(); tx.Dispose(); tx = null; }
            ClosePg();
        }

        /// <summary>
        /// Outside a transaction each batch opens its own NpgsqlConnection and disposes of it when
        /// the batch ends, whereas a SQL Server session keeps one context across batches.
        /// </summary>
        void OpenPg() { if (pg == null) { pg = new NpgsqlConnection(ConnString(database)); pg.Open(); } }
        void ClosePg() { if (tx == null && pg != null) { pg.Dispose(); pg = null; } }

        // ---------- RPC: sp_executesql ----------
        Tokens Rpc(byte[] m)
        {
            var r = new Reader(m, SkipHeaders(m));
            try
            {
                ushort nameLen = r.U16();
                string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "proc id") : r.Chars(nameLen);
                r.U16(); // option flags
                var ps = new List<(string name, object value, NpgsqlDbType type)>();
                while (r.Pos < m.Length && m[r.Pos] != 0xFF && m[r.Pos] != 0x80)
                {
                    string name = r.BVarchar(); r.U8(); // status flags
                    var v = r.TypedValue(out var t);
                    ps.Add((name, v, t));
                }
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0)
                    throw new TdsError(2812, $"Could not find stored procedure '{proc}' (the SQL Server stand-in runs sp_executesql only).");
                var prms = new Dictionary<string, (object, NpgsqlDbType)>();
                foreach (var p in ps.Skip(2)) prms[(p.name.StartsWith("@") ? p.name : "@" + p.name).ToLowerInvariant()] = (p.value, p.type);
                return Execute((string)ps[0].value, prms);
            }
            catch (Exception e)
            {
                var w = new Tokens(); w.Error(e); w.ReturnStatus(); w.Done(TokDoneProc, DoneError, 0, 0); return w;
            }
        }

        // ---------- running a batch ----------
        Tokens Execute(string sql, Dictionary<string, (object value, NpgsqlDbType type)> prms)
        {
            bool rpc = prms != null;
            var w = new Tokens();
            (byte status, ushort cmd, long count)? pending = null;
            void Flush(byte extra) { if (pending.HasValue) { var (s, c, n) = pending.Value; w.Done(rpc ? TokDoneInProc : TokDone, (byte)(s | extra), c, n); } pending = null; }
            Batch b = null; bool failed = false, saved = false;
            try
            {
                if (verbose) Console.Error.WriteLine($"[spid {spid} {database}] T-SQL: {sql}");
                b = Translator.Translate(sql, database);
                OpenPg();
                if (tx != null) { tx.Save("tds_batch"); saved = true; }
                foreach (var st in b.Stmts)
                {
                    if (verbose) Console.Error.WriteLine($"[spid {spid}]   pg: {st.Sql}");
                    using var cmd = new NpgsqlCommand(st.Sql, pg, tx);
                    foreach (var p in st.Params)
                    {
                        if (prms == null || !prms.TryGetValue(p, out var v)) throw new TdsError(137, $"Must declare the scalar variable \"{p}\".");
                        cmd.Parameters.Add(new NpgsqlParameter { Value = v.value ?? DBNull.Value, NpgsqlDbType = v.type });
                    }
                    using var rd = cmd.ExecuteReader();
                    bool rows = rd.FieldCount > 0;
                    if (rows) { Flush(DoneMore); WriteResult(rd, w, b.Names); }
                    rd.Close();
                    ushort curCmd = st.Kind switch { "select" => 0xC1, "insert" => 0xC3, "delete" => 0xC4, "update" => 0xC5, _ => 0 };
                    long count = rd.RecordsAffected;
                    if (rows || curCmd != 0) { Flush(DoneMore); pending = ((byte)(DoneCount), curCmd, count < 0 ? 0 : count); }
                }
            }
            catch (Exception e)
            {
                failed = true;
                if (saved) try { tx.Rollback("tds_batch"); saved = false; } catch { }
                if (verbose || !(e is PostgresException || e is TdsError || e is TranslateException)) Console.Error.WriteLine($"[spid {spid}] error: {e.Message}\n  in: {sql}");
                Flush(DoneMore); w.Error(e);
            }
            finally
            {
                try
                {
                    if (b != null && pg != null) foreach (var d in b.Drops) using (var c = new NpgsqlCommand("drop table if exists " + d, pg, tx)) c.ExecuteNonQuery();
                    if (saved) tx.Release("tds_batch");
                }
                catch (Exception e) { Console.Error.WriteLine($"[spid {spid}] cleanup: {e.Message}"); }
                ClosePg();
            }
            if (rpc) { Flush(DoneMore); w.ReturnStatus(); w.Done(TokDoneProc, failed ? DoneError : (byte)0, 0, 0); }
            else if (pending != null && !failed) { Flush(0); }
            else { Flush(DoneMore); w.Done(TokDone, failed ? DoneError : (byte)0, 0, 0); }
            return w;
        }

        // COLMETADATA + ROWs for one PostgreSQL result.
        static void WriteResult(NpgsqlDataReader rd, Tokens w, Dictionary<string, string> names)
        {
            int n = rd.FieldCount;
            var rows = new List<object[]>();
            while (rd.Read()) { var row = new object[n]; rd.GetValues(row); rows.Add(row); }
            var kinds = new char[n]; var scale = new byte[n]; var max = new bool[n];
            w.B(0x81); w.U16(n);
            for (int i = 0; i < n; i++)
            {
                var t = rd.GetFieldType(i);
                // Column types follow the .NET type Npgsql reports, not the declared type.
                // Smallint and int both go out as a 4-byte int. Every decimal goes out as
                // precision 38 with the largest scale found in the rows, so 1.5 and 2.25 give
                // scale 2. Anything unrecognised becomes nvarchar(4000), or nvarchar(max) once a
                // value exceeds 4000 characters. SQL Server describes the declared column type
                // instead.
                kinds[i] = t == typeof(bool) ? 'b' : t == typeof(short) || t == typeof(int) ? 'i' : t == typeof(long) ? 'l' : t == typeof(decimal) ? 'd'
                         : t == typeof(double) || t == typeof(float) ? 'f' : t == typeof(DateTime) ? 't' : t == typeof(byte[]) ? 'y' : 's';
                w.U32(0); w.U16(1); // user type, flags: nullable
                switch (kinds[i])
                {
                    case 'b': w.B(0x68); w.B(1); break;
                    case 'i': w.B(0x26); w.B(4); break;
                    case 'l': w.B(0x26); w.B(8); break;
                    case 'f': w.B(0x6D); w.B(8); break;
                    case 't': w.B(0x6F); w.B(8); break;
                    case 'd':
                        scale[i] = (byte)rows.Select(r => r[i] is decimal m ? (decimal.GetBits(m)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
                        w.B(0x6A); w.B(17); w.B(38); w.B(scale[i]); break;
                    case 'y': w.B(0xA5); w.U16(0xFFFF); max[i] = true; break;
                    default:
                        max[i] = rows.Any(r => r[i] != null && !(r[i] is DBNull) && Text(r[i]).Length > 4000);
                        w.B(0xE7); w.U16(max[i] ? 0xFFFF : 8000); w.Bytes(CollationBytes); break;
                }
                string name = rd.GetName(i);
                if (name == "?column?") name = "";
                else if (names.TryGetValue(name, out var orig) || Translator.SchemaNames.TryGetValue(name, out orig)) name = orig;
                w.BVarchar(name.Length > 128 ? name.Substring(0, 128) : name);
            }
            foreach (var row in rows)
            {
                w.B(0xD1);
                for (int i = 0; i < n; i++)
                {
                    object v = row[i] is DBNull ? null : row[i];
                    switch (kinds[i])
                    {
                        case 'b': if (v == null) w.B(0); else { w.B(1); w.B((byte)((bool)v ? 1 : 0)); } break;
                        case 'i': if (v == null) w.B(0); else { w.B(4); w.Bytes(BitConverter.GetBytes(Convert.ToInt32(v))); } break;
                        case 'l': if (v == null) w.B(0); else { w.B(8); w.Bytes(BitConverter.GetBytes((long)v)); } break;
                        case 'f': if (v == null) w.B(0); else { w.B(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
                        case 't': if (v == null) w.B(0); else { w.B(8); w.DateTime8((DateTime)v); } break;
                        case 'd': if (v == null) w.B(0); else w.Decimal((decimal)v, scale[i]); break;
                        case 'y': w.Plp(v == null ? null : (byte[])v); break;
                        default:
                            var bytes = v == null ? null : Encoding.Unicode.GetBytes(Text(v));
                            if (max[i]) w.Plp(bytes); else if (bytes == null) w.U16(0xFFFF); else { w.U16(bytes.Length); w.Bytes(bytes); }
                            break;
                    }
                }
            }
        }

        static string Text(object v) => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    class TdsError : Exception { public int Number; public TdsError(int n, string m) : base(m) { Number = n; } }

    // A TDS token stream being built.
    class Tokens
    {
        readonly MemoryStream ms = new MemoryStream();
        public int Length => (int)ms.Length;
        public byte[] ToArray() => ms.ToArray();
        public void B(byte b) => ms.WriteByte(b);
        public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
        public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
        public void U32(uint v) => Bytes(BitConverter.GetBytes(v));
        public void BVarchar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void USVarchar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void Done(byte token, byte status, ushort curCmd, long count)
        { B(token); U16(status); U16(curCmd); Bytes(BitConverter.GetBytes(count)); }

        public void ReturnStatus() { B(0x79); U32(0); } // RETURNSTATUS 0

        public void EnvString(byte type, string now, string old)
        {
            var t = new Tokens(); t.B(type); t.BVarchar(now); t.BVarchar(old);
            B(0xE3); U16(t.Length); Bytes(t.ToArray());
        }

        public void EnvBytes(byte type, byte[] now, byte[] old)
        {
            B(0xE3); U16(3 + now.Length + old.Length); B(type); B((byte)now.Length); Bytes(now); B((byte)old.Length); Bytes(old);
        }

        public void Error(int number, string msg, byte cls = 16)
        {
            if (msg.Length > 4000) msg = msg.Substring(0, 4000);
            var t = new Tokens();
            // Every error is sent with state 1, server name "standin", no procedure name and line
            // number 1, whereas SQL Server reports its own server name and the line in the batch.
            t.Bytes(BitConverter.GetBytes(number)); t.B(1); t.B(cls); t.USVarchar(msg); t.BVarchar("standin"); t.BVarchar(""); t.Bytes(BitConverter.GetBytes(1));
            B(0xAA); U16(t.Length); Bytes(t.ToArray());
        }

        public void Error(Exception e)
        {
            // Only three PostgreSQL states get SQL Server numbers: 23505 gives 2627 (duplicate
            // key), 42P01 gives 208 (invalid object) and 42703 gives 207 (invalid column). Every
            // other failure is error 50000.
            if (e is TdsError te) Error(te.Number, te.Message);
            else if (e is PostgresException pe) Error(pe.SqlState == "23505" ? 2627 : pe.SqlState == "42P01" ? 208 : pe.SqlState == "42703" ? 207 : 50000, pe.MessageText + (pe.Detail != null ? " (" + pe.Detail + ")" : ""));
            else Error(50000, e.Message);
        }

        public void DateTime8(DateTime v)
        {
            int days = (v.Date - new DateTime(1900, 1, 1)).Days;
            long t = (long)Math.Round(v.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
            if (t >= 25920000) { days++; t = 0; }
            Bytes(BitConverter.GetBytes(days)); U32((uint)t);
        }

        public void Decimal(decimal v, byte scale)
        {
            int[] bits = decimal.GetBits(v);
            var mant = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
            mant *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
            var b = mant.ToByteArray(); var buf = new byte[16]; Array.Copy(b, buf, Math.Min(16, b.Length));
            B(17); B((byte)(v < 0 ? 0 : 1)); Bytes(buf);
        }

        public void Plp(byte[] v)
        {
            if (v == null) { Bytes(BitConverter.GetBytes(ulong.MaxValue)); return; }
            Bytes(BitConverter.GetBytes((ulong)v.Length));
            if (v.Length > 0) { U32((uint)v.Length); Bytes(v); }
            U32(0);
        }
    }

    // Reads RPC parameters and other request fields.
    class Reader
    {
        readonly byte[] m; public int Pos;
        public Reader(byte[] m, int pos) { this.m = m; Pos = pos; }
        public byte U8() => m[Pos++];
        public ushort U16() { var v = BitConverter.ToUInt16(m, Pos); Pos += 2; return v; }
        public int I32() { var v = BitConverter.ToInt32(m, Pos); Pos += 4; return v; }
        public byte[] Take(int n) { var b = new byte[n]; Array.Copy(m, Pos, b, 0, n); Pos += n; return b; }
        public string Chars(int n) => Encoding.Unicode.GetString(Take(n * 2));
        public string BVarchar() => Chars(U8());
        static readonly Encoding Latin = Encoding.Latin1;

        ulong LE(int n) { ulong v = 0; for (int i = 0; i < n; i++) v |= (ulong)m[Pos + i] << (8 * i); Pos += n; return v; }

        byte[] PlpBytes()
        {
            ulong total = BitConverter.ToUInt64(m, Pos); Pos += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = I32()) != 0;) ms.Write(Take(n), 0, n);
            return ms.ToArray();
        }

        static DateTime DateFrom(ulong days) => new DateTime(1, 1, 1).AddDays(days);

        // TYPE_INFO followed by the value, as an RPC parameter carries them.
        public object TypedValue(out NpgsqlDbType t)
        {
            byte type = U8(); t = NpgsqlDbType.Unknown;
            switch (type)
            {
                case 0x1F: return null;
                case 0x30: t = NpgsqlDbType.Smallint; return (short)U8();
                case 0x32: t = NpgsqlDbType.Boolean; return U8() != 0;
                case 0x34: t = NpgsqlDbType.Smallint; return (short)U16();
                case 0x38: t = NpgsqlDbType.Integer; return I32();
                case 0x7F: t = NpgsqlDbType.Bigint; return (long)LE(8);
                case 0x3E: t = NpgsqlDbType.Double; var d = BitConverter.ToDouble(m, Pos); Pos += 8; return d;
                case 0x3D: t = NpgsqlDbType.Timestamp; return DateTime8();
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                    {
                        int maxLen = U8(), len = U8();
                        t = type switch { 0x68 => NpgsqlDbType.Boolean, 0x6D => NpgsqlDbType.Double, 0x6F => NpgsqlDbType.Timestamp, 0x6E => NpgsqlDbType.Numeric, 0x24 => NpgsqlDbType.Unknown, _ => maxLen == 8 ? NpgsqlDbType.Bigint : NpgsqlDbType.Integer };
                        if (len == 0) return null;
                        switch (type)
                        {
                            case 0x68: return U8() != 0;
                            case 0x6D: { var v = len == 4 ? BitConverter.ToSingle(m, Pos) : BitConverter.ToDouble(m, Pos); Pos += len; return v; }
                            case 0x6F: if (len == 8) return DateTime8(); { var days = U16(); var min = U16(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(min); }
                            case 0x6E: if (len == 4) return I32() / 10000m; { long hi = I32(); long lo = (uint)I32(); return ((hi << 32) | lo) / 10000m; }
                            case 0x24: return new Guid(Take(16)).ToString();
                            default: { long v = (long)LE(len); return len == 8 ? v : len == 4 ? (int)v : len == 2 ? (int)(short)v : (int)v; }
                        }
                    }
                case 0x6A: case 0x6C:
                    {
                        U8(); U8(); int scale = U8(); int len = U8(); t = NpgsqlDbType.Numeric;
                        if (len == 0) return null;
                        bool pos = U8() == 1; var mant = new BigInteger(Take(len - 1), isUnsigned: true);
                        decimal v = (decimal)mant / (decimal)BigInteger.Pow(10, scale);
                        return pos ? v : -v;
                    }
                case 0x28: { t = NpgsqlDbType.Date; int len = U8(); return len == 0 ? null : (object)DateFrom(LE(3)); }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = U8(); int len = U8();
                        t = type == 0x29 ? NpgsqlDbType.Time : type == 0x2A ? NpgsqlDbType.Timestamp : NpgsqlDbType.TimestampTz;
                        if (len == 0) return null;
                        int tlen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        var time = TimeSpan.FromTicks((long)LE(tlen) * (long)Math.Pow(10, 7 - scale));
                        if (type == 0x29) return time;
                        var dt = DateFrom(LE(3)) + time;
                        if (type == 0x2A) return dt;
                        U16(); // offset: the value is already UTC
                        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = U16(); bool chars = type != 0xA5 && type != 0xAD; bool uni = type == 0xE7 || type == 0xEF;
                        if (chars) Take(5); else t = NpgsqlDbType.Bytea;
                        byte[] b;
                        if (max == 0xFFFF) b = PlpBytes();
                        else { int len = U16(); b = len == 0xFFFF ? null : Take(len); }
                        if (b == null || !chars) return b;
                        return uni ? Encoding.Unicode.GetString(b) : Latin.GetString(b);
                    }
                case 0x63: case 0x23: case 0x22:
                    {
                        I32(); if (type != 0x22) Take(5); else t = NpgsqlDbType.Bytea;
                        int len = I32(); if (len == -1) return null;
                        var b = Take(len);
                        return type == 0x63 ? Encoding.Unicode.GetString(b) : type == 0x23 ? Latin.GetString(b) : (object)b;
                    }
                default: throw new TdsError(50000, $"Parameter type 0x{type:X2} is not supported by the SQL Server stand-in.");
            }
        }

        DateTime DateTime8()
        {
            int days = I32(); uint ticks = (uint)I32();
            return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0) / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond);
        }
    }
}
