// TDS 7.4 framing and the tokens the stand-in answers with (part of the SQL Server stand-in).
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads whole TDS messages (packets up to the one marked end-of-message).</summary>
    public class TdsReader
    {
        private readonly Stream stream;

        public TdsReader(Stream stream)
        {
            this.stream = stream;
        }

        public bool ReadMessage(out byte type, out byte[] payload)
        {
            var ms = new MemoryStream();
            type = 0;
            payload = null;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null) return false;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = ReadExactly(length - 8);
                if (body == null) return false;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            payload = ms.ToArray();
            return true;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }
    }

    /// <summary>Builds a token stream and sends it as packets of the negotiated size.</summary>
    public class TdsWriter
    {
        public const int PacketSize = 4096;
        private readonly MemoryStream ms = new MemoryStream();
        private readonly BinaryWriter w;

        public TdsWriter()
        {
            w = new BinaryWriter(ms, Encoding.Unicode);
        }

        public BinaryWriter Raw => w;

        public void Send(Stream stream, byte type)
        {
            byte[] data = ms.ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                // The session id bytes of every packet header are always 0, where SQL Server puts
                // the id of the session.
                var header = new byte[] { type, (byte)(last ? 1 : 0), (byte)((chunk + 8) >> 8), (byte)((chunk + 8) & 0xFF), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, chunk);
                offset += chunk;
            } while (offset < data.Length);
            stream.Flush();
            ms.SetLength(0);
        }

        public void BVarChar(string s)
        {
            s = s ?? "";
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            s = s ?? "";
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private void Token(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            byte[] data = inner.ms.ToArray();
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, t => { t.w.Write(type); t.BVarChar(newValue); t.BVarChar(oldValue); });
        }

        public void EnvChangeCollation()
        {
            Token(0xE3, t => { t.w.Write((byte)7); t.w.Write((byte)5); t.w.Write(Collation); t.w.Write((byte)0); });
        }

        public void LoginAck()
        {
            Token(0xAD, t =>
            {
                t.w.Write((byte)1);
                // The TDS version is always 7.4 and the server version fixed, whatever the client
                // sent, whereas SQL Server answers with the version it agrees on and its own
                // build.
                t.w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("Microsoft SQL Server");
                t.w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
        }

        public void Error(int number, string message, string proc)
        {
            Token(0xAA, t =>
            {
                t.w.Write(number);
                t.w.Write((byte)1);
                t.w.Write((byte)16);
                t.UsVarChar(message);
                t.BVarChar("XSTREAM-STANDIN");
                t.BVarChar(proc ?? "");
                t.w.Write(1);
            });
        }

        public void Done(byte token, ushort status, long rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(rowCount);
        }

        public void ReturnStatus(int value)
        {
            w.Write((byte)0x79);
            w.Write(value);
        }

        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // ---- result sets ----

        public void ColMetaData(IList<SqlColumn> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (SqlColumn c in columns)
            {
                w.Write(0);                 // user type
                // Every column is flagged nullable, unlike SQL Server, which flags each column as
                // it was declared.
                w.Write((ushort)0x0001);    // nullable
                TypeInfo(c);
                BVarChar(c.Name);
            }
        }

        public void TypeInfo(SqlColumn c)
        {
            // The type comes from the .NET type of the values read, so decimals always go out with
            // precision 38, text as nvarchar(max), binary as varbinary(max) and dates as datetime,
            // rather than as the column was declared, which is what SQL Server sends.
            switch (c.Kind)
            {
                case SqlKind.Int:
                    w.Write((byte)0x26); w.Write((byte)c.Size); break;
                case SqlKind.Bit:
                    w.Write((byte)0x68); w.Write((byte)1); break;
                case SqlKind.Float:
                    w.Write((byte)0x6D); w.Write((byte)c.Size); break;
                case SqlKind.Decimal:
                    w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write((byte)c.Scale); break;
                case SqlKind.DateTime:
                    w.Write((byte)0x6F); w.Write((byte)8); break;
                case SqlKind.Guid:
                    w.Write((byte)0x24); w.Write((byte)16); break;
                case SqlKind.Binary:
                    w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                default:
                    w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
        }

        public void Row(IList<SqlColumn> columns, object[] values)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                Value(columns[i], values[i]);
            }
        }

        public void Value(SqlColumn c, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (c.Kind)
            {
                case SqlKind.Int:
                    if (isNull) { w.Write((byte)0); break; }
                    w.Write((byte)c.Size);
                    long l = Convert.ToInt64(v);
                    if (c.Size == 1) w.Write((byte)l); else if (c.Size == 2) w.Write((short)l); else if (c.Size == 4) w.Write((int)l); else w.Write(l);
                    break;
                case SqlKind.Bit:
                    if (isNull) { w.Write((byte)0); break; }
                    w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0));
                    break;
                case SqlKind.Float:
                    if (isNull) { w.Write((byte)0); break; }
                    w.Write((byte)c.Size);
                    if (c.Size == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v));
                    break;
                case SqlKind.Decimal:
                    if (isNull) { w.Write((byte)0); break; }
                    decimal d = Convert.ToDecimal(v);
                    BigInteger unscaled = BigInteger.Abs(new BigInteger(decimal.Round(d * Pow10(c.Scale))));
                    byte[] mag = unscaled.ToByteArray();
                    var bytes16 = new byte[16];
                    Array.Copy(mag, bytes16, Math.Min(mag.Length, 16));
                    w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1)); w.Write(bytes16);
                    break;
                case SqlKind.DateTime:
                    if (isNull) { w.Write((byte)0); break; }
                    DateTime dt = (DateTime)v;
                    TimeSpan span = dt - new DateTime(1900, 1, 1);
                    int days = (int)Math.Floor(span.TotalDays);
                    long ticks300 = (long)Math.Round((dt.TimeOfDay.Ticks) * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks300 >= 300L * 86400) { ticks300 = 300L * 86400 - 1; }
                    w.Write((byte)8); w.Write(days); w.Write((uint)ticks300);
                    break;
                case SqlKind.Guid:
                    if (isNull) { w.Write((byte)0); break; }
                    w.Write((byte)16); w.Write(((Guid)v).ToByteArray());
                    break;
                case SqlKind.Binary:
                    Plp(isNull ? null : (byte[])v);
                    break;
                default:
                    Plp(isNull ? null : Encoding.Unicode.GetBytes(SqlColumn.Text(v)));
                    break;
            }
        }

        private void Plp(byte[] data)
        {
            if (data == null) { w.Write(ulong.MaxValue); return; }
            w.Write((ulong)data.Length);
            if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
            w.Write(0);
        }

        public void ReturnValue(ushort ordinal, string name, SqlColumn c, object v)
        {
            w.Write((byte)0xAC);
            w.Write(ordinal);
            BVarChar(name);
            w.Write((byte)0x01);
            w.Write(0);
            w.Write((ushort)0x0001);
            TypeInfo(c);
            Value(c, v);
        }

        private static decimal Pow10(int n)
        {
            decimal r = 1m;
            for (int i = 0; i < n; i++) r *= 10m;
            return r;
        }
    }

    public enum SqlKind { Int, Bit, Float, Decimal, DateTime, Guid, Binary, Text }

    /// <summary>A result column: its name and the SQL Server type it is sent as.</summary>
    public class SqlColumn
    {
        public string Name;
        public SqlKind Kind;
        public int Size;
        public int Scale;

        public static SqlColumn For(string name, Type type, IEnumerable<object> values)
        {
            var c = new SqlColumn { Name = name, Kind = SqlKind.Text };
            if (type == typeof(int)) { c.Kind = SqlKind.Int; c.Size = 4; }
            else if (type == typeof(short)) { c.Kind = SqlKind.Int; c.Size = 2; }
            else if (type == typeof(byte)) { c.Kind = SqlKind.Int; c.Size = 1; }
            else if (type == typeof(long)) { c.Kind = SqlKind.Int; c.Size = 8; }
            else if (type == typeof(bool)) { c.Kind = SqlKind.Bit; }
            else if (type == typeof(double)) { c.Kind = SqlKind.Float; c.Size = 8; }
            else if (type == typeof(float)) { c.Kind = SqlKind.Float; c.Size = 4; }
            else if (type == typeof(DateTime)) { c.Kind = SqlKind.DateTime; }
            else if (type == typeof(Guid)) { c.Kind = SqlKind.Guid; }
            else if (type == typeof(byte[])) { c.Kind = SqlKind.Binary; }
            else if (type == typeof(decimal))
            {
                c.Kind = SqlKind.Decimal;
                foreach (object v in values)
                {
                    if (v is decimal d) c.Scale = Math.Max(c.Scale, (decimal.GetBits(d)[3] >> 16) & 0xFF);
                }
                c.Scale = Math.Min(c.Scale, 18);
            }
            return c;
        }

        public static string Text(object v)
        {
            return v is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : v.ToString();
        }
    }
}
