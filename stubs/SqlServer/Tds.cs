// SQL Server stand-in: speaks SQL Server's wire protocol (TDS 7.4) on 127.0.0.1 to SqlClient and hands
// the work to PostgreSQL. This file: the listener, the packets, the login and the tokens of the answers.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

public class Server
{
    public static readonly string Password = Environment.GetEnvironmentVariable("SA_PASSWORD") ?? "Passw0rd!";
    readonly TcpListener listener;
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public Server(int port)
    {
        Install();
        // Only the loopback address is listened on, so clients on other machines cannot connect,
        // unlike a SQL Server configured for TCP.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => new Session(c).Run()).Start(); } }) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 1433);
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    static readonly Dictionary<string, uint> made = new();

    public static NpgsqlConnection Open(string db, string user, string pass)
    {
        var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Database = db, Username = user, Password = pass, Pooling = false, SearchPath = "dbo,sys" }.ToString());
        c.Open();
        // a database dropped and made anew (a restore) has new types: Npgsql forgets those it cached for the old one
        var oid = (uint)new NpgsqlCommand("select oid from pg_database where datname = current_database()", c).ExecuteScalar();
        lock (made)
        {
            if (made.TryGetValue(c.ConnectionString, out var old) && old != oid) c.ReloadTypes();
            made[c.ConnectionString] = oid;
        }
        return c;
    }

    static void Run(NpgsqlConnection c, string sql) { using var cmd = new NpgsqlCommand(sql, c); cmd.ExecuteNonQuery(); }

    // the catalog into template1 where it is missing or of another version of catalog.sql, then master and msdb
    // (with its backup history) where missing
    static void Install()
    {
        using (var t = Open("template1", "sa", Password))
        using (var r = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream("catalog.sql")))
        {
            string catalog = r.ReadToEnd(), version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(catalog)));
            if (new NpgsqlCommand("select obj_description(oid, 'pg_namespace') from pg_namespace where nspname = 'sys'", t).ExecuteScalar() as string != version)
                Run(t, $"drop schema if exists sys cascade; {catalog}; comment on schema sys is '{version}'");
        }
        using (var p = Open("postgres", "sa", Password))
            foreach (var db in new[] { "master", "msdb" })
                if (new NpgsqlCommand("select count(*) from pg_database where datname = @db", p) { Parameters = { new("db", db) } }.ExecuteScalar() is 0L) Run(p, "create database " + db);
        using var m = Open("msdb", "sa", Password);
        Run(m, @"create table if not exists backupmediafamily (media_set_id serial primary key, physical_device_name text);
            create table if not exists backupset (backup_set_id serial primary key, database_name citext, user_name text, server_name text,
            machine_name text, backup_size bigint, name text, backup_start_date timestamp, backup_finish_date timestamp, type text, position int, media_set_id int)");
    }
}

class Failure(string message) : Exception(message);

