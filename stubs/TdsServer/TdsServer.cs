// Stand-in for SQL Server used by Community Forex: a small TDS 7.4 server that hands every request to MariaDB.
// Written from the MS-TDS specification: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC (sp_executesql and
// stored procedures), ATTENTION, transaction manager requests (begin, commit, rollback). Results are buffered
// and sent as COLMETADATA/ROW/DONE tokens.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

static class Program
{
    static void Main()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int port = int.TryParse(Environment.GetEnvironmentVariable("TDS_PORT"), out var p) ? p : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Session.Log($"listening on 127.0.0.1:{port}, MariaDB at 127.0.0.1:{Session.MariaPort}");
        int spid = 50;
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var s = new Session(client, (ushort)Interlocked.Increment(ref spid));
            new Thread(s.Run) { IsBackground = true }.Start();
        }
    }
}

/// Reads little-endian TDS values from a message.
class Rd
{
    public readonly byte[] B; public int P;
    public Rd(byte[] b, int p = 0) { B = b; P = p; }
    public bool More => P < B.Length;
    public byte U8() => B[P++];
    public ushort U16() { P += 2; return BitConverter.ToUInt16(B, P - 2); }
    public uint U32() { P += 4; return BitConverter.ToUInt32(B, P - 4); }
    public ulong U64() { P += 8; return BitConverter.ToUInt64(B, P - 8); }
    public byte[] Bytes(int n) { var r = B.AsSpan(P, n).ToArray(); P += n; return r; }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public void SkipAllHeaders() { if (B.Length >= 4) { int n = (int)BitConverter.ToUInt32(B, 0); if (n >= 4 && n <= B.Length) P = n; } }
}

/// Builds a token stream.
class Wr
{
    public readonly MemoryStream M = new();
    public void U8(int v) => M.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void U64(long v) { U32(v); U32(v >> 32); }
    public void Bytes(byte[] b) => M.Write(b);
    public void Uni(string s) => Bytes(Encoding.Unicode.GetBytes(s));
    public void BVar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; U8(s.Length); Uni(s); }
    public void UsVar(string s) { s ??= ""; if (s.Length > 32000) s = s[..32000]; U16(s.Length); Uni(s); }
    public long Len => M.Length;
    public void Reset() => M.SetLength(0);
}

class Session
{
    public static readonly int MariaPort = int.TryParse(Environment.GetEnvironmentVariable("MARIADB_PORT"), out var p) ? p : 3306;
    static readonly bool Verbose = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TDS_VERBOSE"));
    static readonly ConcurrentDictionary<string, string[]> ProcParams = new();
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    const int DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;

    readonly TcpClient client; readonly NetworkStream net; readonly ushort spid;
    int packetSize = 4096; byte packetId;
    MySqlConnection db; string dbName = "";
    int lastDoneStatusPos = -1;

    public Session(TcpClient c, ushort spid) { client = c; net = c.GetStream(); this.spid = spid; client.NoDelay = true; }

