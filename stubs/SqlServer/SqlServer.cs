// A stand-in for SQL Server, not SQL Server itself: a small TDS server that System.Data.SqlClient
// logs in to (PRELOGIN, LOGIN7, no credential check) and sends stored procedure calls to (RPC, with
// int, nvarchar and datetime parameters). A procedure is a row of procedures(name, body) in an
// in-memory SQLite database built by a setup script; SQLite runs its body with the call's parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace stubs {
    public static class SqlServer {
        private static SqliteConnection database;
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // dotnet run --project stubs/SqlServer -- <setup.sql> <port>
        public static void Main(string[] args) {
            start(args[0], int.Parse(args[1]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs the setup script on a new in-memory database, then serves 127.0.0.1:port in the
        /// background, a thread per connection.
        /// </summary>
        public static void start(string setupFile, int port) {
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            new SqliteCommand(File.ReadAllText(setupFile), database).ExecuteNonQuery();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void serve(TcpClient client) {
            using (client) {
                NetworkStream stream = client.GetStream();
                try {
                    while (true) {
                        byte type;
                        byte[] request = readMessage(stream, out type);
                        BinaryWriter reply = new BinaryWriter(new MemoryStream());
                        // SQL Server answers PRELOGIN with its version and encryption choice. This
                        // stub sends an empty option list instead, and it accepts any LOGIN7
                        // without checking credentials.
                        if (type == 0x12)
                            reply.Write((byte)0xFF); // PRELOGIN: no options
                        else if (type == 0x10)
                            login(reply);
                        else if (type == 0x03)
                            rpc(new BinaryReader(new MemoryStream(request)), reply);
                        else
                            continue;
                        send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                } catch (IOException) {
                    // the client has gone
                }
            }
        }

        private static byte[] readMessage(Stream stream, out byte type) {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            do {
                stream.ReadExactly(header);
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                body.Write(part);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        private static void send(Stream stream, byte[] body) {
            for (int at = 0, packet = 1; ; at += 4096, packet++) {
                int size = Math.Min(4096, body.Length - at);
                bool last = at + size == body.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)packet, 0 });
                stream.Write(body, at, size);
                if (last)
                    return;
            }
        }

        private static void login(BinaryWriter w) {
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 }); // ENVCHANGE: SQL collation
            w.Write(collation);
            w.Write((byte)0);
            w.Write(new byte[] { 0xAD, 26, 0, 0x01, 0x74, 0x00, 0x00, 0x04 }); // LOGINACK, 26 bytes, TDS 7.4
            writeName(w, "stand-in");
            w.Write(new byte[] { 1, 0, 0, 0 });
            done(w, 0xFD, 0, 0, 0);
        }

        private static void rpc(BinaryReader r, BinaryWriter w) {
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            string procedure = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
            r.ReadUInt16(); // option flags
            List<object[]> rows = new List<object[]>();
            string[] columns;
            int affected;
            try {
                lock (database) {
                    SqliteCommand command = new SqliteCommand("SELECT body FROM procedures WHERE name = @name", database);
                    command.Parameters.AddWithValue("@name", procedure);
                    command.CommandText = command.ExecuteScalar() as string ?? throw new Exception("Could not find stored procedure '" + procedure + "'.");
                    command.Parameters.Clear();
                    while (r.BaseStream.Position < r.BaseStream.Length) {
                        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        r.ReadByte(); // status
                        command.Parameters.AddWithValue(name, readValue(r));
                    }
                    using (SqliteDataReader reader = command.ExecuteReader()) {
                        columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        while (reader.Read()) {
                            rows.Add(new object[columns.Length]);
                            reader.GetValues(rows[rows.Count - 1]);
                        }
                        while (reader.NextResult()) {
                        }
                        affected = reader.RecordsAffected;
                    }
                }
            } catch (Exception e) {
                // Any failure here reaches the client as error 50000 of class 16, a missing
                // procedure included. SQL Server gives each kind of error its own number.
                error(w, e.Message, procedure);
                done(w, 0xFE, 0x02, 0, 0);
                return;
            }
            if (columns.Length > 0) {
                // A column that holds a SQLite integer in any row goes out as a 4-byte int, cut to
                // 32 bits. Every other column goes out as nvarchar text, dates included, as does a
                // column with no rows. SQL Server sends each column in its declared type.
                bool[] integer = Enumerable.Range(0, columns.Length).Select(i => rows.Any(row => row[i] is long)).ToArray();
                w.Write((byte)0x81); // COLMETADATA
                w.Write((ushort)columns.Length);
                for (int i = 0; i < columns.Length; i++) {
                    w.Write(0);
                    w.Write((ushort)0x0001); // nullable
                    w.Write(integer[i] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F });
                    if (!integer[i])
                        w.Write(collation);
                    writeName(w, columns[i]);
                }
                foreach (object[] row in rows) {
                    w.Write((byte)0xD1); // ROW
                    for (int i = 0; i < columns.Length; i++) {
                        if (row[i] is long number) {
                            w.Write((byte)4);
                            w.Write((int)number);
                        } else if (integer[i]) {
                            w.Write((byte)0);
                        } else if (row[i] is DBNull) {
                            w.Write((ushort)0xFFFF);
                        } else {
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                        }
                    }
                }
                done(w, 0xFF, 0x10, 0xC1, rows.Count); // DONEINPROC counting the rows of a SELECT
            }
            done(w, 0xFE, (ushort)(affected >= 0 ? 0x10 : 0), 0, Math.Max(affected, 0));
        }

        private static object readValue(BinaryReader r) {
            byte type = r.ReadByte();
            if (type == 0x26) { // INTN
                r.ReadByte();
                return r.ReadByte() == 0 ? DBNull.Value : r.ReadInt32();
            } else if (type == 0x6F) { // DATETIMN: days since 1900, then 1/300 seconds since midnight
                r.ReadByte();
                return r.ReadByte() == 0 ? DBNull.Value : new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
            } else if (type == 0xE7) { // NVARCHAR
                r.ReadBytes(7);
                int length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            // Only int, datetime and nvarchar parameters are read here. Any other type throws, and
            // the caller reports it as an error, whereas SQL Server accepts the other TDS types
            // too.
            throw new NotSupportedException("The stand-in takes no parameter of type 0x" + type.ToString("X2") + ".");
        }

        private static void error(BinaryWriter w, string message, string procedure) {
            w.Write((byte)0xAA);
            w.Write((ushort)(30 + 2 * (message.Length + procedure.Length)));
            w.Write(50000);
            w.Write(new byte[] { 1, 16 }); // state, class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            writeName(w, "stand-in");
            writeName(w, procedure);
            w.Write(1);
        }

        private static void writeName(BinaryWriter w, string name) {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        private static void done(BinaryWriter w, byte token, ushort status, ushort command, long count) {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }
    }
}
