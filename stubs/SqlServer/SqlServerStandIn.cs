// A stand-in for SQL Server, not the real server. It listens on 127.0.0.1 and speaks just enough TDS
// for Microsoft.Data.SqlClient (PRELOGIN without encryption, LOGIN7, SQL batches and sp_executesql
// calls), and keeps the data in an in-memory SQLite database, on which each batch and call runs after
// the T-SQL forms that the project's statements use are turned into SQLite's.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    static readonly DateTime Epoch = new(1900, 1, 1);
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly SqliteConnection db = new("Data Source=:memory:");
    readonly TcpListener listener;

    /// <summary>Runs each script file, then listens on 127.0.0.1:port (0: a free port).</summary>
    public SqlServerStandIn(int port, params string[] scripts)
    {
        db.Open();
        // These DATEPART and DATENAME functions know only the year and month parts and throw
        // NotSupportedException for any other, whereas SQL Server also supports day, week, quarter
        // and more.
        db.CreateFunction("DATEPART", (string part, string? date) => date is null ? null : (long?)DatePart(part, date));
        db.CreateFunction("DATENAME", (string part, string? date) => date is null ? null : part.Equals("month", StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(DatePart(part, date)) : DatePart(part, date).ToString(CultureInfo.InvariantCulture));
        foreach (var script in scripts) Run(new BinaryWriter(Stream.Null), File.ReadAllText(script), []);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(Accept);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Dispose()
    {
        listener.Stop();
        lock (db) db.Dispose();
    }

    static int DatePart(string part, string date)
    {
        var d = DateTime.Parse(date, CultureInfo.InvariantCulture);
        return part.ToLowerInvariant() switch { "year" => d.Year, "month" => d.Month, _ => throw new NotSupportedException("DATEPART " + part) };
    }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var packetSize = 4096;
        try
        {
            while (Receive(stream) is var (type, m))
            {
                var reply = new BinaryWriter(new MemoryStream());
                try
                {
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION 16.0, ENCRYPTION 0x02 (not supported)
                            reply.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                            break;
                        // The user name and password are never checked and every login is
                        // acknowledged, unlike SQL Server, which rejects bad credentials.
                        case 0x10: // LOGIN7: ENVCHANGE of the SQL collation, LOGINACK for TDS 7.4, DONE
                            packetSize = BitConverter.ToInt32(m, 8);
                            reply.Write([0xE3, 8, 0, 7, 5, .. Collation, 0, 0xAD]);
                            reply.Write((ushort)(10 + 2 * "stand-in".Length));
                            reply.Write([1, 0x74, 0, 0, 4]);
                            BVarchar(reply, "stand-in");
                            reply.Write([16, 0, 0, 0]);
                            Done(reply, 0, 0);
                            break;
                        case 0x01: // SQL batch: ALL_HEADERS, then the text
                            var at = BitConverter.ToInt32(m, 0);
                            Run(reply, Encoding.Unicode.GetString(m, at, m.Length - at), []);
                            break;
                        case 0x03: // RPC: sp_executesql
                            Rpc(reply, m);
                            break;
                        default:
                            continue;
                    }
                }
                catch (Exception e)
                {
                    // Any failure is sent as error number 50000 with state 1, severity 16 and the
                    // exception's message, not with the number SQL Server would give for that
                    // error.
                    reply.BaseStream.SetLength(0);
                    reply.Write((byte)0xAA);
                    reply.Write((ushort)(14 + 2 * e.Message.Length));
                    reply.Write(50000);
                    reply.Write([1, 16]);
                    reply.Write((ushort)e.Message.Length);
                    reply.Write(Encoding.Unicode.GetBytes(e.Message));
                    reply.Write([0, 0, 0, 0, 0, 0]);
                    Done(reply, 2, 0);
                }
                Send(stream, ((MemoryStream)reply.BaseStream).ToArray(), packetSize);
            }
        }
        catch (IOException) { }
    }

    static (byte Type, byte[] Message)? Receive(Stream s)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            if (s.ReadAtLeast(header, 8, false) < 8) return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            s.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    static void Send(Stream s, byte[] data, int packetSize)
    {
        byte id = 1;
        var at = 0;
        do
        {
            var n = Math.Min(packetSize - 8, data.Length - at);
            s.Write([4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0]);
            s.Write(data, at, n);
            at += n;
        } while (at < data.Length);
    }

    void Rpc(BinaryWriter reply, byte[] m)
    {
        var r = new BinaryReader(new MemoryStream(m));
        r.BaseStream.Position = BitConverter.ToInt32(m, 0) + 6; // ALL_HEADERS, 0xFFFF, proc id 10, option flags
        string? sql = null;
        var parameters = new List<SqliteParameter>();
        while (r.BaseStream.Position < m.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
            r.ReadByte();
            var value = ReadValue(r);
            if (sql is null) sql = (string)value!;
            else if (name.Length > 0) parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
        }
        Run(reply, sql!, parameters);
    }

    /// <summary>
    /// Only NVARCHAR, INTN and DATETIMN parameters are read, and any other type, such as decimal or
    /// bit, throws, whereas SQL Server accepts all of them.
    /// </summary>
    static object? ReadValue(BinaryReader r)
    {
        switch (r.ReadByte())
        {
            case 0xE7: // NVARCHAR: max length, collation, length, UTF-16
                r.ReadBytes(7);
                var n = r.ReadUInt16();
                return n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n));
            case 0x26: // INTN
                r.ReadByte();
                return r.ReadByte() switch { 0 => (long?)null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
            case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s ticks; kept as text, like a date literal
                r.ReadByte();
                if (r.ReadByte() == 0) return null;
                var d = Epoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
                return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
            case var type:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    void Run(BinaryWriter reply, string sql, List<SqliteParameter> parameters)
    {
        lock (db)
        {
            using var command = new SqliteCommand(Translate(sql), db);
            command.Parameters.AddRange(parameters);
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) WriteResult(reply, reader);
            } while (reader.NextResult());
            Done(reply, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(reader.RecordsAffected, 0));
        }
    }

    /// <summary>
    /// A column declared datetime goes back as DATETIMN, else by its values: text as NVARCHAR, a real
    /// as FLTN, integers as INTN; all of them 8 bytes wide.
    /// </summary>
    static void WriteResult(BinaryWriter w, SqliteDataReader reader)
    {
        var rows = new List<object?[]>();
        var dates = new bool[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                if (rows.Count == 0) dates[i] = reader.GetDataTypeName(i).Equals("datetime", StringComparison.OrdinalIgnoreCase);
            }
            rows.Add(row);
        }
        var types = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (var i = 0; i < types.Length; i++)
        {
            var values = rows.Select(x => x[i]).Where(v => v is not null).ToList();
            // Apart from datetime, a column's type comes from the values in this result rather
            // than from its declaration, so the same column can come back as bigint, float or
            // nvarchar depending on the rows, and as nvarchar when it holds only nulls; SQL Server
            // follows the declared type.
            types[i] = dates[i] ? (byte)0x6F : values.Count == 0 || values.Any(v => v is string) ? (byte)0xE7 : values.Any(v => v is double) ? (byte)0x6D : (byte)0x26;
            w.Write(0);
            w.Write((ushort)1); // nullable
            w.Write(types[i]);
            if (types[i] == 0xE7)
            {
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else w.Write((byte)8);
            BVarchar(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < row.Length; i++) WriteValue(w, types[i], row[i]);
        }
        Done(w, 0x11, rows.Count);
    }

    static void WriteValue(BinaryWriter w, byte type, object? v)
    {
        if (v is null)
        {
            if (type == 0xE7) w.Write(ushort.MaxValue);
            else w.Write((byte)0);
            return;
        }
        if (type == 0xE7)
        {
            var s = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
            w.Write((ushort)s.Length);
            w.Write(s);
            return;
        }
        w.Write((byte)8);
        if (type == 0x6D) w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture));
        else if (type == 0x26) w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture));
        else
        {
            var d = DateTime.Parse((string)v, CultureInfo.InvariantCulture);
            w.Write((d.Date - Epoch).Days);
            w.Write((uint)(d.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
        }
    }

    static void Done(BinaryWriter w, ushort status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    /// <summary>
    /// Turns the T-SQL forms that the project's statements use into SQLite's: DATEPART and DATENAME
    /// take their part as text, ISNULL is IFNULL, TOP 1 goes (a scalar subquery yields its first row),
    /// `+ '' +` joins strings with ||, and `[Name]=expr` or `Name=expr` in the outer select list
    /// becomes `expr AS [Name]`.
    /// </summary>
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\b(DATEPART|DATENAME)\s*\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        // TOP 1 is dropped everywhere, so an outer SELECT TOP 1 returns every row here, whereas
        // SQL Server returns only one.
        sql = Regex.Replace(sql, @"\bTOP\s+1\b", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\+\s*''\s*\+", "|| '' ||");
        // The same text with what stands inside brackets and quotes blanked, to find the outer select list.
        var outer = new StringBuilder(sql);
        var (depth, quoted) = (0, false);
        for (var i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '\'') quoted = !quoted;
            else if (!quoted && sql[i] == '(') depth++;
            else if (!quoted && sql[i] == ')') depth--;
            else if (quoted || depth > 0) outer[i] = ' ';
        }
        var select = Regex.Match(outer.ToString(), @"^\s*SELECT\s", RegexOptions.IgnoreCase);
        if (!select.Success) return sql;
        var from = new Regex(@"\bFROM\b", RegexOptions.IgnoreCase).Match(outer.ToString(), select.Length);
        var end = from.Success ? from.Index : sql.Length;
        var items = new List<string>();
        for (int i = select.Length, start = i; i <= end; i++)
        {
            if (i < end && outer[i] != ',') continue;
            items.Add(Regex.Replace(sql[start..i], @"^(\s*)(\[[^\]]+\]|\w+)\s*=(.*)$", "$1$3 AS $2", RegexOptions.Singleline));
            start = i + 1;
        }
        return sql[..select.Length] + string.Join(",", items) + sql[end..];
    }
}
