// Stand-in for SQL Server: listens on 127.0.0.1:1433, speaks the part of TDS 7.4 that Mono's
// System.Data.SqlClient uses, and hands every batch and procedure call on to PostgreSQL (Npgsql).
// It holds no logic of the program: every result comes from PostgreSQL.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

var connection = Environment.GetEnvironmentVariable("PG_CONNECTION")
    ?? "Host=127.0.0.1;Username=program;Password=program;Database=program";
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() => new TdsSession(client, connection).Run());
}

sealed class TdsSession(TcpClient tcp, string connection)
{
    readonly NetworkStream net = tcp.GetStream();
    readonly NpgsqlConnection db = new(connection);
    readonly MemoryStream reply = new();
    BinaryWriter W => new(reply, Encoding.Unicode, true);

    public void Run()
    {
        try
        {
            while (Receive(out byte type, out byte[] body))
            {
                switch (type)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: db.Open(); LoginAck(); break;
                    case 0x01: Batch(body); break;
                    case 0x03: Rpc(body); break;
                    case 0x06: Done(0xFD, 0x20, 0); break;
                }
                Send();
            }
        }
        catch (IOException) { }
        finally { db.Dispose(); tcp.Dispose(); }
    }

    bool Receive(out byte type, out byte[] body)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        body = [];
        do
        {
            if (!Fill(header)) return false;
            type = header[0];
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(part)) return false;
            message.Write(part);
        } while ((header[1] & 0x01) == 0);
        body = message.ToArray();
        return true;
    }

    bool Fill(byte[] buffer)
    {
        for (int n = 0, read; n < buffer.Length; n += read)
            if ((read = net.Read(buffer, n, buffer.Length - n)) == 0) return false;
        return true;
    }

    void Send()
    {
        var data = reply.ToArray();
        reply.SetLength(0);
        byte packet = 1;
        int offset = 0;
        do
        {
            int size = Math.Min(4088, data.Length - offset);
            bool last = offset + size == data.Length;
            net.Write([0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0]);
            net.Write(data, offset, size);
            offset += size;
        } while (offset < data.Length);
    }

    // VERSION at offset 11 (6 bytes), ENCRYPTION at 17: 0x02, not supported, so nothing is encrypted.
    void Prelogin() => W.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 208, 0, 0, 2 });

    void LoginAck()
    {
        var w = W;
        const string name = "PostgreSQL";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length * 2));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVarChar(w, name);
        w.Write(new byte[] { 15, 0, 7, 208 });
        // ENVCHANGE 7: the collation (Latin1_General, code page 1252)
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
        Done(0xFD, 0, 0);
    }

    void Batch(byte[] body)
    {
        int headers = BitConverter.ToInt32(body, 0);
        var sql = Encoding.Unicode.GetString(body, headers, body.Length - headers);
        // The batch text goes to PostgreSQL unchanged, so it must be valid there; SQL Server would
        // run it as T-SQL.
        if (Run(new NpgsqlCommand(sql, db), 0xFD, null)) Done(0xFD, 0, 0);
    }

    void Rpc(byte[] body)
    {
        int p = BitConverter.ToInt32(body, 0);
        int length = BitConverter.ToUInt16(body, p);
        var name = Encoding.Unicode.GetString(body, p + 2, length * 2).Trim('[', ']');
        p += 4 + length * 2;
        var command = new NpgsqlCommand { Connection = db };
        var arguments = new List<string>();
        var outputs = new List<(int Ordinal, string Name)>();
        for (int ordinal = 0; p < body.Length; ordinal++)
        {
            var parameter = Encoding.Unicode.GetString(body, p + 1, body[p] * 2);
            p += 1 + body[p] * 2;
            byte status = body[p++];
            var value = Value(body, ref p);
            if ((status & 0x01) != 0) outputs.Add((ordinal, parameter));
            else if ((status & 0x02) == 0)
            {
                command.Parameters.Add(new NpgsqlParameter { Value = (object?)value ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });
                arguments.Add(parameter.TrimStart('@') + " => $" + command.Parameters.Count);
            }
        }
        // A procedure call becomes a select from the PostgreSQL function of that name with named
        // arguments. Output parameters are then filled from the first row's column of the same
        // name, where SQL Server returns them from the procedure itself.
        command.CommandText = "select * from " + name + "(" + string.Join(", ", arguments) + ")";
        var firstRow = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (!Run(command, 0xFF, firstRow)) return;
        var w = W;
        w.Write((byte)0x79);
        // The return status is always 0, not the procedure's own return value as SQL Server sends.
        w.Write(0);
        foreach (var (ordinal, parameter) in outputs)
        {
            firstRow.TryGetValue(parameter.TrimStart('@'), out var value);
            w.Write((byte)0xAC);
            w.Write((ushort)ordinal);
            BVarChar(w, parameter);
            w.Write((byte)1);
            w.Write(0);
            w.Write((ushort)0);
            NVarCharType(w);
            NVarChar(w, value);
        }
        Done(0xFE, 0, 0);
    }

    // A parameter's value as text; null for SQL NULL.
    static string? Value(byte[] b, ref int p)
    {
        byte type = b[p++];
        switch (type)
        {
            case 0x26:
            case 0x6F:
                int size = b[p + 1];
                p += 2 + size;
                if (size == 0) return null;
                if (type == 0x26) return BitConverter.ToInt32(b, p - 4).ToString();
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, p - 8))
                    .AddTicks(BitConverter.ToUInt32(b, p - 4) * 100000L / 3).ToString("yyyy-MM-dd HH:mm:ss.fff");
            case 0xE7:
            case 0xA7:
                int max = BitConverter.ToUInt16(b, p);
                p += 7;
                var data = new MemoryStream();
                if (max == 0xFFFF)
                {
                    bool isNull = BitConverter.ToUInt64(b, p) == ulong.MaxValue;
                    p += 8;
                    if (isNull) return null;
                    for (int chunk; (chunk = BitConverter.ToInt32(b, p)) != 0; p += chunk) data.Write(b, p += 4, chunk);
                    p += 4;
                }
                else
                {
                    int length = BitConverter.ToUInt16(b, p);
                    p += 2;
                    if (length == 0xFFFF) return null;
                    data.Write(b, p, length);
                    p += length;
                }
                return (type == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(data.ToArray());
            default:
                // Only int, datetime, nvarchar and varchar parameters are read; any other type
                // ends the session, where SQL Server would accept it.
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }
    }

    // Runs the command and writes each result set; on a PostgreSQL error writes an ERROR token instead.
    bool Run(NpgsqlCommand command, byte done, Dictionary<string, string?>? firstRow)
    {
        command.AllResultTypesAreUnknown = true;
        try
        {
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var w = W;
                w.Write((byte)0x81);
                w.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    // Every column is described as nvarchar and every value is sent as text,
                    // whatever its PostgreSQL type; SQL Server reports each column's real type.
                    NVarCharType(w);
                    BVarChar(w, reader.GetName(i));
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string? value = reader.IsDBNull(i) ? null : reader.GetString(i);
                        if (rows == 0) firstRow?.TryAdd(reader.GetName(i), value);
                        NVarChar(w, value);
                    }
                }
                Done(done, 0x11, rows);
            } while (reader.NextResult());
            return true;
        }
        catch (NpgsqlException e)
        {
            var message = e is PostgresException pe ? pe.MessageText : e.Message;
            var w = W;
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + message.Length * 2));
            // Every error carries number 50000, whatever PostgreSQL reported, unlike SQL Server's
            // per-error numbers.
            w.Write(50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((ushort)0);
            w.Write(1);
            Done(done == 0xFF ? (byte)0xFE : done, 0x02, 0);
            return false;
        }
    }

    static void NVarCharType(BinaryWriter w) => w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });

    static void NVarChar(BinaryWriter w, string? value)
    {
        if (value == null) { w.Write((ushort)0xFFFF); return; }
        // Values longer than 4000 characters are cut to 4000; SQL Server returns them whole.
        var bytes = Encoding.Unicode.GetBytes(value.Length > 4000 ? value[..4000] : value);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    static void BVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    void Done(byte token, ushort status, long rows)
    {
        var w = W;
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }
}
