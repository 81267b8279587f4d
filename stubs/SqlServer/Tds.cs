// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. This file is its TDS 7.4 front end:
// the part of the protocol (MS-TDS) that System.Data.SqlClient uses, in the clear (no TLS), handing T-SQL to the engine.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>One client connection with its own engine session: reads TDS messages and writes the replies.</summary>
    sealed class TdsConnection
    {
        // Message types (packet header) and tokens.
        const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        const byte ColMetadata = 0x81, Row = 0xD1, LoginAck = 0xAD, ReturnStatus = 0x79, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        internal const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        const ushort CmdSelect = 0xC1, CmdInsert = 0xC3;
        // Chinese_PRC_CI_AS: LCID 0x0804, ignore case/kana/width, code page 936 for varchar parameters.
        internal static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        internal const string ServerName = "SQLSTANDIN";

        static int lastSpid = 50;
        static long lastTransaction;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly Database database;
        readonly object engineLock;
        readonly ushort spid = (ushort)Interlocked.Increment(ref lastSpid);
        Session session;
        int packetSize = 4096, nextPacketSize;
        long transaction;   // descriptor of the open transaction, 0 when none

        static TdsConnection() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public TdsConnection(TcpClient client, Database database, object engineLock)
        {
            this.client = client;
            this.database = database;
            this.engineLock = engineLock;
            client.NoDelay = true;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte status) is byte[] message)
                {
                    if (type == PreLogin) { Send(PreLoginReply()); continue; }
                    var w = new TokenWriter();
                    try
                    {
                        if ((status & 0x08) != 0 && session != null) ResetSession(w);
                        switch (type)
                        {
                            case Login7: OnLogin(message, w); break;
                            case SqlBatch: OnBatch(message, w); break;
                            case Rpc: OnRpc(message, w); break;
                            case TransactionManager: OnTransactionRequest(message, w); break;
                            case Attention: w.Done(Done, DoneAttn, 0, 0); break;
                            // Bulk load (type 0x07) and any other message type not handled above
                            // end here with an error, whereas SQL Server handles them.
                            default: throw new SqlServerError(50000, $"The SQL Server stand-in does not handle TDS message type 0x{type:X2}.");
                        }
                    }
                    catch (Exception e) when (e is not IOException and not SocketException)
                    {
                        w = new TokenWriter();
                        w.Error(e as SqlServerError ?? new SqlServerError(50000, "SQL Server stand-in: " + e.Message));
                        w.Done(Done, DoneError, 0, 0);
                    }
                    Send(w.ToArray());
                    if (nextPacketSize != 0) { packetSize = nextPacketSize; nextPacketSize = 0; }
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
            finally
            {
                if (session != null) lock (engineLock) session.Close();
                client.Close();
            }
        }

        // ---- Packets

        /// <summary>Reads one message (its packets up to the one marked end-of-message); null when the client has gone.</summary>
        byte[] ReadMessage(out byte type, out byte status)
        {
            type = status = 0;
            var body = new MemoryStream();
            var header = new byte[8];
            for (bool first = true; ; first = false)
            {
                if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
                int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                if (length < 8) throw new IOException("Bad TDS packet length.");
                var data = new byte[length - 8];
                if (stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false) < data.Length) return null;
                if (first) { type = header[0]; status = header[1]; }
                body.Write(data);
                if ((header[1] & 0x01) != 0) return body.ToArray();
            }
        }

        /// <summary>Sends a reply message, split into packets of the negotiated size.</summary>
        void Send(byte[] data)
        {
            int room = packetSize - 8, offset = 0;
            byte packetId = 1;
            var packet = new byte[Math.Min(data.Length, room) + 8];
            do
            {
                int n = Math.Min(room, data.Length - offset);
                bool last = offset + n == data.Length;
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
                packet[6] = packetId++;
                packet[7] = 0;
                Array.Copy(data, offset, packet, 8, n);
                stream.Write(packet, 0, n + 8);
                offset += n;
            } while (offset < data.Length);
        }

        // ---- Login

        static byte[] PreLoginReply()
        {
            // Options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, then the terminator and their data.
            var data = new List<byte[]>
            {
                new byte[] { 16, 0, 0x03, 0xE8, 0, 0 },   // 16.0.1000.0
                new byte[] { 2 },                          // ENCRYPT_NOT_SUP: no TLS at all
                new byte[] { 0 },                          // instance name matches
                Array.Empty<byte>(),
                new byte[] { 0 },                          // no MARS
            };
            var w = new TokenWriter();
            int offset = data.Count * 5 + 1;
            for (int i = 0; i < data.Count; i++)
            {
                w.Byte((byte)i);
                w.UShortBigEndian(offset);
                w.UShortBigEndian(data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (var d in data) w.Bytes(d);
            return w.ToArray();
        }

        void OnLogin(byte[] m, TokenWriter w)
        {
            // Only the packet size and database name are read from LOGIN7; the user name and
            // password are never checked, so every login succeeds, unlike SQL Server, which
            // refuses bad credentials with error 18456.
            int requested = BitConverter.ToInt32(m, 8);
            int size = requested == 0 ? 4096 : Math.Clamp(requested, 512, 32767);
            string db = LoginString(m, 68);
            // The database name is only echoed back in the ENVCHANGE: every session opens on the
            // one in-memory database, and a name SQL Server doesn't know, which it would refuse
            // with error 4060, is accepted here.
            if (db.Length == 0) db = "master";
            lock (engineLock) session = database.OpenSession();

            w.EnvChange(1, db, "master");
            w.EnvChange(7, Collation, Array.Empty<byte>());
            w.EnvChange(2, "us_english", "");
            const string program = "SQL Server stand-in";
            w.Byte(LoginAck);
            w.UShort(1 + 4 + 1 + program.Length * 2 + 4);
            w.Byte(1);                                   // SQL_TSQL
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });  // TDS 7.4
            w.BVarChar(program);
            w.Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
            w.EnvChange(4, size.ToString(CultureInfo.InvariantCulture), "4096");
            w.Done(Done, 0, 0, 0);
            nextPacketSize = size;
        }

        static string LoginString(byte[] m, int at)
        {
            int offset = BitConverter.ToUInt16(m, at), chars = BitConverter.ToUInt16(m, at + 2);
            return offset + chars * 2 <= m.Length ? Encoding.Unicode.GetString(m, offset, chars * 2) : "";
        }

        /// <summary>RESETCONNECTION: a pooled connection is being reused, so it starts again with a fresh session.</summary>
        void ResetSession(TokenWriter w)
        {
            lock (engineLock)
            {
                session.Close();
                session = database.OpenSession();
            }
            transaction = 0;
            w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
        }

        // ---- Requests

        static int SkipAllHeaders(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

        void OnBatch(byte[] m, TokenWriter w)
        {
            int start = SkipAllHeaders(m);
            string sql = Encoding.Unicode.GetString(m, start, m.Length - start);
            WriteResults(w, Execute(sql, null, w), rpc: false, last: true);
        }

        void OnRpc(byte[] m, TokenWriter w)
        {
            var r = new Reader(m, SkipAllHeaders(m));
            while (r.More)
            {
                int nameLength = r.UShort();
                // A procedure ID other than 10 (sp_prepexec, sp_prepare and the like) becomes
                // '#proc' and gets error 2812 below, whereas SQL Server runs those procedures.
                string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "#proc") : r.Chars(nameLength);
                r.UShort();   // option flags
                var values = new List<SqlParam>();
                while (r.More && r.Peek != 0x80 && r.Peek != 0xFF)   // 0x80 / 0xFF separate batched RPCs
                {
                    string name = r.Chars(r.Byte());
                    // The by-reference flag is dropped, so output parameters are never sent back
                    // in RETURNVALUE tokens, unlike SQL Server.
                    r.Byte();  // status flags (by-ref, default)
                    values.Add(new SqlParam { Name = name, Value = TypedValue.Read(r) });
                }
                if (r.More) r.Byte();
                bool last = !r.More;

                BatchResult result;
                string bare = proc.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? proc.Substring(4) : proc;
                if (!bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    result = new BatchResult { Error = new SqlServerError(2812, $"Could not find stored procedure '{proc}'.") };
                else if (values.Count == 0 || values[0].Value is not string stmt)
                    result = new BatchResult { Error = new SqlServerError(201, "Procedure or function 'sp_executesql' expects parameter '@stmt', which was not supplied.") { State = 4 } };
                else
                    result = Execute(stmt, values.Skip(2).ToList(), w);   // values[1] is @params, the declarations
                WriteResults(w, result, rpc: true, last);
            }
        }

        void OnTransactionRequest(byte[] m, TokenWriter w)
        {
            var r = new Reader(m, SkipAllHeaders(m));
            int request = r.UShort();
            lock (engineLock)
            {
                switch (request)
                {
                    case 5:   // TM_BEGIN_XACT (isolation level and name ignored)
                        if (!session.InTransaction) session.BeginTransaction();
                        Began(w);
                        break;
                    case 7:   // TM_COMMIT_XACT
                    case 8:   // TM_ROLLBACK_XACT
                        bool commit = request == 7;
                        if (r.Chars(r.Byte()).Length > 0 && !commit)
                            throw new SqlServerError(50000, "The SQL Server stand-in has no savepoints.");
                        byte flags = r.More ? r.Byte() : (byte)0;
                        if (!session.InTransaction)
                            throw commit
                                ? new SqlServerError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.")
                                : new SqlServerError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        if (commit) session.Commit(); else session.Rollback();
                        Ended(w, commit);
                        if ((flags & 0x01) != 0) { session.BeginTransaction(); Began(w); }   // fBeginXact
                        break;
                    default:
                        throw new SqlServerError(50000, $"The SQL Server stand-in does not handle transaction manager request {request}.");
                }
            }
            w.Done(Done, 0, 0, 0);
        }

        void Began(TokenWriter w)
        {
            if (transaction == 0) transaction = Interlocked.Increment(ref lastTransaction);
            w.EnvChange(8, BitConverter.GetBytes(transaction), Array.Empty<byte>());
        }

        void Ended(TokenWriter w, bool committed)
        {
            w.EnvChange((byte)(committed ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(transaction));
            transaction = 0;
        }

        /// <summary>Runs T-SQL on the session; a transaction begun or ended by the T-SQL itself is told to the client.</summary>
        BatchResult Execute(string sql, List<SqlParam> parameters, TokenWriter w)
        {
            lock (engineLock)
            {
                bool before = session.InTransaction;
                BatchResult result;
                try { result = session.Execute(sql, parameters); }
                catch (SqlServerError e) { result = new BatchResult { Error = e }; }
                catch (Exception e) { result = new BatchResult { Error = new SqlServerError(50000, "SQL Server stand-in engine failure: " + e.Message) }; }
                bool after = session.InTransaction;
                if (after && !before) Began(w);
                else if (before && !after) Ended(w, committed: result.Error == null);
                return result;
            }
        }

        // ---- Replies

        static void WriteResults(TokenWriter w, BatchResult result, bool rpc, bool last)
        {
            byte done = rpc ? DoneInProc : Done;
            int lastDone = -1;
            foreach (var s in result.Results)
            {
                if (s.Columns != null)
                {
                    WriteRowset(w, s);
                    lastDone = w.Done(done, DoneMore | DoneCount, CmdSelect, s.RowCount ?? s.Rows.Count);
                }
                else if (s.RowCount is long count)
                    lastDone = w.Done(done, DoneMore | DoneCount, CmdInsert, count);
            }
            if (result.Error != null)
            {
                w.Error(result.Error);
                lastDone = w.Done(done, DoneMore | DoneError, 0, 0);
            }
            if (rpc)
            {
                w.Byte(ReturnStatus);
                w.Int(result.Error == null ? 0 : 1);
                w.Done(DoneProc, (ushort)((last ? 0 : DoneMore) | (result.Error != null ? DoneError : 0)), 0, 0);
            }
            else if (lastDone < 0) w.Done(Done, 0, 0, 0);
            else w.ClearDoneMore(lastDone);
        }

        /// <summary>COLMETADATA and ROW tokens. An NVARCHAR column holding a value over 4000 characters goes as NVARCHAR(MAX);
        /// a DECIMAL column's scale grows to fit its values when the engine left it at 0.</summary>
        static void WriteRowset(TokenWriter w, StatementResult s)
        {
            var columns = s.Columns.Select((c, i) => new TypedValue.Column(c, s.Rows, i)).ToArray();
            w.Byte(ColMetadata);
            w.UShort(columns.Length);
            foreach (var c in columns)
            {
                w.Int(0);        // user type
                // Every column is described as nullable here, whereas SQL Server reports each
                // column's own nullability.
                w.UShort(0x0001);  // nullable
                c.WriteTypeInfo(w);
                w.BVarChar(c.Name ?? "");
            }
            foreach (var row in s.Rows)
            {
                w.Byte(Row);
                for (int i = 0; i < columns.Length; i++) columns[i].WriteValue(w, i < row.Length ? row[i] : null);
            }
        }
    }

    /// <summary>Reads the little-endian fields of a request.</summary>
    sealed class Reader
    {
        readonly byte[] data;
        int position;
        public Reader(byte[] data, int position) { this.data = data; this.position = position; }
        public bool More => position < data.Length;
        public byte Peek => data[position];
        public byte Byte() => data[position++];
        public int UShort() { int v = BitConverter.ToUInt16(data, position); position += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(data, position); position += 4; return v; }
        public long Long() { long v = BitConverter.ToInt64(data, position); position += 8; return v; }
        public byte[] Bytes(int n)
        {
            if (n < 0 || position + n > data.Length) throw new IOException("Truncated TDS request.");
            var b = data.AsSpan(position, n).ToArray();
            position += n;
            return b;
        }
        public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));
    }

    /// <summary>Builds token streams (little-endian) for a reply.</summary>
    sealed class TokenWriter
    {
        readonly MemoryStream buffer = new MemoryStream();
        public byte[] ToArray() => buffer.ToArray();
        public void Byte(byte b) => buffer.WriteByte(b);
        public void Bytes(ReadOnlySpan<byte> b) => buffer.Write(b);
        public void UShort(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); Bytes(b); }
        public void UShortBigEndian(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); Bytes(b); }
        public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); Bytes(b); }
        public void Long(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); Bytes(b); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);   // ENVCHANGE
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type);
            Byte((byte)newValue.Length); Bytes(newValue);
            Byte((byte)oldValue.Length); Bytes(oldValue);
        }

        /// <summary>Writes DONE, DONEPROC or DONEINPROC; returns where it starts, for <see cref="ClearDoneMore"/>.</summary>
        public int Done(byte token, ushort status, ushort command, long rowCount)
        {
            int at = (int)buffer.Length;
            Byte(token);
            UShort(status);
            UShort(command);
            Long(rowCount);
            return at;
        }

        /// <summary>Makes the DONE written at <paramref name="at"/> the final one of the reply.</summary>
        public void ClearDoneMore(int at) => buffer.GetBuffer()[at + 1] &= unchecked((byte)~TdsConnection.DoneMore);

        public void Error(SqlServerError e)
        {
            string message = e.Message.Length > 4000 ? e.Message.Substring(0, 4000) : e.Message;
            Byte(0xAA);   // ERROR
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + TdsConnection.ServerName.Length * 2 + 1 + 4);
            Int(e.Number);
            Byte(e.State);
            Byte(e.Class);
            UsVarChar(message);
            BVarChar(TdsConnection.ServerName);
            BVarChar("");
            // Always 1 here, whereas SQL Server gives the line of the batch where the error arose.
            Int(1);   // line number
        }
    }
}