    public static void Log(string s) { lock (typeof(Session)) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}"); }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] data))
            {
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    // ATTENTION is read only after the running command has finished and sent its
                    // results, so it cancels nothing; SQL Server stops the running batch and then
                    // acknowledges.
                    case 0x06: { var w = new Wr(); Done(w, 0xFD, DoneAttn, 0, 0); Send(w); break; }
                    case 0x0E: Transaction(data); break;
                    // Bulk load and any other message type not listed get error 50000, where SQL
                    // Server would process them.
                    default: { var w = new Wr(); Error(w, 50000, 16, $"TDS stand-in: unsupported message type 0x{type:X2}"); Done(w, 0xFD, DoneError, 0, 0); Send(w); break; }
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Log($"[{spid}] session ended: {e}"); }
        finally { try { db?.Dispose(); } catch { } client.Dispose(); }
    }

    // ---- packets ----
    bool ReadExact(byte[] buf, int n)
    {
        for (int got = 0; got < n;) { int r = net.Read(buf, got, n - got); if (r <= 0) return false; got += r; }
        return true;
    }

    bool ReadMessage(out byte type, out byte[] data)
    {
        var ms = new MemoryStream(); var hdr = new byte[8]; type = 0; data = null;
        while (true)
        {
            if (!ReadExact(hdr, 8)) return false;
            type = hdr[0];
            int len = hdr[2] << 8 | hdr[3];
            if (len < 8) return false;
            var body = new byte[len - 8];
            if (!ReadExact(body, body.Length)) return false;
            ms.Write(body);
            // A pooled SqlConnection that is reused keeps its MariaDB session, with any open
            // transaction and user variables, whereas SQL Server resets the session.
            if ((hdr[1] & 1) != 0) break; // end of message (RESETCONNECTION bits are ignored)
        }
        data = ms.ToArray();
        return true;
    }

    void Send(Wr w, byte type = 0x04)
    {
        var payload = w.M.ToArray(); int max = packetSize - 8, off = 0;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            var pkt = new byte[n + 8];
            pkt[0] = type; pkt[1] = (byte)(off + n >= payload.Length ? 1 : 0);
            pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8); pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid;
            pkt[6] = ++packetId; pkt[7] = 0;
            Array.Copy(payload, off, pkt, 8, n);
            net.Write(pkt);
            off += n;
        } while (off < payload.Length);
        lastDoneStatusPos = -1;
    }

    // ---- login ----
    void PreLogin()
    {
        var w = new Wr();
        // Encryption is answered as not supported, so the login, password included, and all later
        // traffic go unencrypted; SQL Server can negotiate TLS here.
        byte[][] opts = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] ids = { 0, 1, 2, 4 }; // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, MARS
        int off = ids.Length * 5 + 1;
        for (int i = 0; i < ids.Length; i++)
        {
            w.U8(ids[i]); w.U8(off >> 8); w.U8(off); w.U8(0); w.U8(opts[i].Length); off += opts[i].Length;
        }
        w.U8(0xFF);
        foreach (var o in opts) w.Bytes(o);
        Send(w);
    }

    bool Login(byte[] d)
    {
        string Field(int at, bool password = false)
        {
            int o = BitConverter.ToUInt16(d, at), n = BitConverter.ToUInt16(d, at + 2) * 2;
            if (n == 0 || o + n > d.Length) return "";
            var b = d.AsSpan(o, n).ToArray();
            if (password) for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }
        int requested = (int)BitConverter.ToUInt32(d, 8);
        string user = Field(40), password = Field(44, true), database = Field(68);
        var w = new Wr();
        try
        {
            var cs = new MySqlConnectionStringBuilder
            {
                Server = "127.0.0.1", Port = (uint)MariaPort, UserID = user, Password = password, Database = database,
                AllowUserVariables = true, Pooling = false, ConvertZeroDateTime = true, DefaultCommandTimeout = 0,
            };
            db = new MySqlConnection(cs.ConnectionString);
            db.Open();
            dbName = db.Database ?? database;
        }
        catch (Exception e)
        {
            Log($"[{spid}] login failed for '{user}' (database '{database}'): {e.Message}");
            // The text appends MariaDB's reason, which SQL Server's error 18456 does not give to
            // the client.
            Error(w, 18456, 14, $"Login failed for user '{user}'. ({e.Message})");
            Done(w, 0xFD, DoneError, 0, 0);
            Send(w);
            return false;
        }
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        Env(w, 1, Encoding.Unicode.GetBytes(dbName), dbName.Length, Encoding.Unicode.GetBytes("master"), 6);
        w.U8(0xE3); w.U16(1 + 1 + 5 + 1); w.U8(7); w.U8(5); w.Bytes(Collation); w.U8(0);
        Env(w, 2, Encoding.Unicode.GetBytes("us_english"), 10, Array.Empty<byte>(), 0);
        string ps = packetSize.ToString();
        Env(w, 4, Encoding.Unicode.GetBytes(ps), ps.Length, Encoding.Unicode.GetBytes("4096"), 4);
        const string prog = "Microsoft SQL Server";
        w.U8(0xAD); w.U16(1 + 4 + 1 + prog.Length * 2 + 4);
        w.U8(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.BVar(prog); w.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
        Done(w, 0xFD, 0, 0, 0);
        Send(w);
        if (Verbose) Log($"[{spid}] login '{user}' database '{dbName}' packet size {packetSize}");
        return true;
    }

    static void Env(Wr w, int type, byte[] nv, int nvChars, byte[] ov, int ovChars)
    {
        w.U8(0xE3); w.U16(1 + 1 + nv.Length + 1 + ov.Length); w.U8(type);
        w.U8(nvChars); w.Bytes(nv); w.U8(ovChars); w.Bytes(ov);
    }

    // ---- tokens ----
    void Done(Wr w, int token, int status, int curCmd, long rows)
    {
        w.U8(token); lastDoneStatusPos = (int)w.Len; w.U16(status); w.U16(curCmd); w.U64(rows);
    }

    void Error(Wr w, int number, int cls, string msg)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        var inner = new Wr();
        inner.U32(number); inner.U8(1); inner.U8(cls); inner.UsVar(msg); inner.BVar("TdsServer"); inner.BVar(""); inner.U32(1);
        w.U8(0xAA); w.U16((int)inner.Len); w.Bytes(inner.M.ToArray());
    }

    // ---- requests ----
    void Batch(byte[] d)
    {
        var r = new Rd(d); r.SkipAllHeaders();
        string sql = Encoding.Unicode.GetString(d, r.P, d.Length - r.P);
        var w = new Wr();
        if (Execute(w, Rewriter.Rewrite(sql), new List<MySqlParameter>(), 0xFD) && lastDoneStatusPos >= 0)
        {   // the last DONE of a batch ends the response: clear its MORE bit
            var buf = w.M.GetBuffer(); buf[lastDoneStatusPos] &= unchecked((byte)~DoneMore);
        }
        else if (lastDoneStatusPos < 0) Done(w, 0xFD, 0, 0, 0);
        Send(w);
    }

    /// BeginTransaction, Commit and Rollback of SqlTransaction: run on the MariaDB connection, answered with ENVCHANGE.
    void Transaction(byte[] d)
    {
        var r = new Rd(d); r.SkipAllHeaders();
        int request = r.U16();
        var w = new Wr();
        byte[] id = BitConverter.GetBytes((long)spid), none = Array.Empty<byte>();
        // Other requests, such as a savepoint, get a bare DONE and run nothing, and the
        // transaction name and isolation level are ignored, unlike SQL Server.
        string sql = request switch { 5 => "START TRANSACTION", 7 => "COMMIT", 8 => "ROLLBACK", _ => null };
        try
        {
            if (sql != null) { using var c = new MySqlCommand(sql, Open()); c.ExecuteNonQuery(); }
            if (request == 5) Env(w, 8, id, 8, none, 0);
            else if (sql != null) Env(w, request == 7 ? 9 : 10, none, 0, id, 8);
            Done(w, 0xFD, 0, 0, 0);
        }
        catch (Exception e) { w.Reset(); Error(w, 50000, 16, e.Message); Done(w, 0xFD, DoneError, 0, 0); }
        Send(w);
    }

    void Rpc(byte[] d)
    {
        var w = new Wr();
        bool ok;
        try
        {
            var r = new Rd(d); r.SkipAllHeaders();
            int nameLen = r.U16();
            // Of the procedures named by number, only sp_executesql runs; sp_prepare, sp_execute
            // and the cursor procedures fail, though SQL Server supports them.
            string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#unsupported") : r.Str(nameLen);
            r.U16(); // option flags
            var args = new List<(string name, object value)>();
            while (r.More)
            {
                string name = r.Str(r.U8());
                r.U8(); // status flags (output parameters are not returned)
                args.Add((name, ParamReader.Value(r)));
            }
            proc = proc.Split('.')[^1].Trim('[', ']', '"', '`');
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Count == 0) throw new TdsError("sp_executesql needs @stmt");
                // The statement and its parameter declarations are the first two arguments and are
                // dropped here, so declared SQL types play no part and MariaDB sees only the .NET
                // values.
                var ps = args.Skip(2).Select(a => new MySqlParameter(Norm(a.name), a.value)).ToList();
                ok = Execute(w, Rewriter.Rewrite(args[0].value as string ?? ""), ps, 0xFF);
            }
            else if (proc == "#unsupported") throw new TdsError("TDS stand-in: only sp_executesql is supported among the special procedures");
            else ok = Execute(w, BuildCall(proc, args, out var ps), ps, 0xFF);
        }
        catch (Exception e)
        {
            w.Reset(); Error(w, e is MySqlException me ? me.Number : 50000, 16, e.Message); ok = false;
            Log($"[{spid}] RPC error: {e.Message}");
        }
        // The return status is always 0, not the value the procedure returns as on SQL Server.
        if (ok) { w.U8(0x79); w.U32(0); }
        Done(w, 0xFE, ok ? 0 : DoneError, 0, 0);
        Send(w);
    }

    static string Norm(string name) => name.StartsWith('@') ? name : "@" + name;

    string BuildCall(string proc, List<(string name, object value)> args, out List<MySqlParameter> ps)
    {
        string key = dbName.ToLowerInvariant() + "." + proc.ToLowerInvariant();
        if (!ProcParams.TryGetValue(key, out var names))
        {
            var list = new List<string>();
            using (var c = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() " +
                "AND SPECIFIC_NAME = @n AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", Open()))
            {
                c.Parameters.AddWithValue("@n", proc);
                using var rd = c.ExecuteReader();
                while (rd.Read()) list.Add(rd.GetString(0));
            }
            names = list.ToArray();
            if (names.Length > 0) ProcParams[key] = names; // a procedure without parameters is looked up again next time
        }
        ps = new List<MySqlParameter>();
        var slots = new object[names.Length];
        // Parameters the caller leaves out are passed as NULL, where SQL Server would use the
        // parameter's default.
        Array.Fill(slots, DBNull.Value);
        foreach (var (name, value) in args)
        {
            int i = Array.FindIndex(names, n => string.Equals(n, name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new TdsError($"{Norm(name)} is not a parameter for procedure {proc}." + (names.Length == 0 ? " (It has none, or does not exist.)" : ""));
            slots[i] = value;
        }
        for (int i = 0; i < slots.Length; i++) ps.Add(new MySqlParameter("@__p" + i, slots[i]));
        string quoted = proc.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '$') ? proc : "`" + proc.Replace("`", "``") + "`";
        return $"CALL {quoted}({string.Join(", ", ps.Select(p => p.ParameterName))})";
    }

    MySqlConnection Open()
    {
        if (db.State != System.Data.ConnectionState.Open) { db.Close(); db.Open(); }
        return db;
    }

    /// Runs one MariaDB command and writes its result sets and count; on error writes an ERROR token instead.
    bool Execute(Wr w, string sql, List<MySqlParameter> ps, int doneToken)
    {
        if (Verbose) Log($"[{spid}] {sql} | {string.Join(", ", ps.Select(p => $"{p.ParameterName}={p.Value}"))}");
        try
        {
            using var cmd = new MySqlCommand(sql, Open());
            foreach (var p in ps) cmd.Parameters.Add(p);
            using var rd = cmd.ExecuteReader();
            do { if (rd.FieldCount > 0) ResultSet.Write(w, rd, () => Done(w, doneToken, DoneMore | DoneCount, 0xC1, 0)); }
            while (rd.NextResult());
            rd.Close();
            if (rd.RecordsAffected >= 0) Done(w, doneToken, DoneMore | DoneCount, 0xC3, rd.RecordsAffected);
            return true;
        }
        catch (Exception e)
        {
            Log($"[{spid}] error: {e.Message} -- in: {sql}");
            // Result sets already written for this command are discarded, so the client sees only
            // the error, where SQL Server would have delivered them first.
            w.Reset(); lastDoneStatusPos = -1;
            // SqlException.Number is MariaDB's code, not SQL Server's: a duplicate key gives 1062
            // here but 2627 or 2601 on SQL Server, and the severity is always 16.
            Error(w, e is MySqlException me ? me.Number : 50000, 16, e.Message);
            Done(w, doneToken, DoneError, 0, 0);
            return false;
        }
    }
}

