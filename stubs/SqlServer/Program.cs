// Stand-in for Microsoft SQL Server, so that DatabaseTools' SqlClient jobs can run on this machine.
// It speaks only the part of TDS 7.4 that Mono's SqlClient uses (PRELOGIN, LOGIN7 with a user and
// password, SQLBATCH), takes the one user and password it is started with, and hands every batch on
// to one in-memory SQLite database through Mono.Data.Sqlite.
// Start: mono SqlServer.exe <port> <user> <password>   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal static class Program
    {
        private const int PacketSize = 4096;
        /// <summary>
        /// Result columns only ever use these three TDS types. WriteRows picks one from the values,
        /// so a client never sees the column types a SQL Server table declares, such as datetime or
        /// decimal.
        /// </summary>
        private const byte IntN = 0x26, FltN = 0x6D, NVarChar = 0xE7;
        private static readonly object _databaseLock = new object();
        /// <summary>
        /// This one in-memory SQLite database serves every connection and is gone when the process
        /// ends. SQL Server keeps its databases on disk. Batches also run in SQLite's SQL dialect,
        /// not T-SQL.
        /// </summary>
        private static SqliteConnection _database;
        private static string _user;
        private static string _password;

        private static int Main(string[] aArgs)
        {
            if (aArgs.Length != 3)
            {
                Console.Error.WriteLine("usage: SqlServer.exe <port> <user> <password>");
                return 1;
            }

            _user = aArgs[1];
            _password = aArgs[2];
            _database = new SqliteConnection("Data Source=:memory:");
            _database.Open();

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(aArgs[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + aArgs[0]);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient aClient)
        {
            using (aClient)
            {
                NetworkStream stream = aClient.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // Any other message type gets no reply and the client waits. That includes
                        // an RPC request (0x03), which SQL Server answers.
                        if (type == 0x12)
                            Send(stream, PreloginReply());
                        else if (type == 0x10)
                            Send(stream, LoginReply(message));
                        else if (type == 0x01)
                            Send(stream, BatchReply(message));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one marked last (status bit 0x01) and returns their joined data,
        /// or null when the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream aStream, out byte aType)
        {
            var message = new MemoryStream();
            byte[] header;
            do
            {
                header = ReadExactly(aStream, 8);
                byte[] data = header == null ? null : ReadExactly(aStream, (header[2] << 8 | header[3]) - 8);
                if (data == null)
                {
                    aType = 0;
                    return null;
                }
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);

            aType = header[0];
            return message.ToArray();
        }

        private static byte[] ReadExactly(Stream aStream, int aCount)
        {
            byte[] buffer = new byte[aCount];
            for (int read = 0, got; read < aCount; read += got)
            {
                got = aStream.Read(buffer, read, aCount - read);
                if (got == 0)
                    return null;
            }
            return buffer;
        }

        /// <summary>
        /// Sends a reply as tabular-result packets (type 0x04), split at the packet size.
        /// </summary>
        private static void Send(Stream aStream, byte[] aReply)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, aReply.Length - offset);
                bool last = offset + length == aReply.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                aStream.Write(header, 0, 8);
                aStream.Write(aReply, offset, length);
                offset += length;
            }
            while (offset < aReply.Length);
        }

        /// <summary>
        /// Option table of VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID and MARS.
        /// </summary>
        private static byte[] PreloginReply()
        {
            // Answering ENCRYPTION with 0x02 (not supported) means the login and the batches
            // travel unencrypted, whereas SQL Server offers encryption.
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var reply = new MemoryStream();
            int offset = values.Length * 5 + 1;
            for (int token = 0; token < values.Length; token++)
            {
                reply.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)values[token].Length }, 0, 5);
                offset += values[token].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] value in values)
                reply.Write(value, 0, value.Length);
            return reply.ToArray();
        }

        private static byte[] LoginReply(byte[] aLogin)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            string user = LoginString(aLogin, 40);
            // Each password byte was sent with its nibbles swapped, then XOR 0xA5.
            string password = Encoding.Unicode.GetString(LoginBytes(aLogin, 44).Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray());

            if (user == _user && password == _password)
            {
                byte[] programName = BVarChar("SqlServer stand-in");
                writer.Write((byte)0xAD);
                writer.Write((ushort)(1 + 4 + programName.Length + 4));
                writer.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
                writer.Write(programName);
                writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                WriteDone(writer, 0x00, 0);
            }
            else
            {
                WriteError(writer, 18456, 14, "Login failed for user '" + user + "'.");
                WriteDone(writer, 0x02, 0);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// The LOGIN7 offset/length table entry at aPosition: offset from the data start and
        /// length in UTF-16 characters.
        /// </summary>
        private static byte[] LoginBytes(byte[] aLogin, int aPosition)
        {
            return aLogin.Skip(BitConverter.ToUInt16(aLogin, aPosition)).Take(BitConverter.ToUInt16(aLogin, aPosition + 2) * 2).ToArray();
        }

        private static string LoginString(byte[] aLogin, int aPosition)
        {
            return Encoding.Unicode.GetString(LoginBytes(aLogin, aPosition));
        }

        /// <summary>
        /// Runs the batch's SQL, which follows the ALL_HEADERS block, and answers its columns and
        /// rows, its row count, or an error.
        /// </summary>
        private static byte[] BatchReply(byte[] aBatch)
        {
            int headersLength = BitConverter.ToInt32(aBatch, 0);
            string sql = Encoding.Unicode.GetString(aBatch, headersLength, aBatch.Length - headersLength);
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);

            lock (_databaseLock)
            {
                try
                {
                    using (var command = new SqliteCommand(sql, _database))
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                        {
                            reader.Close();
                            WriteDone(writer, 0x10, Math.Max(0, reader.RecordsAffected));
                        }
                        else
                        {
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var values = new object[reader.FieldCount];
                                reader.GetValues(values);
                                rows.Add(values);
                            }
                            WriteRows(writer, reader, rows);
                        }
                    }
                }
                catch (SqliteException exception)
                {
                    reply.SetLength(0);
                    // Every SQLite error is reported as number 50000, class 16, whatever went
                    // wrong; SQL Server sends the number of the specific error.
                    WriteError(writer, 50000, 16, exception.Message);
                    WriteDone(writer, 0x02, 0);
                }
            }
            return reply.ToArray();
        }

        /// <summary>
        /// COLMETADATA, one ROW per row and DONE. A column whose values are all integers is INTN,
        /// all numbers FLTN, anything else NVARCHAR; every column is nullable.
        /// </summary>
        private static void WriteRows(BinaryWriter aWriter, SqliteDataReader aReader, List<object[]> aRows)
        {
            byte[] types = new byte[aReader.FieldCount];
            aWriter.Write((byte)0x81);
            aWriter.Write((ushort)types.Length);
            for (int column = 0; column < types.Length; column++)
            {
                var values = aRows.Select(r => r[column]).Where(v => !(v is DBNull)).ToList();
                types[column] = values.Count > 0 && values.All(v => v is long || v is int || v is short || v is byte || v is bool) ? IntN
                    : values.Count > 0 && values.All(v => v is IConvertible && !(v is string) && !(v is DateTime)) ? FltN
                    : NVarChar;

                aWriter.Write((uint)0);
                aWriter.Write((ushort)0x0001);
                aWriter.Write(types[column]);
                if (types[column] == NVarChar)
                    aWriter.Write(new byte[] { 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                else
                    aWriter.Write((byte)8);
                aWriter.Write(BVarChar(aReader.GetName(column)));
            }

            foreach (object[] row in aRows)
            {
                aWriter.Write((byte)0xD1);
                for (int column = 0; column < types.Length; column++)
                {
                    object value = row[column];
                    if (types[column] == NVarChar)
                    {
                        byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        aWriter.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        if (text != null)
                            aWriter.Write(text);
                    }
                    else if (value is DBNull)
                        aWriter.Write((byte)0);
                    else
                    {
                        aWriter.Write((byte)8);
                        if (types[column] == IntN)
                            aWriter.Write(Convert.ToInt64(value));
                        else
                            aWriter.Write(Convert.ToDouble(value));
                    }
                }
            }
            WriteDone(aWriter, 0x10, aRows.Count);
        }

        private static void WriteDone(BinaryWriter aWriter, ushort aStatus, long aRowCount)
        {
            aWriter.Write((byte)0xFD);
            aWriter.Write(aStatus);
            aWriter.Write((ushort)0);
            aWriter.Write(aRowCount);
        }

        private static void WriteError(BinaryWriter aWriter, int aNumber, byte aClass, string aMessage)
        {
            var error = new MemoryStream();
            var writer = new BinaryWriter(error);
            writer.Write(aNumber);
            writer.Write((byte)1);
            writer.Write(aClass);
            writer.Write((ushort)aMessage.Length);
            writer.Write(Encoding.Unicode.GetBytes(aMessage));
            writer.Write(BVarChar("SqlServer stand-in"));
            writer.Write(BVarChar(""));
            writer.Write(1);

            aWriter.Write((byte)0xAA);
            aWriter.Write((ushort)error.Length);
            aWriter.Write(error.ToArray());
        }

        private static byte[] BVarChar(string aText)
        {
            return new[] { (byte)aText.Length }.Concat(Encoding.Unicode.GetBytes(aText)).ToArray();
        }
    }
}