partial class Session(TcpClient client)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly Stream s = client.GetStream();
    readonly MemoryStream o = new();
    BinaryWriter w;
    NpgsqlConnection pg;
    NpgsqlTransaction tx;
    string user, pass, loginDb;
    int packetSize = 4096;

    public void Run()
    {
        w = new BinaryWriter(o, Encoding.Unicode);
        try
        {
            for (byte type, status; Read(out type, out status) is byte[] m;)
            {
                o.SetLength(0);
                bool close = false;
                try
                {
                    if ((status & 0x18) != 0) Reopen(loginDb);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: close = !Login(m); break;
                        case 0x01: Batch(Encoding.Unicode.GetString(m, BitConverter.ToInt32(m, 0), m.Length - BitConverter.ToInt32(m, 0)), new()); break;
                        case 0x03: Rpc(m); break;
                        case 0x0E: Transaction(m); break;
                        case 0x06: Done(0x20, 0); break;
                    }
                }
                catch (Exception e)
                {
                    // Every failure is reported as error 50000 at severity 16, whatever
                    // PostgreSQL's own code, so a client cannot tell errors apart by number as it
                    // can with SQL Server.
                    Error(50000, e is PostgresException p ? p.MessageText : e.Message, 16);
                    Done(0x02, 0);
                }
                Send();
                if (close) break;
            }
        }
        catch (IOException) { }
        finally { pg?.Dispose(); client.Dispose(); }
    }

    byte[] Read(out byte type, out byte status)
    {
        var msg = new MemoryStream();
        var h = new byte[8];
        type = status = 0;
        do
        {
            if (!Fill(h)) return null;
            type = h[0]; status = h[1];
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(body)) return null;
            msg.Write(body);
        } while ((status & 1) == 0);
        return msg.ToArray();
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = s.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send()
    {
        var data = o.ToArray();
        for (int at = 0, id = 1; at < data.Length || at == 0; id++)
        {
            int n = Math.Min(packetSize - 8, data.Length - at);
            bool last = at + n >= data.Length;
            s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            s.Write(data, at, n);
            at += n;
            if (last) break;
        }
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported: the login comes in clear), MARS off
        w.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
    }

    bool Login(byte[] m)
    {
        string Str(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        packetSize = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767);
        user = Str(40);
        loginDb = Str(68) is "" ? "master" : Str(68);
        var pw = m.AsSpan(BitConverter.ToUInt16(m, 44), BitConverter.ToUInt16(m, 46) * 2).ToArray();
        for (int i = 0; i < pw.Length; i++) { int b = pw[i] ^ 0xA5; pw[i] = (byte)(b << 4 | b >> 4); }
        pass = Encoding.Unicode.GetString(pw);
        try { pg = Server.Open(loginDb, user, pass); }
        catch (Exception)
        {
            Error(18456, "Login failed for user '" + user + "'.", 14);
            Done(0x02, 0);
            return false;
        }
        Env(1, Str16(loginDb), Str16("master"));
        Env(7, Bin(Collation), [0]);
        const string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD); w.Write((ushort)(10 + prog.Length * 2)); w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(prog); w.Write(new byte[] { 16, 0, 0, 0 });
        Env(4, Str16(packetSize.ToString()), Str16(packetSize.ToString()));
        Done(0, 0);
        return true;
    }

    void Reopen(string db)
    {
        pg?.Dispose();
        tx = null;
        pg = Server.Open(db, user, pass);
    }

    // RPC: sp_executesql (procedure 10) with the statement, its declarations, then the named values
    void Rpc(byte[] m)
    {
        int p = BitConverter.ToInt32(m, 0);
        if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != 10) throw new Failure("Only sp_executesql is served.");
        p += 6;
        var values = new List<(string, object)>();
        while (p < m.Length)
        {
            string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
            p += 2 + m[p] * 2;
            values.Add((name.TrimStart('@'), Value(m, ref p)));
        }
        var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values.Skip(2)) vars[name] = value;
        Batch((string)values[0].Item2, vars);
    }

    static object Value(byte[] m, ref int p)
    {
        byte type = m[p++];
        if (type is 0xE7 or 0xEF or 0xA7 or 0xAF)
        {
            int max = BitConverter.ToUInt16(m, p);
            p += 7;
            var data = new MemoryStream();
            if (max == 0xFFFF)
            {
                if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return null; }
                p += 8;
                for (int n; (n = BitConverter.ToInt32(m, p)) > 0; p += 4 + n) data.Write(m, p + 4, n);
                p += 4;
            }
            else
            {
                int n = BitConverter.ToUInt16(m, p);
                p += 2;
                if (n == 0xFFFF) return null;
                data.Write(m, p, n); p += n;
            }
            return (type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(data.ToArray());
        }
        // Only Unicode and single-byte text, bit, integer and float parameters are decoded;
        // decimal, date, binary and the other types SqlClient can send fail here, though SQL
        // Server accepts them.
        if (type is not (0x26 or 0x68 or 0x6D)) throw new Failure("Parameter type 0x" + type.ToString("X2") + " is not served.");
        int len = m[p + 1];
        p += 2 + len;
        return len switch
        {
            0 => null,
            1 => type == 0x68 ? m[p - 1] != 0 : m[p - 1],
            2 => BitConverter.ToInt16(m, p - 2),
            4 => type == 0x6D ? BitConverter.ToSingle(m, p - 4) : BitConverter.ToInt32(m, p - 4),
            _ => type == 0x6D ? BitConverter.ToDouble(m, p - 8) : BitConverter.ToInt64(m, p - 8),
        };
    }

    // transaction manager requests: begin 5, commit 7, rollback 8
    void Transaction(byte[] m)
    {
        // The transaction descriptor sent back is always 1, where SQL Server hands out a distinct
        // one per transaction.
        byte[] id = BitConverter.GetBytes(1L);
        switch (BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0)))
        {
            case 5: tx = pg.BeginTransaction(); Env(8, Bin(id), [0]); break;
            case 7: tx.Commit(); tx = null; Env(9, [0], Bin(id)); break;
            case 8: tx.Rollback(); tx = null; Env(10, [0], Bin(id)); break;
        }
        Done(0, 0);
    }

    static byte[] Str16(string v) => [(byte)v.Length, .. Encoding.Unicode.GetBytes(v)];

    static byte[] Bin(byte[] v) => [(byte)v.Length, .. v];

    void Env(byte type, byte[] now, byte[] old)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + now.Length + old.Length)); w.Write(type); w.Write(now); w.Write(old);
    }

    void BVarChar(string v) => w.Write(Str16(v));

    void Done(ushort status, long count) { w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0xC1); w.Write(count); }

    void Error(int number, string message, byte level)
    {
        var server = Environment.MachineName;
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.Write(number); w.Write((byte)1); w.Write(level);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        // The line number reported is always 1 and the procedure name always empty, whatever
        // statement failed.
        BVarChar(server); BVarChar(""); w.Write(1);
    }

    // one result set: COLMETADATA, its ROWs, DONE with the count; a statement without rows: DONE with its count
    void Results(NpgsqlDataReader r)
    {
        do
        {
            if (r.FieldCount == 0) { Done((ushort)(r.RecordsAffected >= 0 ? 0x11 : 0x01), Math.Max(r.RecordsAffected, 0)); continue; }
            var types = new Type[r.FieldCount];
            var scales = new byte[r.FieldCount];
            w.Write((byte)0x81); w.Write((ushort)r.FieldCount);
            for (int i = 0; i < r.FieldCount; i++)
            {
                types[i] = r.GetFieldType(i);
                w.Write(0); w.Write((ushort)1);
                // Result columns come out as a handful of types: integers, bit, 8-byte float,
                // decimal always of precision 38, datetime, and unlimited binary or Unicode text
                // for everything else, each marked nullable, where SQL Server would describe the
                // real column types.
                if (types[i] == typeof(short) || types[i] == typeof(int) || types[i] == typeof(long) || types[i] == typeof(uint))
                    w.Write(new byte[] { 0x26, (byte)(types[i] == typeof(short) ? 2 : types[i] == typeof(int) ? 4 : 8) });
                else if (types[i] == typeof(bool)) w.Write(new byte[] { 0x68, 1 });
                else if (types[i] == typeof(double) || types[i] == typeof(float)) w.Write(new byte[] { 0x6D, 8 });
                else if (types[i] == typeof(decimal)) w.Write(new byte[] { 0x6A, 17, 38, scales[i] = (byte)(r.GetColumnSchema()[i].NumericScale ?? 6) });
                else if (types[i] == typeof(DateTime)) w.Write(new byte[] { 0x6F, 8 });
                else if (types[i] == typeof(byte[])) w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else { types[i] = typeof(string); w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); }
                BVarChar(r.GetName(i) == "?column?" ? "" : r.GetName(i));
            }
            long rows = 0;
            for (; r.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < r.FieldCount; i++) Write(types[i], scales[i], r.IsDBNull(i) ? null : r.GetValue(i));
            }
            Done(0x11, rows);
        } while (r.NextResult());
    }

    void Write(Type type, byte scale, object v)
    {
        if (type == typeof(string) || type == typeof(byte[]))
        {
            if (v == null) { w.Write(ulong.MaxValue); return; }
            var b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            w.Write((ulong)b.Length);
            if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
            w.Write(0);
        }
        else if (v == null) w.Write((byte)0);
        else if (type == typeof(short)) { w.Write((byte)2); w.Write((short)v); }
        else if (type == typeof(int)) { w.Write((byte)4); w.Write((int)v); }
        else if (type == typeof(long) || type == typeof(uint)) { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
        else if (type == typeof(bool)) { w.Write((byte)1); w.Write((bool)v); }
        else if (type == typeof(DateTime))
        {
            var t = (DateTime)v;
            // Times are cut down to datetime's 1/300-second steps, where SQL Server rounds to the
            // nearest step.
            w.Write((byte)8); w.Write((t.Date - new DateTime(1900, 1, 1)).Days); w.Write((uint)(t.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
        }
        else if (type == typeof(decimal))
        {
            var d = Math.Round((decimal)v, scale);
            var n = BigInteger.Abs(new BigInteger(d * (decimal)Math.Pow(10, scale)));
            w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1));
            var b = new byte[16]; n.TryWriteBytes(b, out _, true); w.Write(b);
        }
        else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
    }
}
