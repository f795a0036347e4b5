// Stand-in for SQL Server (database EVLANEX), for machines that have none. It listens on
// 127.0.0.1 and speaks only the part of TDS 7.4 that SqlClient uses for the service's calls:
// PRELOGIN without encryption, LOGIN7 (every login is accepted) and RPC sp_executesql, whose
// statement it hands to SQLite with the values bound by name. The SQLite file is attached as
// dbo and is created from EVLANEX.sql when new.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        // SqlServer.exe [port, 1433 unless given] [SQLite file, EVLANEX.db unless given]
        static void Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "EVLANEX.db");
            Console.WriteLine("Listening on 127.0.0.1");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens in the background, one thread per connection, until the listener is stopped.
        /// </summary>
        public static TcpListener Start(int port, string databaseFile)
        {
            if (!File.Exists(databaseFile))
            {
                using (var db = Open(databaseFile))
                using (var create = db.CreateCommand())
                {
                    string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EVLANEX.sql"));
                    create.CommandText = Regex.Replace(schema, @"nvarchar\(max\)", "text", RegexOptions.IgnoreCase);
                    create.ExecuteNonQuery();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client, databaseFile)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static SqliteConnection Open(string databaseFile)
        {
            var db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            using (var attach = db.CreateCommand())
            {
                attach.CommandText = "ATTACH DATABASE $file AS dbo";
                attach.Parameters.AddWithValue("$file", databaseFile);
                attach.ExecuteNonQuery();
            }
            return db;
        }

        static void Serve(TcpClient client, string databaseFile)
        {
            using (client)
            using (SqliteConnection db = Open(databaseFile))
            {
                Stream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        // A message may span several packets; status bit 0x01 marks its last.
                        var message = new MemoryStream();
                        byte[] header;
                        do
                        {
                            header = ReadExactly(stream, 8);
                            int size = (header[2] << 8 | header[3]) - 8;
                            message.Write(ReadExactly(stream, size), 0, size);
                        } while ((header[1] & 1) == 0);

                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        if (header[0] == 0x12)
                        {
                            // PRELOGIN: VERSION, then ENCRYPTION = 2 (not supported).
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (header[0] == 0x10)
                        {
                            // LOGIN7: ENVCHANGE to the collation SQL_Latin1_General_CP1_CI_AS, LOGINACK for TDS 7.4, DONE.
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                            byte[] name = Encoding.Unicode.GetBytes("SqlServer");
                            w.Write((byte)0xAD);
                            w.Write((ushort)(10 + name.Length));
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            w.Write(name);
                            w.Write(new byte[] { 16, 0, 0, 0 });
                            Done(w, 0xFD, 0, 0);
                        }
                        else if (header[0] == 0x03)
                        {
                            message.Position = 0;
                            Execute(new BinaryReader(message), db, w);
                        }
                        else
                        {
                            return;
                        }
                        // One packet: the answers here stay far below the packet size.
                        int length = (int)reply.Length + 8;
                        stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                        reply.WriteTo(stream);
                    }
                }
                catch (IOException)
                {
                    // The client has gone.
                }
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                if ((n = stream.Read(buffer, got, count - got)) == 0) throw new EndOfStreamException();
            }
            return buffer;
        }

        // RPC: ALL_HEADERS, sp_executesql by its ProcID 10, option flags, then the parameters: the
        // statement, its declaration, and one named parameter per value.
        static void Execute(BinaryReader rpc, SqliteConnection db, BinaryWriter w)
        {
            rpc.ReadBytes(rpc.ReadInt32() - 4);
            if (rpc.ReadUInt16() != 0xFFFF || rpc.ReadUInt16() != 10) throw new IOException("Only sp_executesql is served.");
            rpc.ReadUInt16();
            using (SqliteCommand command = db.CreateCommand())
            {
                for (int i = 0; rpc.BaseStream.Position < rpc.BaseStream.Length; i++)
                {
                    string name = Encoding.Unicode.GetString(rpc.ReadBytes(2 * rpc.ReadByte()));
                    rpc.ReadByte();
                    object value = ReadValue(rpc);
                    if (i == 0) command.CommandText = (string)value;
                    else if (i > 1) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                try
                {
                    Done(w, 0xFE, 0x10, command.ExecuteNonQuery());
                }
                catch (SqliteException e)
                {
                    // ERROR, then DONEPROC with DONE_ERROR.
                    byte[] text = Encoding.Unicode.GetBytes(e.Message);
                    w.Write((byte)0xAA);
                    w.Write((ushort)(14 + text.Length));
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((ushort)(text.Length / 2));
                    w.Write(text);
                    w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                    Done(w, 0xFE, 0x02, 0);
                }
            }
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x6F)
            {
                // DATETIMN: days since 1900-01-01, then 1/300 s since midnight.
                r.ReadByte();
                if (r.ReadByte() == 0) return null;
                return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
            }
            if (type != 0xE7) throw new IOException("Type 0x" + type.ToString("X2") + " is not served.");
            // NVARCHAR: max length, collation, then the value; with max length 0xFFFF as PLP chunks.
            ushort maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;) text.Write(r.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
