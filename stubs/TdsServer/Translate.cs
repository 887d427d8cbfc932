// Stand-in for SQL Server used by Community Forex (a TDS server handing requests to MariaDB): RPC parameter
// values (TDS TYPE_INFO + value) to .NET values, and the few T-SQL forms that MariaDB's MSSQL mode refuses.
using System.Text;
using System.Text.RegularExpressions;

static class ParamReader
{
    static readonly DateTime Base1900 = new(1900, 1, 1);
    static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

    /// Reads one TYPE_INFO and the value that follows it; NULL comes back as DBNull.
    public static object Value(Rd r)
    {
        byte t = r.U8();
        switch (t)
        {
            case 0x1F: return DBNull.Value;                                 // NULLTYPE
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F:         // fixed-length ints and bit
            case 0x3B: case 0x3E: case 0x3D: case 0x3A: case 0x3C: case 0x7A:
                return Fixed(t, r.Bytes(FixedLen(t)));
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: // INTN BITN FLTN DATETIMN MONEYN GUID
            {
                r.U8(); int len = r.U8();
                return len == 0 ? DBNull.Value : Fixed(t, r.Bytes(len));
            }
            case 0x6A: case 0x6C: case 0x37: case 0x3F:                     // DECIMALN NUMERICN
            {
                r.U8(); r.U8(); byte scale = r.U8(); int len = r.U8();
                if (len == 0) return DBNull.Value;
                bool pos = r.U8() == 1; var mag = r.Bytes(len - 1);
                var m = new byte[16]; Array.Copy(mag, m, Math.Min(16, mag.Length));
                int I(int o) => BitConverter.ToInt32(m, o);
                return new decimal(I(0), I(4), I(8), !pos, scale);
            }
            case 0x28: { int len = r.U8(); return len == 0 ? DBNull.Value : DateTime.MinValue.AddDays(Int(r.Bytes(3))); }
            case 0x29: case 0x2A: case 0x2B:                                // TIMEN DATETIME2N DATETIMEOFFSETN
            {
                int scale = r.U8(), len = r.U8();
                if (len == 0) return DBNull.Value;
                int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                long units = Int(r.Bytes(tl));
                var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                if (t == 0x29) return time;
                var dt = DateTime.MinValue.AddDays(Int(r.Bytes(3))) + time;
                // The offset is added to the stored UTC time and then dropped, so the result is a
                // plain DateTime, not the offset-bearing value SQL Server keeps.
                if (t == 0x2B) dt = dt.AddMinutes((short)r.U16());
                return dt;
            }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:                     // (N)VARCHAR, (N)CHAR
            case 0xA5: case 0xAD:                                           // VARBINARY, BINARY
            {
                int max = r.U16();
                // The collation is skipped, and single-byte strings are always decoded as code
                // page 1252, whereas SQL Server uses the collation's code page.
                if (t != 0xA5 && t != 0xAD) r.Bytes(5); // collation
                byte[] b;
                if (max == 0xFFFF) b = Plp(r);
                else { int len = r.U16(); b = len == 0xFFFF ? null : r.Bytes(len); }
                return b == null ? DBNull.Value : Decode(t, b);
            }
            case 0x23: case 0x63: case 0x22:                                // TEXT NTEXT IMAGE
            {
                r.U32();
                if (t != 0x22) r.Bytes(5);
                uint len = r.U32();
                return len == 0xFFFFFFFF ? DBNull.Value : Decode(t, r.Bytes((int)len));
            }
            case 0xF1:                                                      // XML: no schema expected
            {
                if (r.U8() != 0) throw new TdsError("TDS stand-in: XML parameters with a schema are not supported");
                var b = Plp(r);
                return b == null ? DBNull.Value : Encoding.Unicode.GetString(b);
            }
            // Table-valued parameters, sql_variant and user-defined types end here, though SQL
            // Server accepts them.
            default: throw new TdsError($"TDS stand-in: unsupported parameter type 0x{t:X2}");
        }
    }

    static int FixedLen(byte t) => t switch { 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B or 0x3A or 0x7A => 4, _ => 8 };

    static long Int(byte[] b) { long v = 0; for (int i = b.Length - 1; i >= 0; i--) v = v << 8 | b[i]; return v; }