namespace SqlServerStandIn
{
    /// <summary>TDS data types: parameter values as SqlClient sends them, result columns as the engine returns them.</summary>
    static class TypedValue
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        /// <summary>Reads one parameter's TYPE_INFO and value; the value as one of the CLR types the engine takes.</summary>
        public static object Read(Reader r)
        {
            byte type = r.Byte();
            int length;
            switch (type)
            {
                case 0x1F: return null;                                   // NULLTYPE (SqlClient sends the nullable types)
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:   // INTN BITN FLTN MONEYN DATETIMN GUID
                    r.Byte();
                    length = r.Byte();
                    return length == 0 ? null : Fixed(type, length, r);
                case 0x6A: case 0x6C:                                     // DECIMALN, NUMERICN
                {
                    r.Byte(); r.Byte();
                    int scale = r.Byte();
                    length = r.Byte();
                    if (length == 0) return null;
                    bool negative = r.Byte() == 0;
                    return ToDecimal(new BigInteger(r.Bytes(length - 1), isUnsigned: true), scale, negative);
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:               // NVARCHAR NCHAR VARCHAR CHAR
                {
                    int max = r.UShort();
                    var collation = r.Bytes(5);
                    byte[] bytes = max == 0xFFFF ? Plp(r) : (length = r.UShort()) == 0xFFFF ? null : r.Bytes(length);
                    return bytes == null ? null : Decode(type, collation, bytes);
                }
                case 0x63: case 0x23:                                     // NTEXT, TEXT
                {
                    r.Int();
                    var collation = r.Bytes(5);
                    length = r.Int();
                    return length == -1 ? null : Decode(type, collation, r.Bytes(length));
                }
                case 0x28:                                                // DATE
                    length = r.Byte();
                    return length == 0 ? null : Date(r.Bytes(3));
                case 0x2A:                                                // DATETIME2
                {
                    int scale = r.Byte();
                    length = r.Byte();
                    if (length == 0) return null;
                    var time = r.Bytes(length - 3);
                    long units = 0;
                    for (int i = time.Length - 1; i >= 0; i--) units = units << 8 | time[i];
                    return Date(r.Bytes(3)).AddTicks(units * (long)Math.Pow(10, 7 - scale));
                }
                default:
                    // varbinary, time, datetimeoffset, table-valued parameters and the other types
                    // not listed above are refused here, though SQL Server takes them.
                    throw new SqlServerError(50000, $"The SQL Server stand-in does not take parameters of TDS type 0x{type:X2}.");
            }
        }

