// Stand-in for SQL Server, used by the agent's tests and for development (not a database server).
// One client connection: PRELOGIN, LOGIN7, then SQL batches, RPC calls, transaction requests and attentions.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client connection. After the PRELOGIN and LOGIN7 exchange, a background thread
    /// reads messages into a queue, and the session thread handles them one at a time, sending each
    /// reply in packets of the agreed size. An attention that arrives during a statement stops
    /// SQLite through the progress handler and sqlite3_interrupt, and the reply is replaced by the
    /// attention acknowledgement. Unlike SQL Server, it offers no encryption and no MARS, accepts
    /// one configured SQL login only, serves no procedure but sp_executesql, and runs batches on
    /// SQLite rather than as T-SQL.
    /// </summary>
    internal sealed class TdsSession : IDisposable
    {
        private const byte SqlBatch = 0x01;
        private const byte Rpc = 0x03;
        private const byte Reply = 0x04;
        private const byte Attention = 0x06;
        private const byte TransactionManager = 0x0E;
        private const byte Login7 = 0x10;
        private const byte PreLogin = 0x12;

        // The procedures a client may call by number instead of by name; only sp_executesql (10) is served.
        private static readonly string[] WellKnownProcedures =
        {
            string.Empty, "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec", "sp_cursorunprepare",
            "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec",
            "sp_prepexecrpc", "sp_unprepare",
        };

        private readonly TdsServer server;
        private readonly Socket socket;
        private readonly NetworkStream stream;
        private readonly int spid;
        private readonly BlockingCollection<Message> queue = new BlockingCollection<Message>();
        private readonly object stateLock = new object();
        private readonly delegate_progress progress;

        private int packetSize = 4096;
        private byte packetId;
        private SqliteConnection connection;
        private string database;
        private long transactionId;
        private bool executing;
        private volatile bool attentionPending;
        private volatile bool closed;

        public TdsSession(TdsServer server, Socket socket, int spid)
        {
            this.server = server;
            this.socket = socket;
            this.socket.NoDelay = true;
            this.stream = new NetworkStream(socket, ownsSocket: true);
            this.spid = spid;
            this.progress = this.OnProgress;
        }

        public void Run()
        {
            try
            {
                if (!this.LogIn())
                {
                    return;
                }

                Thread reader = new Thread(this.ReadLoop) { IsBackground = true, Name = "tds-read-" + this.spid };
                reader.Start();
                foreach (Message message in this.queue.GetConsumingEnumerable())
                {
                    if (this.closed)
                    {
                        break;
                    }

                    this.Handle(message);
                }
            }
            catch (Exception exception)
            {
                if (!this.closed)
                {
                    this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] dropped: {1}", this.spid, exception.Message));
                }
            }
            finally
            {
                this.Dispose();
                this.server.Forget(this);
                this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] disconnected", this.spid));
            }
        }

        public void Dispose()
        {
            this.closed = true;
            try
            {
                this.socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // Already closed.
            }

            this.stream.Dispose();
            lock (this.stateLock)
            {
                if (this.connection != null && !this.executing)
                {
                    this.connection.Dispose();
                    this.connection = null;
                }
            }
        }

        private bool LogIn()
        {
            Message preLogin = this.ReadMessage();
            if (preLogin == null || preLogin.Type != PreLogin)
            {
                return false;
            }

            this.Send(PreLoginReply(this.spid));
            Message login = this.ReadMessage();
            if (login == null || login.Type != Login7)
            {
                return false;
            }

            byte[] data = login.Data;
            int requestedSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
            string user = LoginField(data, 40, false);
            string password = LoginField(data, 44, true);
            string name = LoginField(data, 68, false);
            bool integrated = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(80)) > 0;

            TokenWriter writer = new TokenWriter();
            // Integrated (Windows) authentication is always refused here, where SQL Server can
            // accept it.
            if (integrated || !string.Equals(user, this.server.Login, StringComparison.OrdinalIgnoreCase) || password != this.server.Password)
            {
                this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] login failed for user '{1}'", this.spid, user));
                writer.Error(18456, 1, 14, string.Format(CultureInfo.InvariantCulture, "Login failed for user '{0}'.", user), null);
                writer.Done(TokenWriter.TokenDone, TokenWriter.DoneError, 0, 0);
                this.Send(writer.ToArray());
                return false;
            }

            this.database = string.IsNullOrEmpty(name) ? "master" : name;
            this.connection = this.server.OpenDatabase(this.database);
            if (this.connection == null)
            {
                this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] no database '{1}'", this.spid, this.database));
                writer.Error(4060, 1, 11, string.Format(CultureInfo.InvariantCulture, "Cannot open database \"{0}\" requested by the login. The login failed.", this.database), null);
                writer.Error(18456, 1, 14, string.Format(CultureInfo.InvariantCulture, "Login failed for user '{0}'.", user), null);
                writer.Done(TokenWriter.TokenDone, TokenWriter.DoneError, 0, 0);
                this.Send(writer.ToArray());
                return false;
            }

            raw.sqlite3_progress_handler(this.connection.Handle, 1000, this.progress, null);
            this.packetSize = requestedSize == 0 ? 4096 : Math.Clamp(requestedSize, 512, 32767);
            writer.EnvChange(1, this.database, string.Empty);
            writer.EnvChangeBinary(7, TokenWriter.Collation, Array.Empty<byte>());
            writer.EnvChange(2, "us_english", string.Empty);
            writer.LoginAck("SQL stand-in");
            writer.EnvChange(4, this.packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            writer.Done(TokenWriter.TokenDone, TokenWriter.DoneFinal, 0, 0);
            this.Send(writer.ToArray());
            this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] '{1}' logged in to '{2}'", this.spid, user, this.database));
            return true;
        }

        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS (off).
        private static byte[] PreLoginReply(int spid)
        {
            byte[][] values =
            {
                new byte[] { 16, 0, 0x03, 0xE8, 0, 0 },
                new byte[] { 2 },
                new byte[] { 0 },
                BitConverter.GetBytes(spid),
                new byte[] { 0 },
            };
            List<byte> reply = new List<byte>();
            int offset = (values.Length * 5) + 1;
            for (int i = 0; i < values.Length; i++)
            {
                reply.Add((byte)i);
                reply.Add((byte)(offset >> 8));
                reply.Add((byte)offset);
                reply.Add((byte)(values[i].Length >> 8));
                reply.Add((byte)values[i].Length);
                offset += values[i].Length;
            }

            reply.Add(0xFF);
            foreach (byte[] value in values)
            {
                reply.AddRange(value);
            }

            return reply.ToArray();
        }

        // A LOGIN7 string: offset and length (in characters) at the given place; the password is scrambled.
        private static string LoginField(byte[] data, int at, bool scrambled)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2)) * 2;
            if (offset + length > data.Length)
            {
                throw new FormatException("Bad LOGIN7 record.");
            }

            byte[] bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            if (scrambled)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b >> 4) | ((b & 0x0F) << 4));
                }
            }

            return Encoding.Unicode.GetString(bytes);
        }

        // Reads the socket while statements run, so that an attention can interrupt them.
        private void ReadLoop()
        {
            try
            {
                Message message;
                while ((message = this.ReadMessage()) != null)
                {
                    if (message.Type == Attention)
                    {
                        lock (this.stateLock)
                        {
                            this.attentionPending = true;
                            if (this.executing && this.connection != null)
                            {
                                raw.sqlite3_interrupt(this.connection.Handle);
                            }
                        }
                    }

                    this.queue.Add(message);
                }
            }
            catch (Exception)
            {
                // The client went away, or sent what this stand-in cannot read.
            }
            finally
            {
                this.closed = true;
                this.queue.CompleteAdding();
            }
        }

        private int OnProgress(object state)
        {
            return this.attentionPending || this.closed ? 1 : 0;
        }

        private bool Cancelled()
        {
            return this.attentionPending || this.closed;
        }

        private void Handle(Message message)
        {
            if (message.Type == Attention)
            {
                // Attentions that came while a request ran were answered with its reply: one answer for them all.
                lock (this.stateLock)
                {
                    if (!this.attentionPending)
                    {
                        return;
                    }

                    this.attentionPending = false;
                }

                TokenWriter ack = new TokenWriter();
                ack.Done(TokenWriter.TokenDone, TokenWriter.DoneAttention, 0, 0);
                this.Send(ack.ToArray());
                return;
            }

            if (message.Ignore)
            {
                return;
            }

            if (message.Reset)
            {
                try
                {
                    // Only an open transaction is rolled back here. SQL Server's connection reset
                    // also restores session settings such as SET options and drops temporary
                    // tables.
                    this.ResetConnection();
                }
                catch (SqliteException exception)
                {
                    this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] reset: {1}", this.spid, exception.Message));
                }
            }

            switch (message.Type)
            {
                case SqlBatch:
                    string sql = MessageReader.ReadSqlBatch(message.Data);
                    this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] batch: {1}", this.spid, Shorten(sql)));
                    this.Execute(writer => QueryRunner.Run(this.connection, sql, Array.Empty<RpcParameter>(), writer, false, this.Cancelled));
                    break;
                case Rpc:
                    this.Execute(writer => this.RunCalls(MessageReader.ReadRpcBatch(message.Data), writer));
                    break;
                case TransactionManager:
                    this.Execute(writer => this.RunTransactionRequest(message.Data, writer));
                    break;
                default:
                    // Other message types, such as bulk load, get an error reply here, where SQL
                    // Server accepts them.
                    this.Execute(writer => throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Message type {0} is not supported by this stand-in.", message.Type)));
                    break;
            }
        }

        // Runs one request; a pending attention turns its reply into the attention acknowledgement.
        private void Execute(Action<TokenWriter> work)
        {
            TokenWriter writer = new TokenWriter();
            lock (this.stateLock)
            {
                this.executing = true;
            }

            try
            {
                work(writer);
            }
            catch (StatementCancelledException)
            {
                // Answered below.
            }
            catch (Exception exception)
            {
                // Nothing in the work touches the socket, so the connection stays usable.
                writer.Error(50000, 1, 16, exception.Message, null);
                writer.Done(TokenWriter.TokenDone, TokenWriter.DoneError, 0, 0);
            }

            bool acknowledge;
            lock (this.stateLock)
            {
                this.executing = false;
                acknowledge = this.attentionPending;
                this.attentionPending = false;
            }

            if (acknowledge)
            {
                this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] cancelled by the client", this.spid));
                writer.Clear();
                writer.Done(TokenWriter.TokenDone, TokenWriter.DoneAttention, 0, 0);
            }

            this.Send(writer.ToArray());
        }

        private void RunCalls(List<RpcCall> calls, TokenWriter writer)
        {
            foreach (RpcCall call in calls)
            {
                string name = call.ProcedureName ?? (call.ProcedureId > 0 && call.ProcedureId < WellKnownProcedures.Length ? WellKnownProcedures[call.ProcedureId] : "#" + call.ProcedureId.ToString(CultureInfo.InvariantCulture));
                string bareName = name.Split('.').Last().Trim('[', ']', ' ');
                if (!string.Equals(bareName, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] unknown procedure: {1}", this.spid, name));
                    writer.Error(2812, 62, 16, string.Format(CultureInfo.InvariantCulture, "Could not find stored procedure '{0}'.", name), null);
                    writer.Done(TokenWriter.TokenDoneProc, TokenWriter.DoneError, 0, 0);
                    continue;
                }

                if (call.Parameters.Count == 0 || !(call.Parameters[0].Value is string sql))
                {
                    writer.Error(201, 4, 16, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.", "sp_executesql");
                    writer.Done(TokenWriter.TokenDoneProc, TokenWriter.DoneError, 0, 0);
                    continue;
                }

                // The second parameter, which holds the parameter declarations, is skipped without
                // being read, and values are bound by name alone. SQL Server requires each passed
                // parameter to be declared there.
                List<RpcParameter> parameters = call.Parameters.Skip(2).ToList();
                this.server.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] sp_executesql ({1} parameters): {2}", this.spid, parameters.Count, Shorten(sql)));
                QueryRunner.Run(this.connection, sql, parameters, writer, true, this.Cancelled);
            }
        }

        // Begin, commit, rollback and save of the transactions SqlConnection.BeginTransaction drives.
        // The client gives a savepoint name's length in bytes here.
        private void RunTransactionRequest(byte[] data, TokenWriter writer)
        {
            MessageReader reader = new MessageReader(data);
            reader.SkipAllHeaders();
            int request = reader.UInt16();
            byte[] descriptor = BitConverter.GetBytes(this.transactionId);
            switch (request)
            {
                case 5:
                    this.RunSql("BEGIN");
                    this.transactionId++;
                    writer.EnvChangeBinary(8, BitConverter.GetBytes(this.transactionId), Array.Empty<byte>());
                    break;
                case 7:
                case 8:
                    string savepoint = reader.Utf16(reader.Byte() / 2);
                    if (request == 8 && savepoint.Length > 0)
                    {
                        this.RunSql("ROLLBACK TO \"" + savepoint.Replace("\"", "\"\"") + "\"");
                        break;
                    }

                    this.RunSql(request == 7 ? "COMMIT" : "ROLLBACK");
                    writer.EnvChangeBinary((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), descriptor);
                    break;
                case 9:
                    this.RunSql("SAVEPOINT \"" + reader.Utf16(reader.Byte() / 2).Replace("\"", "\"\"") + "\"");
                    break;
                default:
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Transaction request {0} is not supported by this stand-in.", request));
            }

            writer.Done(TokenWriter.TokenDone, TokenWriter.DoneFinal, 0, 0);
        }

        // A pooled connection reused by the client: roll back what the previous user left open.
        private void ResetConnection()
        {
            if (raw.sqlite3_get_autocommit(this.connection.Handle) == 0)
            {
                this.RunSql("ROLLBACK");
            }
        }

        private void RunSql(string sql)
        {
            using (SqliteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static string Shorten(string sql)
        {
            string line = sql.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return line.Length <= 200 ? line : line.Substring(0, 200) + "...";
        }

        private Message ReadMessage()
        {
            Message message = null;
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (this.stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8)
                {
                    return null;
                }

                int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                if (length < 8)
                {
                    throw new FormatException("Bad packet length.");
                }

                byte[] payload = new byte[length - 8];
                this.stream.ReadExactly(payload, 0, payload.Length);
                if (message == null)
                {
                    message = new Message { Type = header[0], Reset = (header[1] & 0x18) != 0 };
                }

                message.Ignore |= (header[1] & 0x02) != 0;
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    message.Data = body.ToArray();
                    return message;
                }
            }
        }

        // Cuts a reply into packets of the agreed size; the last one carries end-of-message.
        private void Send(byte[] body)
        {
            int room = this.packetSize - 8;
            int offset = 0;
            do
            {
                int count = Math.Min(room, body.Length - offset);
                byte[] packet = new byte[count + 8];
                packet[0] = Reply;
                packet[1] = (byte)(offset + count >= body.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)this.spid);
                packet[6] = ++this.packetId;
                Array.Copy(body, offset, packet, 8, count);
                this.stream.Write(packet, 0, packet.Length);
                offset += count;
            }
            while (offset < body.Length);
            this.stream.Flush();
        }

        private sealed class Message
        {
            public byte Type { get; set; }

            public bool Reset { get; set; }

            public bool Ignore { get; set; }

            public byte[] Data { get; set; }
        }
    }
}
