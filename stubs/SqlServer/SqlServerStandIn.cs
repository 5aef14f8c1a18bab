// Stand-in for SQL Server, the server end of the program's System.Data.SqlClient connection. It
// listens on 127.0.0.1 and speaks just enough TDS for the client (PRELOGIN without encryption,
// LOGIN7 without checking credentials, SQL batches and sp_executesql RPCs) and hands every
// statement to SQLite through Mono.Data.Sqlite.
// Run by hand: mono SqlServerStandIn.exe <port> <sqlite file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace ObroBex.SqlServerStandIn
{
    public sealed class SqlServerStandIn : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte TypeBatch = 0x01, TypeRpc = 0x03, TypeReply = 0x04, TypeLogin7 = 0x10, TypePrelogin = 0x12;
        private const byte TokenColMetadata = 0x81, TokenError = 0xAA, TokenLoginAck = 0xAD, TokenRow = 0xD1,
            TokenEnvChange = 0xE3, TokenDone = 0xFD, TokenDoneProc = 0xFE;
        private const byte TypeIntN = 0x26, TypeBitN = 0x68, TypeNVarChar = 0xE7;
        private const ushort DoneError = 0x02, DoneCount = 0x10;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS

        private readonly TcpListener _listener;
        private readonly string _connectionString;

        public SqlServerStandIn(int port, string sqliteFile)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _connectionString = "Data Source=" + sqliteFile + ";Version=3";
        }

        public static void Main(string[] args)
        {
            var server = new SqlServerStandIn(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Stop();

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var db = new SqliteConnection(_connectionString))
            {
                db.Open();
                try
                {
                    while (ReadMessage(stream, out byte type, out byte[] payload))
                    {
                        // Message types other than these four, such as an attention that cancels a
                        // running request, are read and dropped with no reply, whereas SQL Server
                        // answers an attention with a DONE token.
                        switch (type)
                        {
                            case TypePrelogin: Send(stream, PreloginReply()); break;
                            case TypeLogin7: Send(stream, LoginReply(payload)); break;
                            case TypeBatch: Send(stream, Execute(db, BatchText(payload), null, TokenDone)); break;
                            case TypeRpc: Send(stream, Rpc(db, payload)); break;
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            type = 0;
            payload = null;
            byte status;
            do
            {
                var header = ReadExactly(stream, 8);
                if (header == null) return false;
                type = header[0];
                status = header[1];
                var body = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                if (body == null) return false;
                message.Write(body, 0, body.Length);
            }
            while ((status & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
            return buffer;
        }

        /// <summary>Sends a reply in packets of at most the announced packet size.</summary>
        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int chunk = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + chunk == data.Length;
                int length = chunk + 8;
                stream.Write(new byte[] { TypeReply, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, chunk);
                offset += chunk;
            }
            while (offset < data.Length);
        }

        /// <summary>VERSION and ENCRYPTION (not supported), so the login goes on in clear.</summary>
        private static byte[] PreloginReply() =>
            new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 };

        private static byte[] LoginReply(byte[] login)
        {
            // LOGIN7 keeps the database name's offset and length (in characters) at bytes 68 and 70.
            int dbOffset = BitConverter.ToUInt16(login, 68), dbLength = BitConverter.ToUInt16(login, 70);
            string database = dbLength > 0 ? Encoding.Unicode.GetString(login, dbOffset, dbLength * 2) : "master";
            var reply = new Tds();
            reply.Token(TokenEnvChange, w => { w.Write((byte)1); Tds.BVarChar(w, database); Tds.BVarChar(w, "master"); });
            reply.Token(TokenEnvChange, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
            reply.Token(TokenEnvChange, w => { w.Write((byte)4); Tds.BVarChar(w, PacketSize.ToString()); Tds.BVarChar(w, PacketSize.ToString()); });
            reply.Token(TokenLoginAck, w =>
            {
                w.Write((byte)1); // SQL_TSQL
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                Tds.BVarChar(w, "SqlServerStandIn");
                w.Write(new byte[] { 11, 0, 0, 0 });
            });
            reply.Done(TokenDone, 0, 0, 0);
            return reply.ToArray();
        }

        private static int AllHeadersLength(byte[] payload) => BitConverter.ToInt32(payload, 0);

        /// <summary>A SQL batch is its ALL_HEADERS, then the statement text in UTF-16.</summary>
        private static string BatchText(byte[] payload) =>
            Encoding.Unicode.GetString(payload, AllHeadersLength(payload), payload.Length - AllHeadersLength(payload));

        /// <summary>sp_executesql: the statement, its declaration, then the parameters bound by name.</summary>
        private static byte[] Rpc(SqliteConnection db, byte[] payload)
        {
            var r = new BinaryReader(new MemoryStream(payload));
            r.BaseStream.Position = AllHeadersLength(payload);
            ushort nameLength = r.ReadUInt16();
            string proc = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16(); // option flags
            // Only sp_executesql runs here, whether called by name or by its procedure id 10; SQL
            // Server runs any stored procedure, but this stub answers every other one with an
            // error.
            if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                return ErrorReply("Desteklenmeyen RPC: " + proc, TokenDoneProc);
            var values = new List<KeyValuePair<string, object>>();
            try
            {
                while (r.BaseStream.Position < payload.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte(); // status flags
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
                }
            }
            catch (NotSupportedException ex)
            {
                return ErrorReply(ex.Message, TokenDoneProc);
            }
            return Execute(db, (string)values[0].Value, values.Skip(2).ToList(), TokenDoneProc);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case TypeIntN:
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return DBNull.Value;
                        case 1: return (long)r.ReadByte();
                        case 2: return (long)r.ReadInt16();
                        case 4: return (long)r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                case TypeBitN:
                    r.ReadByte();
                    return r.ReadByte() == 0 ? DBNull.Value : (object)(r.ReadByte() != 0);
                case TypeNVarChar:
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = r.ReadUInt16();
                        return length == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var text = new MemoryStream();
                    for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                        text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Only intN, bitN and nvarchar parameters are read; SQL Server accepts every
                    // TDS data type, while here any other type ends the call with an error reply.
                    throw new NotSupportedException("TDS veri tipi desteklenmiyor: 0x" + type.ToString("X2"));
            }
        }

        /// <summary>Runs the statement in SQLite: rows as COLMETADATA, ROW and DONE; an error as ERROR and DONE.</summary>
        private static byte[] Execute(SqliteConnection db, string sql, List<KeyValuePair<string, object>> parameters, byte doneToken)
        {
            try
            {
                var reply = new Tds();
                using (var cmd = new SqliteCommand(sql, db))
                {
                    if (parameters != null)
                        foreach (var p in parameters)
                            cmd.Parameters.AddWithValue(p.Key, p.Value);
                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.FieldCount == 0)
                        {
                            reply.Done(doneToken, DoneCount, 0, Math.Max(rd.RecordsAffected, 0));
                            return reply.ToArray();
                        }
                        var types = new byte[rd.FieldCount];
                        reply.Unprefixed(TokenColMetadata, w =>
                        {
                            w.Write((ushort)rd.FieldCount);
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                string declared = (rd.GetDataTypeName(i) ?? "").ToUpperInvariant();
                                // SQL Server describes each column by its real type; this stub
                                // sends a declared type starting with INT as a 4-byte intN, one
                                // starting with BIT as bitN, and every other column, dates and
                                // decimals included, as an 8000-byte nvarchar with its values
                                // converted to text.
                                types[i] = declared.StartsWith("INT") ? TypeIntN : declared.StartsWith("BIT") ? TypeBitN : TypeNVarChar;
                                w.Write(0u); // user type
                                w.Write((ushort)0x0001); // nullable
                                w.Write(types[i]);
                                if (types[i] == TypeNVarChar) { w.Write((ushort)8000); w.Write(Collation); }
                                else w.Write((byte)(types[i] == TypeIntN ? 4 : 1));
                                Tds.BVarChar(w, rd.GetName(i));
                            }
                        });
                        long rows = 0;
                        while (rd.Read())
                        {
                            rows++;
                            reply.Unprefixed(TokenRow, w =>
                            {
                                for (int i = 0; i < types.Length; i++)
                                {
                                    object v = rd.GetValue(i);
                                    bool isNull = v == null || v is DBNull;
                                    if (types[i] == TypeNVarChar)
                                    {
                                        var bytes = isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v));
                                        w.Write((ushort)(isNull ? 0xFFFF : bytes.Length));
                                        if (!isNull) w.Write(bytes);
                                    }
                                    else if (isNull) w.Write((byte)0);
                                    else if (types[i] == TypeIntN) { w.Write((byte)4); w.Write(Convert.ToInt32(v)); }
                                    else { w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); }
                                }
                            });
                        }
                        reply.Done(doneToken, DoneCount, 0xC1, rows); // 0xC1: SELECT
                    }
                }
                return reply.ToArray();
            }
            catch (SqliteException ex)
            {
                return ErrorReply(ex.Message, doneToken);
            }
        }

        private static byte[] ErrorReply(string message, byte doneToken)
        {
            var reply = new Tds();
            reply.Token(TokenError, w =>
            {
                w.Write(50000); // number
                w.Write((byte)1); // state
                w.Write((byte)16); // class: an error, not a message
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                Tds.BVarChar(w, "SqlServerStandIn");
                Tds.BVarChar(w, "");
                w.Write(1); // line
            });
            reply.Done(doneToken, DoneError, 0, 0);
            return reply.ToArray();
        }

        /// <summary>Builds a reply's tokens, little-endian.</summary>
        private sealed class Tds
        {
            private readonly MemoryStream _data = new MemoryStream();
            private readonly BinaryWriter _w;

            public Tds() { _w = new BinaryWriter(_data); }

            /// <summary>A token whose body is prefixed with its 2-byte length.</summary>
            public void Token(byte token, Action<BinaryWriter> body)
            {
                var part = new MemoryStream();
                body(new BinaryWriter(part));
                _w.Write(token);
                _w.Write((ushort)part.Length);
                _w.Write(part.ToArray());
            }

            /// <summary>A token without a length prefix (COLMETADATA, ROW).</summary>
            public void Unprefixed(byte token, Action<BinaryWriter> body)
            {
                _w.Write(token);
                body(_w);
            }

            public void Done(byte token, ushort status, ushort command, long rows)
            {
                _w.Write(token);
                _w.Write(status);
                _w.Write(command);
                _w.Write(rows);
            }

            public byte[] ToArray() { _w.Flush(); return _data.ToArray(); }

            public static void BVarChar(BinaryWriter w, string s)
            {
                w.Write((byte)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }
        }
    }
}