        static object Fixed(byte type, int length, Reader r)
        {
            switch (type, length)
            {
                case (0x26, 1): return (int)r.Byte();
                case (0x26, 2): return (int)(short)r.UShort();
                case (0x26, 4): return r.Int();
                case (0x26, 8): return r.Long();
                case (0x68, _): return r.Byte() != 0;
                case (0x6D, 4): return (double)BitConverter.Int32BitsToSingle(r.Int());
                case (0x6D, 8): return BitConverter.Int64BitsToDouble(r.Long());
                case (0x6E, 4): return r.Int() / 10000m;
                case (0x6E, 8): { long high = r.Int(); uint low = (uint)r.Int(); return (high << 32 | low) / 10000m; }
                case (0x6F, 4): { int days = r.UShort(); return Base1900.AddDays(days).AddMinutes(r.UShort()); }
                case (0x6F, 8):
                {
                    int days = r.Int();
                    long ticks300 = (uint)r.Int();   // 1/300 s, read to the millisecond as SqlClient does
                    return Base1900.AddDays(days).AddMilliseconds((ticks300 * 10 + 1) / 3);
                }
                // A uniqueidentifier parameter reaches the engine as an uppercase string here,
                // whereas SQL Server keeps it as a uniqueidentifier value.
                case (0x24, 16): return new Guid(r.Bytes(16)).ToString().ToUpperInvariant();
                default: throw new SqlServerError(50000, $"The SQL Server stand-in does not take TDS type 0x{type:X2} of length {length}.");
            }
        }