    static object Fixed(byte t, byte[] b)
    {
        int n = b.Length;
        switch (t)
        {
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                return n switch { 1 => (object)(int)b[0], 2 => (int)BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            case 0x32: case 0x68: return b[0] != 0;
            case 0x3B: case 0x3E: case 0x6D: return n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x3D: case 0x3A: case 0x6F:
                if (n == 4) return Base1900.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return Base1900.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
            case 0x3C: case 0x7A: case 0x6E:
                if (n == 4) return BitConverter.ToInt32(b) / 10000m;
                return ((long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m;
            // A uniqueidentifier parameter reaches MariaDB as text.
            case 0x24: return new Guid(b).ToString();
        }
        throw new TdsError($"TDS stand-in: bad value of type 0x{t:X2}");
    }

    static object Decode(byte t, byte[] b) => t switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(b),
        0xA7 or 0xAF or 0x23 => Cp1252.GetString(b),
        _ => b,
    };

    static byte[] Plp(Rd r)
    {
        ulong total = r.U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint chunk; (chunk = r.U32()) != 0;) ms.Write(r.Bytes((int)chunk));
        return ms.ToArray();
    }
}

static class Rewriter
{
    static readonly Regex Convert = new(@"\bCONVERT\s*\(\s*N?VARCHAR\s*(?:\(\s*\d+\s*\))?\s*,\s*([^,()]+?)\s*,\s*\d+\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Top = new(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*(@?\w+)\s*\)|(\d+)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// The only rewrites: CONVERT(VARCHAR, x, style) -> x; SCOPE_IDENTITY() -> LAST_INSERT_ID() (both the connection's
    /// last identity); SELECT TOP (n) ... -> SELECT ... LIMIT n at the end of that (sub-)select; '+' next to a string
    /// literal -> '||' (MSSQL mode has PIPES_AS_CONCAT).
    public static string Rewrite(string sql)
    {
        // The style is dropped, so CONVERT(VARCHAR, BuyDate, 103) becomes BuyDate and comes out in
        // MariaDB's own format, not the form SQL Server's style gives.
        sql = Convert.Replace(sql, "$1");
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "LAST_INSERT_ID()", RegexOptions.IgnoreCase);
        for (Match m; (m = Top.Match(sql)).Success;)
        {
            int end = Skip(sql, m.Index + m.Length, ')');
            int at = end;
            while (at > 0 && (char.IsWhiteSpace(sql[at - 1]) || (end == sql.Length && sql[at - 1] == ';'))) at--;
            string limit = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            sql = sql[..at] + " LIMIT " + limit + sql[at..];
            sql = sql[..m.Index] + "SELECT" + m.Groups[1].Value + sql[(m.Index + m.Length)..];
        }
        if (!sql.Contains('+') || !sql.Contains('\'')) return sql;
        var sb = new StringBuilder(sql.Length);
        for (int i = 0; i < sql.Length;)
        {
            int next = Skip(sql, i, '\0', oneToken: true);
            if (next > i + 1 || sql[i] != '+') { sb.Append(sql, i, next - i); i = next; continue; }
            int prev = sb.Length - 1; while (prev >= 0 && char.IsWhiteSpace(sb[prev])) prev--;
            int after = i + 1; while (after < sql.Length && char.IsWhiteSpace(sql[after])) after++;
            bool literalBefore = prev >= 0 && sb[prev] == '\'';
            bool literalAfter = after < sql.Length && (sql[after] == '\'' ||
                ((sql[after] == 'N' || sql[after] == 'n') && after + 1 < sql.Length && sql[after + 1] == '\''));
            // A '+' between two string columns or variables stays '+', which MariaDB treats as
            // numeric addition where SQL Server concatenates.
            sb.Append(literalBefore || literalAfter ? "||" : "+");
            i++;
        }
        return sb.ToString();
    }

    /// Scans from i, skipping quoted strings and names and nested parentheses, to the first unmatched `stop`
    /// (or the end). With oneToken it returns the end of the single character or quoted span at i.
    static int Skip(string s, int i, char stop, bool oneToken = false)
    {
        int depth = 0;
        while (i < s.Length)
        {
            char c = s[i];
            char close = c switch { '\'' => '\'', '"' => '"', '`' => '`', '[' => ']', _ => '\0' };
            if (close != '\0')
            {
                int j = i + 1;
                while (j < s.Length && !(s[j] == close && !(j + 1 < s.Length && s[j + 1] == close))) j += s[j] == close ? 2 : 1;
                i = Math.Min(j + 1, s.Length);
                if (oneToken) return i;
                continue;
            }
            if (oneToken) return i + 1;
            if (c == '(') depth++;
            else if (c == ')') { if (depth == 0 && stop == ')') return i; depth--; }
            i++;
        }
        return i;
    }
}
