// Stand-in for SQL Server (SQL Azure), not SQL Server itself: it listens on 127.0.0.1 and speaks the
// part of TDS 7.4 that System.Data.SqlClient uses for this project, without encryption, and runs each
// statement in an in-memory SQLite database. Start: SqlServer [--port P] [--busy N [--code C]] [script.sql ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        static readonly Dictionary<string, (string[] Parameters, string Body)> Procedures =
            new Dictionary<string, (string[], string)>(StringComparer.OrdinalIgnoreCase);
        static SqliteConnection Db;
        static int BusyLogins;
        static string BusyCode;

        // What CONTEXT_INFO() answers: SQL Azure gives the session's GUID, new for each login.
        [ThreadStatic] static Guid Session;

        static void Main(string[] args)
        {
            int port = 1433;
            var scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--busy") BusyLogins = int.Parse(args[++i]);
                else if (args[i] == "--code") BusyCode = args[++i];
                else scripts.Add(args[i]);
            }

            Db = new SqliteConnection("Data Source=:memory:");
            Db.Open();
            Db.CreateFunction("CONTEXT_INFO", () => Session.ToString());
            using (var cmd = Db.CreateCommand())
            {
                cmd.CommandText = "ATTACH ':memory:' AS sys; CREATE TABLE sys.objects (name NVARCHAR(128), object_id INTEGER PRIMARY KEY)";
                cmd.ExecuteNonQuery();
            }

            // Each script is split on GO lines, as sqlcmd does.
            foreach (string script in scripts)
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0)
                        Execute(batch, new Dictionary<string, object>(), new BinaryWriter(Stream.Null), false);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] m;
                while ((m = ReadMessage(stream, out type)) != null)
                {
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION 11.0 and ENCRYPTION = NOT_SUP, so nothing is TLS.
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (type == 0x10 && Interlocked.Decrement(ref BusyLogins) >= 0)
                    {
                        // The first N logins, N given by --busy, get error 40501 and lose the
                        // connection whatever the load, while SQL Azure sends 40501 only when it
                        // is actually throttling.
                        Error(w, 40501, "The service is currently busy. Retry the request after 10 seconds." + (BusyCode == null ? "" : " Code: " + BusyCode + "."), 20);
                        Done(w, 0xFD, 2, 0);
                        Send(stream, reply.ToArray());
                        return;
                    }
                    else if (type == 0x10)
                    {
                        // LOGIN7: any login is accepted; the collation change gives SqlClient the default collation.
                        Session = Guid.NewGuid();
                        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                        byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
                        w.Write((byte)0xAD);
                        w.Write((ushort)(10 + name.Length));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                        w.Write(name);
                        w.Write(new byte[] { 11, 0, 0, 0 });
                        Done(w, 0xFD, 0, 0);
                    }
                    else if (type == 0x01)
                    {
                        // SQL batch: ALL_HEADERS, then the text.
                        int start = BitConverter.ToInt32(m, 0);
                        Execute(Encoding.Unicode.GetString(m, start, m.Length - start), new Dictionary<string, object>(), w, false);
                    }
                    else if (type == 0x03)
                    {
                        ExecuteRpc(m, w);
                    }
                    else if (type == 0x06)
                    {
                        Done(w, 0xFD, 0x20, 0);
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection ended: " + e.Message);
            }
        }

        // An RPC request: sp_executesql (id 10) with its statement, declarations and named values.
        static void ExecuteRpc(byte[] m, BinaryWriter w)
        {
            int p = BitConverter.ToInt32(m, 0);
            if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != 10)
            {
                Error(w, 2812, "Only sp_executesql is supported by this stand-in.", 16);
                Done(w, 0xFE, 2, 0);
                return;
            }
            p += 6;
            var values = new List<KeyValuePair<string, object>>();
            while (p < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 2 + m[p] * 2;
                byte type = m[p++];
                object value = null;
                if (type == 0x26)
                {
                    // INTN: max length, then length and value.
                    if (m[p + 1] == 4) value = BitConverter.ToInt32(m, p + 2);
                    p += 2 + m[p + 1];
                }
                else if (type == 0xE7 && BitConverter.ToUInt16(m, p) == 0xFFFF)
                {
                    // NVARCHAR(MAX): collation, then PLP chunks.
                    p += 7;
                    bool isNull = BitConverter.ToUInt64(m, p) == ulong.MaxValue;
                    var text = new MemoryStream();
                    p += 8;
                    for (int n; !isNull && (n = BitConverter.ToInt32(m, p)) != 0; p += n)
                        text.Write(m, p += 4, n);
                    p += isNull ? 0 : 4;
                    if (!isNull) value = Encoding.Unicode.GetString(text.ToArray());
                }
                else if (type == 0xE7)
                {
                    // NVARCHAR: max length and collation, then length and value.
                    int n = BitConverter.ToUInt16(m, p + 7);
                    p += 9;
                    if (n != 0xFFFF) value = Encoding.Unicode.GetString(m, p, n);
                    p += n == 0xFFFF ? 0 : n;
                }
                else
                {
                    Error(w, 8016, "Parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in.", 16);
                    Done(w, 0xFE, 2, 0);
                    return;
                }
                values.Add(new KeyValuePair<string, object>(name, value));
            }
            // The second RPC value, the parameter declarations, is skipped, so declared types are
            // neither checked nor applied as sp_executesql does; values reach SQLite as sent.
            Execute((string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value), w, true);
        }

        // Runs one batch and writes its results, or its failure as an ERROR token.
        static void Execute(string sql, Dictionary<string, object> args, BinaryWriter w, bool rpc)
        {
            byte inner = rpc ? (byte)0xFF : (byte)0xFD, last = rpc ? (byte)0xFE : (byte)0xFD;
            Console.WriteLine(sql.Trim());
            // Every connection shares one in-memory SQLite database and this lock runs batches one
            // at a time, so there are no concurrent sessions as in SQL Server, and nothing
            // outlives the process.
            lock (Procedures)
            {
                try
                {
                    Match create = Regex.Match(sql, @"^(?:\s*--[^\n]*)*\s*CREATE\s+PROC(?:EDURE)?\s+(\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    Match exec = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(\w+)(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    if (create.Success)
                    {
                        // The body is kept as text and run by SQLite only at EXEC, so its mistakes
                        // show there, while SQL Server parses a procedure at CREATE.
                        Procedures[create.Groups[1].Value] = (Regex.Matches(create.Groups[2].Value, @"@\w+").Select(p => p.Value).ToArray(), create.Groups[3].Value);
                    }
                    else if (exec.Success)
                    {
                        // The arguments bind in their order to the procedure's declared parameters.
                        if (!Procedures.TryGetValue(exec.Groups[1].Value, out var procedure))
                            throw new KeyNotFoundException("Could not find stored procedure '" + exec.Groups[1].Value + "'.");
                        string[] given = exec.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // Each EXEC argument must name a parameter sent with the request and binds
                        // by position; literals, @name = value forms and fewer arguments than
                        // parameters, which SQL Server handles, fail here.
                        args = procedure.Parameters.Select((name, i) => (name, args[given[i]])).ToDictionary(a => a.name, a => a.Item2);
                        Query(procedure.Body, args, w, inner);
                    }
                    else
                    {
                        Query(sql, args, w, inner);
                    }

                    // Unlike SQL Server's catalog view, sys.objects has only a name and an
                    // SQLite-generated object_id, gains a row for each CREATE TABLE or PROCEDURE
                    // named in a successful batch, and loses none on DROP.
                    foreach (Match created in Regex.Matches(sql, @"\bCREATE\s+(?:TABLE|PROC(?:EDURE)?)\s+(\w+)", RegexOptions.IgnoreCase))
                        using (var cmd = Db.CreateCommand())
                        {
                            cmd.CommandText = "INSERT INTO sys.objects (name) VALUES (@name)";
                            cmd.Parameters.AddWithValue("@name", created.Groups[1].Value);
                            cmd.ExecuteNonQuery();
                        }
                    Done(w, last, 0, 0);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    // Numbers are guessed from SQLite's message text, and any other failure is
                    // reported as 102, SQL Server's syntax error number, even where SQL Server
                    // would give another.
                    int number = e.Message.Contains("no such table") ? 208 : e.Message.Contains("no such column") ? 207
                        : e.Message.Contains("stored procedure") ? 2812 : 102;
                    Error(w, number, e.Message, 16);
                    Done(w, last, 2, 0);
                }
            }
        }

        // CONVERT(type, expr) is run as CAST(expr AS type); the rest goes to SQLite as written.
        static void Query(string sql, Dictionary<string, object> args, BinaryWriter w, byte done)
        {
            using (var cmd = Db.CreateCommand())
            {
                // A third, style argument to CONVERT, which SQL Server accepts, is not supported
                // by this rewrite.
                cmd.CommandText = Regex.Replace(sql, @"\bCONVERT\s*\(\s*(\w+(?:\s*\(\s*\w+\s*\))?)\s*,\s*((?:[^()]|\([^()]*\))*?)\s*\)", "CAST($2 AS $1)", RegexOptions.IgnoreCase);
                foreach (var a in args)
                    cmd.Parameters.AddWithValue(a.Key, a.Value ?? DBNull.Value);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    do
                    {
                        if (r.FieldCount == 0) continue;
                        // Column types follow the declared types: INT as int, DATETIME as datetime, the rest as nvarchar(max).
                        char[] kinds = Enumerable.Range(0, r.FieldCount).Select(i => r.GetDataTypeName(i).ToUpperInvariant())
                            .Select(t => t.Contains("INT") ? 'i' : t.Contains("DATE") ? 'd' : 'n').ToArray();
                        w.Write((byte)0x81);
                        w.Write((ushort)r.FieldCount);
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            w.Write(0);
                            w.Write((ushort)1);
                            w.Write(kinds[i] == 'i' ? new byte[] { 0x26, 4 } : kinds[i] == 'd' ? new byte[] { 0x6F, 8 }
                                : new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                            w.Write((byte)r.GetName(i).Length);
                            w.Write(Encoding.Unicode.GetBytes(r.GetName(i)));
                        }
                        long rows = 0;
                        for (; r.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < r.FieldCount; i++)
                                WriteValue(w, kinds[i], r.IsDBNull(i) ? null : r.GetValue(i));
                        }
                        Done(w, done, 0x11, rows);
                    } while (r.NextResult());
                }
            }
        }

        static void WriteValue(BinaryWriter w, char kind, object value)
        {
            if (kind == 'i')
            {
                w.Write((byte)(value == null ? 0 : 4));
                if (value != null) w.Write(Convert.ToInt32(value));
            }
            else if (kind == 'd')
            {
                // datetime: days since 1900-01-01 and three-hundredths of a second since midnight.
                w.Write((byte)(value == null ? 0 : 8));
                if (value == null) return;
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                DateTime d;
                if (!DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    d = DateTime.Parse(text, CultureInfo.InvariantCulture);
                w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (value == null)
            {
                w.Write(ulong.MaxValue);
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ulong)text.Length);
                if (text.Length > 0) w.Write(text.Length);
                w.Write(text);
                w.Write(0);
            }
        }

        static void Error(BinaryWriter w, int number, string message, byte severity)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + text.Length));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
        }

        static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        // A message may span several packets; the last one has status bit 0x01.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8) { type = 0; return null; }
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        // Replies go out as tabular result packets of at most 4096 bytes.
        static void Send(Stream stream, byte[] data)
        {
            for (int offset = 0, id = 1; ; offset += 4088, id++)
            {
                // Packets are cut at 4096 bytes whatever size the client asked for at login, while
                // SQL Server uses the agreed size.
                int n = Math.Min(4088, data.Length - offset);
                bool last = offset + n == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                stream.Write(data, offset, n);
                if (last) return;
            }
        }
    }
}