        static byte[] Plp(Reader r)
        {
            if (r.Long() == -1) return null;
            var data = new MemoryStream();
            for (int n; (n = r.Int()) != 0; ) data.Write(r.Bytes(n));
            return data.ToArray();
        }

        static DateTime Date(byte[] b) => DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16);

        static string Decode(byte type, byte[] collation, byte[] bytes)
        {
            if (type is 0xE7 or 0xEF or 0x63) return Encoding.Unicode.GetString(bytes);
            int lcid = collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16;
            int codePage = collation[4] != 0 ? 1252 : lcid switch { 0x0804 => 936, 0x0404 => 950, 0x0411 => 932, 0x0412 => 949, _ => 1252 };
            return Encoding.GetEncoding(codePage).GetString(bytes);
        }

        static decimal ToDecimal(BigInteger unscaled, int scale, bool negative)
        {
            while (scale > 28 || unscaled >> 96 != 0)
            {
                if (scale == 0) throw new SqlServerError(8115, "Arithmetic overflow error converting numeric to data type numeric.");
                unscaled = (unscaled + 5) / 10;
                scale--;
            }
            var b = new byte[12];
            unscaled.TryWriteBytes(b, out _, isUnsigned: true);
            return new decimal(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), negative, (byte)scale);
        }

        static string Text(object v) => v switch
        {
            string s => s,
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant),
            bool b => b ? "1" : "0",
            IFormattable f => f.ToString(null, Invariant),
            _ => v.ToString(),
        };

        static int Scale(decimal d) => (decimal.GetBits(d)[3] >> 16) & 0xFF;

        /// <summary>A result column: its TDS type, chosen from the engine's kind and the values it holds.</summary>
        public sealed class Column
        {
            public readonly string Name;
            readonly ColumnKind kind;
            readonly bool max;            // NVARCHAR(MAX), sent as PLP
            readonly byte precision, scale;

            public Column(ResultColumn c, List<object[]> rows, int index)
            {
                Name = c.Name;
                kind = c.Kind;
                var values = rows.Select(r => index < r.Length ? r[index] : null).Where(v => v != null);
                if (kind == ColumnKind.NVarChar)
                    max = values.Any(v => Text(v).Length > 4000);
                if (kind == ColumnKind.Decimal)
                {
                    int s = c.Scale, integerDigits = 1;
                    foreach (var v in values)
                    {
                        decimal d = Convert.ToDecimal(v, Invariant);
                        if (c.Scale == 0) s = Math.Max(s, Scale(d));
                        integerDigits = Math.Max(integerDigits, Math.Truncate(Math.Abs(d)).ToString(Invariant).Length);
                    }
                    scale = (byte)Math.Min(s, 28);
                    precision = (byte)Math.Clamp(Math.Max(c.Precision, integerDigits + scale), 1, 38);
                }
            }

            int DecimalLength => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;

            public void WriteTypeInfo(TokenWriter w)
            {
                switch (kind)
                {
                    // Every string column, varchar ones included, is described as nvarchar(4000)
                    // (8000 bytes) or nvarchar(max) here, whereas SQL Server sends each column's
                    // declared type and length.
                    case ColumnKind.NVarChar: w.Byte(0xE7); w.UShort(max ? 0xFFFF : 8000); w.Bytes(TdsConnection.Collation); break;
                    case ColumnKind.Int: w.Byte(0x26); w.Byte(4); break;
                    case ColumnKind.BigInt: w.Byte(0x26); w.Byte(8); break;
                    case ColumnKind.Decimal: w.Byte(0x6A); w.Byte((byte)DecimalLength); w.Byte(precision); w.Byte(scale); break;
                    case ColumnKind.Float: w.Byte(0x6D); w.Byte(8); break;
                    case ColumnKind.DateTime: w.Byte(0x6F); w.Byte(8); break;
                    case ColumnKind.Bit: w.Byte(0x68); w.Byte(1); break;
                    default: throw new InvalidOperationException("Unknown column kind " + kind);
                }
            }

            public void WriteValue(TokenWriter w, object v)
            {
                if (v == null || v is DBNull)
                {
                    if (kind != ColumnKind.NVarChar) w.Byte(0);
                    else if (max) w.Long(-1);
                    else w.UShort(0xFFFF);
                    return;
                }
                switch (kind)
                {
                    case ColumnKind.NVarChar:
                        var bytes = Encoding.Unicode.GetBytes(Text(v));
                        if (!max) { w.UShort(bytes.Length); w.Bytes(bytes); break; }
                        w.Long(bytes.Length);
                        if (bytes.Length > 0) { w.Int(bytes.Length); w.Bytes(bytes); }
                        w.Int(0);
                        break;
                    case ColumnKind.Int: w.Byte(4); w.Int(Convert.ToInt32(v, Invariant)); break;
                    case ColumnKind.BigInt: w.Byte(8); w.Long(Convert.ToInt64(v, Invariant)); break;
                    case ColumnKind.Float: w.Byte(8); w.Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, Invariant))); break;
                    case ColumnKind.Bit:
                        w.Byte(1);
                        w.Byte((byte)(v is string s ? (s.Trim() == "1" || bool.Parse(s.Trim()) ? 1 : 0) : Convert.ToDecimal(v, Invariant) != 0 ? 1 : 0));
                        break;
                    case ColumnKind.DateTime:
                    {
                        var t = Convert.ToDateTime(v, Invariant);
                        int days = (t.Date - Base1900).Days;
                        long ticks300 = (t.TimeOfDay.Ticks * 3 + 50_000) / 100_000;
                        if (ticks300 >= 300L * 86400) { days++; ticks300 -= 300L * 86400; }
                        w.Byte(8); w.Int(days); w.Int((int)ticks300);
                        break;
                    }
                    case ColumnKind.Decimal:
                    {
                        decimal d = Math.Round(Convert.ToDecimal(v, Invariant), scale, MidpointRounding.AwayFromZero);
                        var bits = decimal.GetBits(d);
                        var mantissa = new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0];
                        var unscaled = mantissa * BigInteger.Pow(10, scale - Scale(d));
                        var magnitude = new byte[DecimalLength - 1];
                        if (!unscaled.TryWriteBytes(magnitude, out _, isUnsigned: true))
                            throw new SqlServerError(8115, "Arithmetic overflow error converting numeric to data type numeric.");
                        w.Byte((byte)DecimalLength);
                        w.Byte((byte)(d < 0 ? 0 : 1));
                        w.Bytes(magnitude);
                        break;
                    }
                }
            }
        }
    }
}
