// Stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server on localhost that runs
// each batch on SQLite databases built at start from the .sql files in its data folder.
// Arguments: [port=1433] [login=sa] [password=Stub#Pass1] [data folder=data beside the program]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

public class SqlServerStub
{
    string login, password;
    readonly Dictionary<string, string> dbs = new(StringComparer.OrdinalIgnoreCase);

    public static void Main(string[] args)
    {
        new SqlServerStub().Start(args);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start(string[] a)
    {
        int port = a.Length > 0 ? int.Parse(a[0]) : 1433;
        login = a.Length > 1 ? a[1] : "sa";
        password = a.Length > 2 ? a[2] : "Stub#Pass1";
        foreach (string sql in Directory.GetFiles(a.Length > 3 ? a[3] : Path.Combine(AppContext.BaseDirectory, "data"), "*.sql"))
        {
            string name = Path.GetFileNameWithoutExtension(sql), file = Path.Combine(Path.GetTempPath(), $"sqlstub{port}_{name}.db");
            File.Delete(file);
            using var c = new SqliteConnection("Data Source=" + file);
            c.Open();
            new SqliteCommand(File.ReadAllText(sql), c).ExecuteNonQuery();
            dbs[name] = file;
        }
        // Listens on the loopback address only, while SQL Server can accept connections from other
        // machines.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on localhost:{port}");
        Background(() => { while (true) { var c = listener.AcceptTcpClient(); Background(() => Serve(c)); } });
    }

    static void Background(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();

    void Serve(TcpClient client)
    {
        SqliteConnection db = null;
        try
        {
            var s = client.GetStream();
            while (true)
            {
                byte[] p = Read(s, out int type);
                var m = new MemoryStream();
                var w = new BinaryWriter(m);
                if (type == 0x12) // PRELOGIN: version, then encryption not supported
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                else if (type == 0x10) // LOGIN7
                {
                    string Field(byte[] b, int at) => Encoding.Unicode.GetString(b, BitConverter.ToUInt16(p, at), 2 * BitConverter.ToUInt16(p, at + 2));
                    string user = Field(p, 40), catalog = Field(p, 68);
                    // The protocol hides the password by swapping each byte's nibbles and XORing it with 0xA5.
                    string pass = Field(p.Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray(), 44);
                    if (catalog == "") catalog = "master";
                    // Only the one login and password given at start are accepted, while SQL
                    // Server checks against its own set of logins.
                    if (user != login || pass != password) Error(w, 18456, $"Login failed for user '{user}'.");
                    else if (!dbs.ContainsKey(catalog)) Error(w, 4060, $"Cannot open database \"{catalog}\" requested by the login. The login failed.");
                    else
                    {
                        db = new SqliteConnection($"Data Source={dbs[catalog]};Pooling=False");
                        db.Open();
                        new SqliteCommand($"ATTACH '{dbs["master"]}' AS master", db).ExecuteNonQuery();
                        w.Write((byte)0xAD); // LOGINACK for TDS 7.4
                        w.Write((short)18);
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        Name(w, "Stub");
                        w.Write(new byte[] { 16, 0, 0, 0 });
                        Done(w, 0, 0);
                    }
                }
                else if (type == 0x01) // SQL_BATCH after its ALL_HEADERS
                {
                    // The batch runs on SQLite after three text rewrites: ".." becomes ".", LEFT
                    // becomes substr, and a leading SELECT TOP n becomes LIMIT n. Other T-SQL that
                    // SQLite lacks fails here, though SQL Server would run it.
                    string sql = Encoding.Unicode.GetString(p, BitConverter.ToInt32(p, 0), p.Length - BitConverter.ToInt32(p, 0)).Replace("..", ".");
                    sql = Regex.Replace(sql, @"\bLEFT\(([^,]+),", "substr($1, 1,", RegexOptions.IgnoreCase);
                    sql = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    try
                    {
                        using var r = new SqliteCommand(sql, db).ExecuteReader();
                        w.Write((byte)0x81); // COLMETADATA: every column NVARCHAR(4000)
                        w.Write((short)r.FieldCount);
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                            Name(w, r.GetName(i));
                        }
                        long rows = 0;
                        for (; r.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                byte[] v = r.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(r.GetValue(i).ToString());
                                w.Write((short)(v?.Length ?? -1));
                                if (v != null) w.Write(v);
                            }
                        }
                        Done(w, 0x10, rows);
                    }
                    catch (SqliteException e)
                    {
                        m.SetLength(0);
                        // Every failed statement is reported as error 50000 with SQLite's message,
                        // where SQL Server sends the number of the actual error.
                        Error(w, 50000, e.Message);
                    }
                }
                Send(s, m.ToArray());
                if (db == null && type == 0x10) return;
            }
        }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    static void Name(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Done(BinaryWriter w, short status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((short)0);
        w.Write(rows);
    }

    static void Error(BinaryWriter w, int number, string text)
    {
        byte[] t = Encoding.Unicode.GetBytes(text);
        w.Write((byte)0xAA);
        w.Write((short)(14 + t.Length));
        w.Write(number);
        w.Write(new byte[] { 1, 16 });
        w.Write((short)text.Length);
        w.Write(t);
        w.Write(new byte[6]);
        Done(w, 2, 0);
    }

    static byte[] Read(Stream s, out int type)
    {
        var m = new MemoryStream();
        var h = new byte[8];
        do
        {
            s.ReadExactly(h);
            type = h[0];
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(b);
            m.Write(b);
        } while ((h[1] & 1) == 0);
        return m.ToArray();
    }

    static void Send(Stream s, byte[] d)
    {
        int at = 0;
        do
        {
            int n = Math.Min(4088, d.Length - at);
            s.Write(new byte[] { 4, (byte)(at + n < d.Length ? 0 : 1), (byte)(n + 8 >> 8), (byte)(n + 8), 0, 0, 1, 0 });
            s.Write(d, at, n);
            at += n;
        } while (at < d.Length);
    }
}
