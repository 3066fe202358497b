// One client connection of the SQL Server stand-in: login, SQL batches and RPC requests, each run
// on PostgreSQL in its own transaction.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public class Session
    {
        private readonly TcpClient client;
        private readonly string pgConnectionString;
        private NpgsqlConnection pg;

        public Session(TcpClient client, string pgConnectionString)
        {
            this.client = client;
            this.pgConnectionString = pgConnectionString;
        }

        public void Run()
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new TdsReader(stream);
                    while (reader.ReadMessage(out byte type, out byte[] payload))
                    {
                        var w = new TdsWriter();
                        switch (type)
                        {
                            case 0x12: PreLogin(w); break;
                            case 0x10: Login(w); break;
                            case 0x01: Batch(w, payload); break;
                            case 0x03: Rpc(w, payload); break;
                            // An attention gets only its acknowledging done token; by the time the
                            // next message is read the previous request has already run to its
                            // end, so nothing is cancelled, unlike SQL Server, which stops the
                            // running request.
                            case 0x06: w.Done(0xFD, 0x0020, 0); break;
                            // Other request types, transaction manager requests among them, get
                            // this error here, where SQL Server would carry them out.
                            default:
                                w.Error(50000, "Unsupported TDS message type " + type, null);
                                w.Done(0xFD, 0x0002, 0);
                                break;
                        }
                        w.Send(stream, 0x04);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
            }
            finally
            {
                pg?.Dispose();
            }
        }

        private static void PreLogin(TdsWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Raw.Write((byte)i);
                w.Raw.Write((byte)(offset >> 8)); w.Raw.Write((byte)offset);
                w.Raw.Write((byte)(options[i].Length >> 8)); w.Raw.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Raw.Write((byte)0xFF);
            foreach (byte[] o in options) w.Raw.Write(o);
        }

        /// <summary>
        /// No user name, password or database is taken from the login packet, so any client is let
        /// in whenever the PostgreSQL connection opens, unlike SQL Server, which checks the
        /// credentials it is sent.
        /// </summary>
        private void Login(TdsWriter w)
        {
            try
            {
                pg = new NpgsqlConnection(pgConnectionString);
                pg.Open();
            }
            catch (Exception e)
            {
                w.Error(18456, "Login failed: " + e.Message, null);
                w.Done(0xFD, 0x0002, 0);
                return;
            }
            w.EnvChange(1, pg.Database, "master");
            w.EnvChangeCollation();
            // The packet size is always reported as 4096, whatever size the client asked for in
            // its login, whereas SQL Server takes up the size the client requests.
            w.EnvChange(4, TdsWriter.PacketSize.ToString(), TdsWriter.PacketSize.ToString());
            w.LoginAck();
            w.Done(0xFD, 0, 0);
        }

        private static int SkipAllHeaders(byte[] p)
        {
            return p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 0;
        }

        private void Batch(TdsWriter w, byte[] payload)
        {
            int start = SkipAllHeaders(payload);
            string sql = Encoding.Unicode.GetString(payload, start, payload.Length - start);
            Execute(w, SqlRewriter.Rewrite(sql), new List<NpgsqlParameter>(), null, null, false);
        }

        private void Rpc(TdsWriter w, byte[] payload)
        {
            var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            r.BaseStream.Position = SkipAllHeaders(payload);
            string proc;
            ushort nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF)
            {
                ushort procId = r.ReadUInt16();
                proc = procId == 10 ? "sp_executesql" : "proc#" + procId;
            }
            else
            {
                proc = Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            }
            r.ReadUInt16(); // option flags
            var values = new List<RpcParam>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                values.Add(RpcParam.Read(r));
            }

            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                string stmt = values.Count > 0 ? (string)values[0].Value : "";
                // The second value, the parameter declaration list, is skipped, so the declared
                // types play no part and PostgreSQL decides how each value is read, unlike SQL
                // Server, which binds the parameters as declared.
                var ps = values.Skip(2).Select(v => v.ToNpgsql(v.Name.TrimStart('@'))).ToList();
                Execute(w, SqlRewriter.Rewrite(stmt), ps, null, null, true);
                return;
            }

            var args = new List<string>();
            var pars = new List<NpgsqlParameter>();
            for (int i = 0; i < values.Count; i++)
            {
                string pname = "p" + i;
                args.Add(values[i].Name.Length > 0 ? "\"" + values[i].Name.TrimStart('@').ToLowerInvariant() + "\" => @" + pname : "@" + pname);
                pars.Add(values[i].ToNpgsql(pname));
            }
            string call = "SELECT * FROM " + SqlRewriter.ProcName(proc) + "(" + string.Join(", ", args) + ")";
            Execute(w, call, pars, proc, values, true);
        }

        /// <summary>
        /// Runs the SQL and writes every result set; a function that returns refcursors gives one
        /// result set per cursor, and one that returns void gives none.
        /// </summary>
        private void Execute(TdsWriter w, string sql, List<NpgsqlParameter> pars, string proc, List<RpcParam> rpcParams, bool isRpc)
        {
            byte doneToken = isRpc ? (byte)0xFF : (byte)0xFD;
            NpgsqlTransaction tx = null;
            try
            {
                // Each request runs in a transaction of its own that is committed or rolled back
                // before the reply goes out, so no work stays open between requests, unlike SQL
                // Server, where a transaction begun in one batch stays open for the next.
                tx = pg.BeginTransaction();
                var sets = new List<ResultSet>();
                using (var cmd = new NpgsqlCommand(sql, pg, tx))
                {
                    cmd.Parameters.AddRange(pars.ToArray());
                    using (NpgsqlDataReader rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            sets.Add(ResultSet.Read(rd));
                        } while (rd.NextResult());
                    }
                }
                var expanded = new List<ResultSet>();
                foreach (ResultSet set in sets)
                {
                    if (set.IsCursorList)
                    {
                        foreach (object[] row in set.Rows)
                        {
                            using (var fetch = new NpgsqlCommand("FETCH ALL FROM \"" + row[0] + "\"", pg, tx))
                            using (NpgsqlDataReader rd = fetch.ExecuteReader())
                            {
                                expanded.Add(ResultSet.Read(rd));
                            }
                        }
                    }
                    else if (!set.IsVoid)
                    {
                        expanded.Add(set);
                    }
                }
                tx.Commit();

                foreach (ResultSet set in expanded)
                {
                    if (set.Columns.Count > 0)
                    {
                        w.ColMetaData(set.Columns);
                        foreach (object[] row in set.Rows) w.Row(set.Columns, row);
                    }
                    w.Done(doneToken, 0x0011, set.Columns.Count > 0 ? set.Rows.Count : set.RecordsAffected);
                }
                if (isRpc)
                {
                    // The return status is always 0 on success and -6 on failure, whatever the
                    // function does, unlike SQL Server, which sends the procedure's own return
                    // value.
                    w.ReturnStatus(0);
                    if (rpcParams != null) WriteOutputs(w, rpcParams, expanded);
                    w.Done(0xFE, 0x0000, 0);
                }
                else
                {
                    w.Done(0xFD, 0x0000, 0);
                }
            }
            catch (Exception e)
            {
                try { tx?.Rollback(); } catch { }
                int number = 50000;
                string message = e.Message;
                if (e is PostgresException pe)
                {
                    message = pe.MessageText;
                    if (pe.SqlState == "42883" && proc != null)
                    {
                        number = 2812;
                        message = "Could not find stored procedure '" + proc + "'. (" + pe.MessageText + ")";
                    }
                }
                w.Error(number, message, proc);
                if (isRpc) { w.ReturnStatus(-6); w.Done(0xFE, 0x0002, 0); }
                else { w.Done(0xFD, 0x0002, 0); }
            }
        }

        /// <summary>
        /// An output parameter gets the value of the first result column of its name, else its
        /// input value.
        /// </summary>
        private static void WriteOutputs(TdsWriter w, List<RpcParam> rpcParams, List<ResultSet> sets)
        {
            for (int i = 0; i < rpcParams.Count; i++)
            {
                RpcParam p = rpcParams[i];
                if ((p.Status & 0x01) == 0) continue;
                object value = p.Value;
                string bare = p.Name.TrimStart('@');
                foreach (ResultSet set in sets)
                {
                    int idx = set.Columns.FindIndex(c => c.Name.Equals(bare, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0 && set.Rows.Count > 0) { value = set.Rows[0][idx]; break; }
                }
                SqlColumn c = SqlColumn.For(p.Name, value == null || value is DBNull ? typeof(string) : value.GetType(), new[] { value });
                w.ReturnValue((ushort)i, p.Name, c, value);
            }
        }
    }

    public class ResultSet
    {
        public List<SqlColumn> Columns = new List<SqlColumn>();
        public List<object[]> Rows = new List<object[]>();
        public int RecordsAffected;
        public bool IsCursorList;
        public bool IsVoid;

        public static ResultSet Read(NpgsqlDataReader rd)
        {
            var set = new ResultSet { RecordsAffected = Math.Max(rd.RecordsAffected, 0) };
            if (rd.FieldCount == 0) return set;
            string firstType = rd.GetDataTypeName(0);
            set.IsCursorList = rd.FieldCount == 1 && firstType == "refcursor";
            set.IsVoid = rd.FieldCount == 1 && firstType == "void";
            var types = new Type[rd.FieldCount];
            for (int i = 0; i < rd.FieldCount; i++) types[i] = rd.GetFieldType(i);
            while (rd.Read())
            {
                var row = new object[rd.FieldCount];
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    try { row[i] = rd.IsDBNull(i) ? DBNull.Value : rd.GetValue(i); }
                    catch (InvalidCastException) { row[i] = rd.GetString(i); }
                }
                set.Rows.Add(row);
            }
            for (int i = 0; i < rd.FieldCount; i++)
            {
                int col = i;
                set.Columns.Add(SqlColumn.For(rd.GetName(i), types[i], set.Rows.Select(r => r[col])));
            }
            return set;
        }
    }

    /// <summary>SQL text as the code sends it, made fit for PostgreSQL.</summary>
    public static class SqlRewriter
    {
        private static readonly Regex NoLock = new Regex(@"\bWITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex ProcCall = new Regex(@"^\s*(?:EXEC(?:UTE)?\s+)?(?<name>(?:\[?\w+\]?\.)*\[?\w+\]?)(?<args>(?:\s+.*)?)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "WITH", "CREATE", "ALTER", "DROP", "TRUNCATE", "BEGIN", "COMMIT",
            "ROLLBACK", "SET", "DECLARE", "IF", "VALUES", "CALL", "DO", "MERGE", "SHOW", "EXPLAIN", "TABLE", "GRANT"
        };

        public static string Rewrite(string sql)
        {
            sql = NoLock.Replace(sql, "");
            Match m = ProcCall.Match(sql.Trim().TrimEnd(';'));
            if (m.Success && !Keywords.Contains(m.Groups["name"].Value))
            {
                // "spName arg, @p = arg" (CxtbllAccess.FetchGeneric*) or EXEC spName ...
                var args = SplitArgs(m.Groups["args"].Value.Trim())
                    .Select(a =>
                    {
                        Match named = Regex.Match(a, @"^@(\w+)\s*=\s*(.*)$", RegexOptions.Singleline);
                        return named.Success ? "\"" + named.Groups[1].Value.ToLowerInvariant() + "\" => " + Literal(named.Groups[2].Value) : Literal(a);
                    });
                return "SELECT * FROM " + ProcName(m.Groups["name"].Value) + "(" + string.Join(", ", args) + ")";
            }
            return sql;
        }

        public static string ProcName(string name)
        {
            string last = name.Split('.').Last().Trim('[', ']');
            return last.ToLowerInvariant();
        }

        private static string Literal(string a)
        {
            a = a.Trim();
            if (a.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) return a.Substring(1);
            if (a.StartsWith("'") || a.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return a;
            if (Regex.IsMatch(a, @"^[-+]?\d+(\.\d+)?$")) return "'" + a + "'";
            return "'" + a.Replace("'", "''") + "'";
        }

        private static List<string> SplitArgs(string s)
        {
            var list = new List<string>();
            if (s.Length == 0) return list;
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char ch in s)
            {
                if (ch == '\'') quoted = !quoted;
                if (ch == ',' && !quoted) { list.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(ch);
            }
            list.Add(sb.ToString());
            return list;
        }
    }

    /// <summary>One RPC parameter as SqlClient sends it: name, status, type and value.</summary>
    public class RpcParam
    {
        public string Name;
        public byte Status;
        public object Value;

        /// <summary>
        /// The value goes to PostgreSQL as text of unknown type, so the function's own parameter
        /// types decide how it is read.
        /// </summary>
        public NpgsqlParameter ToNpgsql(string name)
        {
            var p = new NpgsqlParameter(name, NpgsqlDbType.Unknown);
            object v = Value;
            if (v == null || v is DBNull) p.Value = DBNull.Value;
            else if (v is bool b) p.Value = b ? "1" : "0";
            else if (v is DateTime dt) p.Value = dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
            else if (v is DateTimeOffset dto) p.Value = dto.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz");
            else if (v is byte[] bytes) p.Value = "\\x" + Convert.ToHexString(bytes);
            else p.Value = SqlColumn.Text(v);
            return p;
        }

        public static RpcParam Read(BinaryReader r)
        {
            var p = new RpcParam();
            int nameLen = r.ReadByte();
            p.Name = Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
            p.Status = r.ReadByte();
            byte type = r.ReadByte();
            switch (type)
            {
                // fixed-length types
                case 0x1F: p.Value = DBNull.Value; break;
                case 0x30: p.Value = r.ReadByte(); break;
                case 0x32: p.Value = r.ReadByte() != 0; break;
                case 0x34: p.Value = r.ReadInt16(); break;
                case 0x38: p.Value = r.ReadInt32(); break;
                case 0x7F: p.Value = r.ReadInt64(); break;
                case 0x3B: p.Value = r.ReadSingle(); break;
                case 0x3E: p.Value = r.ReadDouble(); break;
                case 0x3D: p.Value = DateTime8(r); break;
                case 0x3A: p.Value = new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()); break;
                case 0x3C: p.Value = Money8(r); break;
                case 0x7A: p.Value = r.ReadInt32() / 10000m; break;
                // byte-length types
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        r.ReadByte();
                        int len = r.ReadByte();
                        if (len == 0) { p.Value = DBNull.Value; break; }
                        byte[] d = r.ReadBytes(len);
                        var br = new BinaryReader(new MemoryStream(d));
                        if (type == 0x26) p.Value = len == 1 ? d[0] : len == 2 ? br.ReadInt16() : len == 4 ? br.ReadInt32() : (object)br.ReadInt64();
                        else if (type == 0x68) p.Value = d[0] != 0;
                        else if (type == 0x6D) p.Value = len == 4 ? br.ReadSingle() : (object)br.ReadDouble();
                        else if (type == 0x6E) p.Value = len == 4 ? br.ReadInt32() / 10000m : Money8(br);
                        else if (type == 0x6F) p.Value = len == 4 ? new DateTime(1900, 1, 1).AddDays(br.ReadUInt16()).AddMinutes(br.ReadUInt16()) : DateTime8(br);
                        else p.Value = new Guid(d);
                        break;
                    }
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                    {
                        r.ReadByte(); r.ReadByte();
                        int scale = r.ReadByte();
                        int len = r.ReadByte();
                        if (len == 0) { p.Value = DBNull.Value; break; }
                        bool positive = r.ReadByte() == 1;
                        var mag = new BigInteger(r.ReadBytes(len - 1).Concat(new byte[] { 0 }).ToArray());
                        decimal value = (decimal)mag;
                        for (int i = 0; i < scale; i++) value /= 10m;
                        p.Value = positive ? value : -value;
                        break;
                    }
                case 0x28:
                    {
                        int len = r.ReadByte();
                        p.Value = len == 0 ? DBNull.Value : (object)Date3(r);
                        break;
                    }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = r.ReadByte();
                        int len = r.ReadByte();
                        if (len == 0) { p.Value = DBNull.Value; break; }
                        int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        byte[] t = r.ReadBytes(timeLen).Concat(new byte[8 - timeLen]).ToArray();
                        long units = BitConverter.ToInt64(t, 0);
                        for (int i = scale; i < 7; i++) units *= 10;
                        var time = new TimeSpan(units);
                        if (type == 0x29) { p.Value = time; break; }
                        DateTime date = Date3(r).Add(time);
                        if (type == 0x2A) { p.Value = date; break; }
                        short offset = r.ReadInt16();
                        p.Value = new DateTimeOffset(date.AddMinutes(offset), TimeSpan.FromMinutes(offset));
                        break;
                    }
                // ushort-length types
                case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
                    {
                        ushort max = r.ReadUInt16();
                        bool unicode = type == 0xE7 || type == 0xEF;
                        bool binary = type == 0xA5 || type == 0xAD;
                        if (!binary) r.ReadBytes(5);
                        byte[] d;
                        if (max == 0xFFFF) d = ReadPlp(r);
                        else
                        {
                            ushort len = r.ReadUInt16();
                            d = len == 0xFFFF ? null : r.ReadBytes(len);
                        }
                        p.Value = d == null ? DBNull.Value : binary ? d : unicode ? Encoding.Unicode.GetString(d) : (object)Encoding.Latin1.GetString(d);
                        break;
                    }
                // long-length types
                case 0x22: case 0x23: case 0x63:
                    {
                        r.ReadInt32();
                        if (type != 0x22) r.ReadBytes(5);
                        int len = r.ReadInt32();
                        byte[] d = len == -1 ? null : r.ReadBytes(len);
                        p.Value = d == null ? DBNull.Value : type == 0x22 ? d : type == 0x63 ? Encoding.Unicode.GetString(d) : (object)Encoding.Latin1.GetString(d);
                        break;
                    }
                case 0xF1:
                    {
                        if (r.ReadByte() != 0) throw new NotSupportedException("typed XML parameters");
                        byte[] d = ReadPlp(r);
                        p.Value = d == null ? DBNull.Value : (object)Encoding.Unicode.GetString(d);
                        break;
                    }
                default:
                    // Parameter types without a case here, table-valued parameters among them, and
                    // typed XML above are not read, though SQL Server accepts them.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
            return p;
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            ulong total = r.ReadUInt64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                int chunk = r.ReadInt32();
                if (chunk == 0) break;
                ms.Write(r.ReadBytes(chunk), 0, chunk);
            }
            return ms.ToArray();
        }

        private static DateTime DateTime8(BinaryReader r)
        {
            int days = r.ReadInt32();
            uint ticks = r.ReadUInt32();
            return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
        }

        private static decimal Money8(BinaryReader r)
        {
            long hi = r.ReadInt32();
            uint lo = r.ReadUInt32();
            return ((hi << 32) | lo) / 10000m;
        }

        private static DateTime Date3(BinaryReader r)
        {
            byte[] b = r.ReadBytes(3);
            return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
        }
    }
}