class TdsError : Exception { public TdsError(string m) : base(m) { } }

/// Writes one MariaDB result set as COLMETADATA + ROWs + DONE, mapping column types to TDS types.
static class ResultSet
{
    enum K { Int, BigInt, Bit, Float, DateTime, NVarChar, NVarCharMax, VarBinaryMax }

    public static void Write(Wr w, MySqlDataReader rd, Action done)
    {
        var schema = rd.GetColumnSchema();
        int n = rd.FieldCount;
        var kinds = new K[n]; var sizes = new int[n];
        w.U8(0x81); w.U16(n);
        for (int i = 0; i < n; i++)
        {
            var t = rd.GetFieldType(i); var col = (MySqlDbColumn)schema[i];
            int size = col.ColumnSize ?? -1;
            // decimal columns are sent as float, so the client reads a double where SQL Server
            // would send a decimal.
            K k = t == typeof(int) || t == typeof(short) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(byte) ? K.Int
                : t == typeof(bool) || (col.ProviderType == MySqlDbType.Bit && size == 1) ? K.Bit
                : t == typeof(long) || t == typeof(uint) || t == typeof(ulong) ? K.BigInt
                : t == typeof(double) || t == typeof(float) || t == typeof(decimal) ? K.Float
                : t == typeof(DateTime) || t == typeof(DateTimeOffset) ? K.DateTime
                : t == typeof(byte[]) ? K.VarBinaryMax
                : size > 0 && size <= 4000 ? K.NVarChar : K.NVarCharMax;
            kinds[i] = k; sizes[i] = size;
            // Every column is marked nullable whatever its MariaDB definition, unlike SQL Server,
            // which reports the real nullability.
            w.U32(0); w.U16(0x0001 | 0x0008); // user type; flags: nullable, updateable unknown
            switch (k)
            {
                case K.Int: w.U8(0x26); w.U8(4); break;
                case K.BigInt: w.U8(0x26); w.U8(8); break;
                case K.Bit: w.U8(0x68); w.U8(1); break;
                case K.Float: w.U8(0x6D); w.U8(8); break;
                case K.DateTime: w.U8(0x6F); w.U8(8); break;
                case K.NVarChar: w.U8(0xE7); w.U16(size * 2); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                case K.NVarCharMax: w.U8(0xE7); w.U16(0xFFFF); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                case K.VarBinaryMax: w.U8(0xA5); w.U16(0xFFFF); break;
            }
            w.BVar(rd.GetName(i));
        }
        long rows = 0;
        while (rd.Read())
        {
            rows++;
            w.U8(0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = rd.IsDBNull(i) ? null : rd.GetValue(i);
                switch (kinds[i])
                {
                    case K.Int: if (v == null) w.U8(0); else { w.U8(4); w.U32(Convert.ToInt32(v)); } break;
                    case K.BigInt: if (v == null) w.U8(0); else { w.U8(8); w.U64(v is ulong u ? unchecked((long)u) : Convert.ToInt64(v)); } break;
                    case K.Bit: if (v == null) w.U8(0); else { w.U8(1); w.U8(Convert.ToUInt64(v is bool b ? (b ? 1 : 0) : v) != 0 ? 1 : 0); } break;
                    case K.Float: if (v == null) w.U8(0); else { w.U8(8); w.U64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); } break;
                    case K.DateTime:
                        if (v == null) { w.U8(0); break; }
                        var dt = v is DateTimeOffset o ? o.DateTime : (DateTime)v;
                        long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                        int days = (int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays;
                        if (ticks >= 300L * 86400) { ticks = 0; days++; }
                        w.U8(8); w.U32(days); w.U32(ticks); break;
                    case K.NVarChar:
                        if (v == null) { w.U16(0xFFFF); break; }
                        var sb = Encoding.Unicode.GetBytes(Text(v));
                        if (sb.Length > 8000) sb = sb[..8000];
                        w.U16(sb.Length); w.Bytes(sb); break;
                    default:
                        if (v == null) { w.U64(-1); break; }
                        var pb = v as byte[] ?? Encoding.Unicode.GetBytes(Text(v));
                        w.U64(pb.Length);
                        if (pb.Length > 0) { w.U32(pb.Length); w.Bytes(pb); }
                        w.U32(0); break;
                }
            }
        }
        done();
        // the DONE written by done() carries the row count
        var buf = w.M.GetBuffer(); long pos = w.Len - 8;
        for (int i = 0; i < 8; i++) buf[pos + i] = (byte)(rows >> (8 * i));
    }

    /// <summary>
    /// TIME values arrive as TimeSpan and go out as hh:mm:ss text, without days or fractions, where
    /// SQL Server sends a time column.
    /// </summary>
    static string Text(object v) => v switch
    {
        string s => s,
        TimeSpan ts => ts.ToString(@"hh\:mm\:ss"),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };
}
