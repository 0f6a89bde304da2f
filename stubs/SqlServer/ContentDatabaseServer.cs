// Stand-in for the SQL Server that holds SharePoint's content database, not SQL Server itself: it
// listens on the loopback address, speaks just enough TDS 7.4 for System.Data.SqlClient (no
// encryption, a SQL login, SQL batches) and answers each batch with ResultTableQuery over the
// rows of ResultTable that its starter hands it.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// A content database server started in-process; dispose it to stop it
    /// </summary>
    public sealed class ContentDatabaseServer : IDisposable
    {
        private const int PacketSize = 4096;
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, TabularResult = 0x04;
        private const ushort DoneError = 0x02, DoneCount = 0x10;

        private readonly TcpListener listener;
        private readonly DataTable resultTable;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// Starts listening on a free port of the loopback address
        /// </summary>
        /// <param name="resultTable">The rows of ResultTable, one column a field (ID, Title, FileDirRef, FSObjType, ModerationStatus, ...)</param>
        public ContentDatabaseServer(DataTable resultTable)
        {
            this.resultTable = resultTable;
            this.listener = new TcpListener(IPAddress.Loopback, 0);
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The connection string that reaches this server
        /// </summary>
        public string ConnectionString
        {
            get
            {
                var endPoint = (IPEndPoint)this.listener.LocalEndpoint;
                return string.Format("Data Source={0},{1};User ID=sa;Password=stand-in;Encrypt=False", endPoint.Address, endPoint.Port);
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
            lock (this.clients)
            {
                foreach (var client in this.clients)
                    client.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = this.listener.AcceptTcpClient();
                    lock (this.clients)
                        this.clients.Add(client);
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        // Every LOGIN7 is answered with LOGINACK whatever user and password it
                        // carries, unlike SQL Server, which refuses a wrong login. Any message
                        // besides these three, such as an RPC request that SQL Server would run,
                        // gets error 40000 here.
                        if (type == PreLogin)
                            Send(stream, PreLoginReply());
                        else if (type == Login7)
                            Send(stream, LoginReply());
                        else if (type == SqlBatch)
                            Send(stream, this.BatchReply(message));
                        else
                            Send(stream, ErrorReply(new SqlServerError(40000, "This stand-in answers no TDS message of type " + type + ".")));
                    }
                }
            }
            catch (IOException)
            {
                // the client or Dispose closed the connection
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads the packets of one message, up to the one whose status ends the message
        /// </summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadFully(stream, header))
                    return false;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - header.Length];
                if (!ReadFully(stream, payload))
                    return false;
                body.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);

            message = body.ToArray();
            return true;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply as tabular result packets of at most PacketSize bytes
        /// </summary>
        private static void Send(Stream stream, byte[] data)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var size = Math.Min(PacketSize - 8, data.Length - offset);
                var packet = new byte[size + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// PRELOGIN options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
        /// </summary>
        private static byte[] PreLoginReply()
        {
            var options = new[] { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var reply = new MemoryStream();
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                reply.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (var option in options)
                reply.Write(option, 0, option.Length);
            return reply.ToArray();
        }

        /// <summary>
        /// LOGINACK for TDS 7.4, then DONE
        /// </summary>
        private static byte[] LoginReply()
        {
            const string name = "SqlServerStandIn";
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, name);
            w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
            WriteDone(w, 0, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>
        /// Answers a SQL batch (after its ALL_HEADERS) with COLMETADATA, ROW and DONE, or with ERROR
        /// </summary>
        private byte[] BatchReply(byte[] message)
        {
            var headersLength = BitConverter.ToInt32(message, 0);
            var sql = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
            DataTable result;
            try
            {
                // Every batch runs against the one ResultTable given at start, and only in the way
                // ResultTableQuery reads it, not against a database of tables as in SQL Server.
                result = ResultTableQuery.Run(sql, this.resultTable);
            }
            catch (SqlServerError error)
            {
                return ErrorReply(error);
            }

            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            foreach (DataColumn column in result.Columns)
            {
                w.Write(0u);
                w.Write((ushort)0x0001); // nullable
                // Only two column types are described, a nullable int or NVARCHAR(4000); SQL
                // Server describes each column by its own type, such as datetime.
                if (column.DataType == typeof(int))
                    w.Write(new byte[] { 0x26, 4 }); // INTN
                else
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); // NVARCHAR(4000), collation
                WriteBVarChar(w, column.ColumnName);
            }

            foreach (DataRow row in result.Rows)
            {
                w.Write((byte)0xD1);
                foreach (DataColumn column in result.Columns)
                {
                    var value = row[column];
                    if (column.DataType == typeof(int))
                    {
                        w.Write((byte)(value is DBNull ? 0 : 4));
                        if (!(value is DBNull))
                            w.Write((int)value);
                    }
                    else if (value is DBNull)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        var text = (string)value;
                        var bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
                        w.Write((ushort)bytes.Length);
                        w.Write(bytes);
                    }
                }
            }

            // The DONE token always names SELECT as the command, with the row count, whatever the
            // batch was; SQL Server reports the command that actually ran.
            WriteDone(w, DoneCount, result.Rows.Count);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static byte[] ErrorReply(SqlServerError error)
        {
            const string server = "SqlServerStandIn";
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + error.Message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(error.Number);
            w.Write((byte)1); // state
            w.Write((byte)16); // class: an error the user can correct
            w.Write((ushort)error.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(error.Message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, string.Empty);
            w.Write(1); // line
            WriteDone(w, DoneError, 0);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter w, ushort status, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0xC1); // SELECT
            w.Write(rowCount);
        }
    }

    /// <summary>
    /// A batch this server refuses, as SQL Server would, with its error number
    /// </summary>
    internal sealed class SqlServerError : Exception
    {
        public readonly int Number;

        public SqlServerError(int number, string message)
            : base(message)
        {
            this.Number = number;
        }
    }
}
