// Part of the MES database stand-in: just enough of TDS 7.4 (MS-TDS) for Microsoft.Data.SqlClient
// to log in without encryption and call the two procedures over RPC.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace MesDatabase;

public sealed class TdsSession(TcpClient client, MesStore store)
{
    private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, Attention = 0x06, TabularResult = 0x04;
    private const byte NVarChar = 0xE7, DateTime2N = 0x2A, DecimalN = 0x6A, NumericN = 0x6C, Table = 0xF3;
    private const ushort DoneCount = 0x10, DoneError = 0x02, DoneAttention = 0x20;
    /// <summary>
    /// Replies are always cut to fit 4096-byte packets; the packet size a client asks for in its
    /// login is never read, while SQL Server agrees on one and reports it in an ENVCHANGE token.
    /// </summary>
    private const int MaxPayload = 4096 - 8;
    private static readonly DateTime SqlEpoch = new(1900, 1, 1);

    private readonly NetworkStream _stream = client.GetStream();
    private byte _packetId;

    public async Task RunAsync()
    {
        using var _ = client;
        try
        {
            while (true)
            {
                var (type, body) = await ReadMessageAsync();
                await SendAsync(type switch
                {
                    PreLogin => PreLoginResponse(),
                    Login7 => LoginResponse(),
                    Rpc => RpcResponse(body),
                    Attention => Tokens(w => Done(w, DoneAttention, 0)),
                    _ => ErrorResponse($"TDS request type 0x{type:X2} is not supported by the MES database stand-in."),
                });
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
            // The client closed the connection.
        }
    }

    private async Task<(byte Type, byte[] Body)> ReadMessageAsync()
    {
        using var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await _stream.ReadExactlyAsync(header);
            var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
            await _stream.ReadExactlyAsync(payload);
            body.Write(payload);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray()); // end of message
        }
    }

    private async Task SendAsync(byte[] message)
    {
        for (var offset = 0; offset == 0 || offset < message.Length; offset += MaxPayload)
        {
            var length = Math.Min(MaxPayload, message.Length - offset);
            var packet = new byte[8 + length];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + length >= message.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = ++_packetId;
            message.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet);
        }
    }

    /// <summary>VERSION, ENCRYPTION (not supported: the login and all else go in clear), INSTOPT and MARS.</summary>
    private static byte[] PreLoginResponse()
    {
        byte[] options = [0x00, 0x01, 0x02, 0x04];
        byte[][] values = [[16, 0, 0, 0, 0, 0], [0x02], [0x00], [0x00]];
        var message = new List<byte>();
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            message.AddRange([options[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length]);
            offset += values[i].Length;
        }
        message.Add(0xFF);
        foreach (var value in values) message.AddRange(value);
        return [.. message];
    }

    /// <summary>Any login is accepted: ENVCHANGE with the default collation, LOGINACK for TDS 7.4, DONE.</summary>
    private static byte[] LoginResponse() => Tokens(w =>
    {
        // Only the collation is reported here; SQL Server's answer to a login also sends ENVCHANGE
        // tokens for the database, the language and the packet size.
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write([0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00]); // SQL collation, then an empty old value

        var name = Encoding.Unicode.GetBytes("MES database stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)0x01);
        w.Write([0x74, 0x00, 0x00, 0x04]);
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write([16, 0, 0, 0]);
        Done(w, 0, 0);
    });

    private byte[] RpcResponse(byte[] body)
    {
        string procedure = "";
        try
        {
            var r = new Reader(body);
            r.Pos = (int)r.UInt(); // ALL_HEADERS, whose total length counts its own four bytes
            var nameLength = r.UShort();
            // A call by procedure id, such as sp_executesql, which SQL Server runs, only fails
            // here, because Call matches procedure names alone.
            procedure = nameLength == 0xFFFF ? $"procedure id {r.UShort()}" : r.Unicode(nameLength);
            r.UShort(); // option flags

            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            while (r.More)
            {
                var name = r.BVarChar();
                r.Byte(); // status flags
                var type = r.Byte();
                parameters[name] = type == Table ? ReadTable(r) : ReadValue(r, ReadTypeInfo(r, type));
            }
            return Call(procedure, parameters);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            return ErrorResponse($"{procedure}: {ex.Message}");
        }
    }

    private byte[] Call(string procedure, Dictionary<string, object?> parameters)
    {
        var portal = parameters.GetValueOrDefault("@PortalCode") as string
            ?? throw new InvalidOperationException("@PortalCode is required.");
        switch (procedure.ToUpperInvariant())
        {
            case "SWV.GETWATERINGESTIONWINDOW":
                var (start, end) = store.Window(portal);
                Console.WriteLine($"{procedure} {portal}: {start:yyyy-MM-dd}..{end:yyyy-MM-dd}");
                return ResultRow(("StartDate", start), ("EndDate", end));

            case "SWV.UPSERTWATERMETERREADINGS":
                var rows = parameters.GetValueOrDefault("@Readings") as List<object?[]>
                    ?? throw new InvalidOperationException("@Readings is required.");
                var c = store.Upsert(portal, rows.Select(v => new Reading(
                    (string)v[0]!, (DateTime)v[1]!, Convert.ToDecimal(v[2]), v[3] is null ? null : Convert.ToDecimal(v[3]))).ToList());
                Console.WriteLine($"{procedure} {portal}: received {c.Received}, inserted {c.Inserted}, updated {c.Updated}, skipped {c.Skipped}, registered {c.Registered}");
                return ResultRow(("Received", c.Received), ("Inserted", c.Inserted), ("Updated", c.Updated),
                    ("Skipped", c.Skipped), ("Registered", c.Registered));

            default:
                throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");
        }
    }

    private sealed record TypeInfo(byte Type, int Length, byte Scale);

    private static TypeInfo ReadTypeInfo(Reader r, byte type)
    {
        switch (type)
        {
            case NVarChar:
                var maxLength = r.UShort();
                r.Bytes(5); // collation
                return new(type, maxLength, 0);
            case DateTime2N:
                return new(type, 0, r.Byte());
            case DecimalN or NumericN:
                var length = r.Byte();
                r.Byte(); // precision
                return new(type, length, r.Byte());
            default:
                // Only nvarchar, datetime2 and decimal or numeric parameters can be read, and any
                // other type fails the whole call, while SQL Server takes every type it defines.
                throw new NotSupportedException($"TDS type 0x{type:X2} is not supported by the MES database stand-in.");
        }
    }

    private static object? ReadValue(Reader r, TypeInfo info)
    {
        if (info.Type == NVarChar)
        {
            if (info.Length != 0xFFFF)
            {
                var size = r.UShort();
                return size == 0xFFFF ? null : r.Unicode(size / 2);
            }
            // nvarchar(max) comes as PLP chunks; the total length may be sent as unknown.
            if (r.ULong() == ulong.MaxValue) return null;
            using var text = new MemoryStream();
            for (var chunk = r.UInt(); chunk != 0; chunk = r.UInt()) text.Write(r.Bytes((int)chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }

        var bytes = r.Bytes(r.Byte());
        if (bytes.Length == 0) return null;
        if (info.Type == DateTime2N)
        {
            // datetime2: the time of day in units of 10^-scale seconds, then three bytes of days since 0001-01-01.
            var time = new byte[8];
            bytes.AsSpan(0, bytes.Length - 3).CopyTo(time);
            var days = bytes[^3] | bytes[^2] << 8 | bytes[^1] << 16;
            return DateTime.MinValue.AddDays(days).AddTicks(BitConverter.ToInt64(time) * (long)Math.Pow(10, 7 - info.Scale));
        }
        // Decimal: a sign byte (1 positive), then the unscaled value, little-endian.
        var magnitude = new byte[16];
        bytes.AsSpan(1).CopyTo(magnitude);
        return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
            BitConverter.ToInt32(magnitude, 8), bytes[0] == 0, info.Scale);
    }

    /// <summary>A table-valued parameter: type name, column metadata, then TVP_ROW tokens until TVP_END.</summary>
    private static List<object?[]> ReadTable(Reader r)
    {
        r.BVarChar(); r.BVarChar(); r.BVarChar(); // database, schema and type name
        var columns = new List<TypeInfo>();
        var count = r.UShort();
        for (var i = 0; count != 0xFFFF && i < count; i++)
        {
            r.UInt(); r.UShort(); // user type, flags
            columns.Add(ReadTypeInfo(r, r.Byte()));
            r.BVarChar(); // column name
        }
        r.Byte(); // TVP_END of the metadata

        var rows = new List<object?[]>();
        while (r.Byte() == 0x01) rows.Add(columns.Select(c => ReadValue(r, c)).ToArray());
        return rows;
    }

    /// <summary>One result row of int and datetime columns, then the final DONE.</summary>
    private static byte[] ResultRow(params (string Name, object Value)[] columns) => Tokens(w =>
    {
        w.Write((byte)0x81); // COLMETADATA
        w.Write((ushort)columns.Length);
        foreach (var (name, value) in columns)
        {
            w.Write(0u); // user type
            w.Write((ushort)0); // flags
            w.Write(value is DateTime ? (byte)0x3D : (byte)0x38); // DATETIME or INT
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        w.Write((byte)0xD1); // ROW
        foreach (var (_, value) in columns)
        {
            if (value is DateTime d)
            {
                w.Write((d.Date - SqlEpoch).Days);
                w.Write((uint)(d.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
            }
            else w.Write((int)value);
        }
        // The answer to a procedure call ends with this plain DONE, while SQL Server ends one with
        // a RETURNSTATUS token and a DONEPROC token.
        Done(w, DoneCount, 1);
    });

    private static byte[] ErrorResponse(string message) => Tokens(w =>
    {
        const string server = "mes-standin";
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        // Every failure goes out as number 50000; SQL Server uses its own numbers, such as 2812
        // when it cannot find a stored procedure.
        w.Write(50000); // number
        w.Write((byte)1); // state
        w.Write((byte)16); // class
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((byte)server.Length);
        w.Write(Encoding.Unicode.GetBytes(server));
        w.Write((byte)0); // procedure name
        w.Write(0); // line
        Done(w, DoneError, 0);
    });

    private static void Done(BinaryWriter w, ushort status, ulong rowCount)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0); // current command
        w.Write(rowCount);
    }

    private static byte[] Tokens(Action<BinaryWriter> write)
    {
        using var buffer = new MemoryStream();
        using (var w = new BinaryWriter(buffer)) write(w);
        return buffer.ToArray();
    }

    /// <summary>Little-endian reads over one request message.</summary>
    private sealed class Reader(byte[] data)
    {
        public int Pos;
        public bool More => Pos < data.Length;
        public byte Byte() => data[Pos++];
        public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
        public uint UInt() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
        public ulong ULong() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public string BVarChar() => Unicode(Byte());

        public byte[] Bytes(int count)
        {
            var bytes = data.AsSpan(Pos, count).ToArray();
            Pos += count;
            return bytes;
        }
    }
}
