// Stand-in for SQL Server (a TDS server that hands the SQL to SQLite).
// This file encodes TDS tokens (LOGINACK, ENVCHANGE, ERROR, COLMETADATA, ROW, DONE) and decodes
// RPC parameters (TYPE_INFO and value) into plain .NET values.
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStub
{
    /// <summary>
    /// Builds the reply tokens a client reads (login acknowledgment, environment changes, errors,
    /// column metadata, rows and completion) into one growing buffer. It also parses remote
    /// procedure call parameters back into long, bool, double, decimal, DateTime and string values.
    /// Begin and End write a token's two-byte length into place once its body is written. Result
    /// writes the column list and every row before the completion token.
    /// </summary>
    sealed class TokenWriter
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS (code page 1252).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;

        public TokenWriter() { w = new BinaryWriter(ms); }
        public long Length { get => ms.Length; set { ms.SetLength(value); ms.Position = value; } }
        public byte[] ToArray() => ms.ToArray();
        public void U8(int v) => w.Write((byte)v);
        public void U16(int v) => w.Write((ushort)v);
        public void I32(int v) => w.Write(v);
        public void I64(long v) => w.Write(v);
        public void Bytes(byte[] b) => w.Write(b);
        public void BVarChar(string s) { if (s.Length > 255) s = s.Substring(0, 255); U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>Starts a token with a USHORT length; End fills the length in.</summary>
        public int Begin(byte token) { U8(token); U16(0); return (int)ms.Position; }
        public void End(int mark)
        {
            long end = ms.Position;
            ms.Position = mark - 2; U16((int)(end - mark)); ms.Position = end;
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            int m = Begin(0xE3); U8(type); BVarChar(newValue); BVarChar(oldValue); End(m);
        }

        public void Error(int number, byte severity, string message, byte state = 1)
        {
            if (message.Length > 4000) message = message.Substring(0, 4000);
            int m = Begin(0xAA);
            I32(number); U8(state); U8(severity); UsVarChar(message); BVarChar("VELNOTO-SQL"); BVarChar(""); I32(1);
            End(m);
        }

        public void Done(byte token, int status, int command, long count) { U8(token); U16(status); U16(command); I64(count); }

        /// <summary>A statement's result set (if any) and its DONE (DONEINPROC inside an RPC).</summary>
        public void Result(Result r, bool rpc)
        {
            if (r.Columns != null)
            {
                U8(0x81); U16(r.Columns.Length);
                foreach (var c in r.Columns) { I32(0); U16(0x0001); TypeInfo(c); BVarChar(c.Name); }
                foreach (var row in r.Rows)
                {
                    U8(0xD1);
                    for (int i = 0; i < row.Length; i++) Value(r.Columns[i], row[i]);
                }
            }
            Done(rpc ? (byte)0xFF : (byte)0xFD, 0x01 | (r.HasCount ? 0x10 : 0), r.Command, r.HasCount ? r.Count : 0);
        }

        void TypeInfo(Column c)
        {
            switch (c.Kind)
            {
                case Kind.Int: U8(0x26); U8(4); break;
                case Kind.Bit: U8(0x68); U8(1); break;
                case Kind.Float: U8(0x6D); U8(8); break;
                case Kind.Money: U8(0x6E); U8(8); break;
                case Kind.Decimal: U8(0x6A); U8(17); U8(Math.Max(c.Precision, c.Scale)); U8(c.Scale); break;
                case Kind.DateTime: U8(0x6F); U8(8); break;
                case Kind.NVarChar: U8(0xE7); U16(c.Max ? 0xFFFF : 8000); Bytes(Collation); break;
            }
        }

        void Value(Column c, object v)
        {
            if (v == null)
            {
                if (c.Kind != Kind.NVarChar) U8(0);
                else if (c.Max) I64(-1);
                else U16(0xFFFF);
                return;
            }
            switch (c.Kind)
            {
                case Kind.Int: U8(4); I32(checked((int)Session.ToLong(v))); break;
                case Kind.Bit: U8(1); U8(Session.ToLong(v) != 0 ? 1 : 0); break;
                case Kind.Float: U8(8); w.Write(Session.ToDouble(v)); break;
                case Kind.Money:
                    long money = (long)Math.Round(Session.ToDecimal(v) * 10000m, MidpointRounding.AwayFromZero);
                    U8(8); I32((int)(money >> 32)); I32((int)(money & 0xFFFFFFFF));
                    break;
                case Kind.Decimal:
                    decimal d = Math.Round(Session.ToDecimal(v), c.Scale, MidpointRounding.AwayFromZero);
                    var magnitude = new byte[16];
                    new BigInteger(Math.Abs(d) * Reader.Pow10(c.Scale)).TryWriteBytes(magnitude, out _, isUnsigned: true);
                    U8(17); U8(d < 0 ? 0 : 1); Bytes(magnitude);
                    break;
                case Kind.DateTime:
                    var t = Session.ToDateTime(v);
                    int days = (t.Date - new DateTime(1900, 1, 1)).Days;
                    int ticks = (int)Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    if (ticks >= 300 * 86400) { days++; ticks = 0; }
                    U8(8); I32(days); I32(ticks);
                    break;
                default:
                    var b = Encoding.Unicode.GetBytes(Session.Text(v));
                    if (!c.Max) { U16(b.Length); Bytes(b); break; }
                    I64(b.Length);
                    if (b.Length > 0) { I32(b.Length); Bytes(b); }
                    I32(0);
                    break;
            }
        }
    }

    sealed class Reader
    {
        readonly byte[] d;
        public int Pos;
        public Reader(byte[] data) { d = data; }

        public static decimal Pow10(int n) { decimal p = 1; while (n-- > 0) p *= 10; return p; }
        public int U8() => d[Pos++];
        public int U16() { int v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
        public int I32() { int v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
        public long I64() { long v = BitConverter.ToInt64(d, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(d, Pos, b, 0, n); Pos += n; return b; }
        public string Unicode(int chars) { var s = Encoding.Unicode.GetString(d, Pos, chars * 2); Pos += chars * 2; return s; }
        public void SkipAllHeaders() { if (Pos + 4 <= d.Length) Pos += BitConverter.ToInt32(d, Pos); }

        /// <summary>One RPC parameter: name, status, TYPE_INFO and value.</summary>
        public System.Collections.Generic.KeyValuePair<string, object> Param()
        {
            string name = Unicode(U8());
            U8(); // status flags
            return new System.Collections.Generic.KeyValuePair<string, object>(name, Value(U8()));
        }

        object Value(int t)
        {
            int n, scale;
            switch (t)
            {
                case 0x26: U8(); n = U8(); return n switch { 0 => null, 1 => (long)U8(), 2 => (long)(short)U16(), 4 => (long)I32(), _ => (object)I64() };
                case 0x68: U8(); return U8() == 0 ? null : (object)(U8() != 0);
                case 0x6D: U8(); n = U8(); return n == 0 ? null : n == 4 ? (double)BitConverter.ToSingle(Bytes(4), 0) : (object)BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E: U8(); n = U8(); return n == 0 ? null : n == 4 ? I32() / 10000m : (object)Money();
                case 0x6F: U8(); n = U8(); return n == 0 ? null : (object)DateTime8();
                case 0x6C:                                          // NUMERICN
                    U8(); U8(); scale = U8(); n = U8();
                    if (n == 0) return null;
                    bool positive = U8() == 1;
                    decimal v = (decimal)new BigInteger(Bytes(n - 1), isUnsigned: true) / Pow10(scale);
                    return positive ? v : -v;
                case 0xA7: case 0xE7:                               // BIGVARCHAR, NVARCHAR
                    U16(); Bytes(5); // max length, collation
                    n = U16();
                    return n == 0xFFFF ? null : Decode(t, Bytes(n));
                // Only integer, bit, float, money, datetime, numeric and the two variable
                // character types are read here, and any other parameter type throws, whereas SQL
                // Server accepts every TDS type.
                default: throw new NotSupportedException($"Parameter type 0x{t:X2} is not supported by this server.");
            }
        }

        static string Decode(int t, byte[] b) => t == 0xE7 ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(1252).GetString(b);

        decimal Money() { long hi = I32(); long lo = (uint)I32(); return ((hi << 32) | lo) / 10000m; }
        DateTime DateTime8() { int days = I32(); long ticks = (uint)I32(); return new DateTime(1900, 1, 1).AddDays(days).AddTicks(ticks * TimeSpan.TicksPerSecond / 300); }
    }
}
