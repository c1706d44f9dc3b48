// Stand-in for SQL Server: just enough TDS 7.4 for System.Data.SqlClient (no TLS or MARS), running
// the SQL on PostgreSQL through Npgsql. It checks no login.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

public static class SqlServer
{
    public static void Main()
    {
        Start(1433);
        Thread.Sleep(Timeout.Infinite);
    }

    public static int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(() => Serve(listener));
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void Serve(TcpListener listener)
    {
        var client = new BinaryReader(listener.AcceptTcpClient().GetStream());
        Task.Run(() => Serve(listener));
        using var db = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres");
        db.Open();
        while (true)
        {
            var header = client.ReadBytes(8);
            // Each message is read as exactly one packet, sized by the header's big-endian length
            // field. SQL Server, by contrast, joins a message that the client splits across
            // several packets.
            var body = new MemoryStream(client.ReadBytes((header[2] << 8 | header[3]) - 8));
            var input = new BinaryReader(body, Encoding.Unicode);
            var reply = new MemoryStream();
            if (header[0] == 0x12)
                reply.Write([1, 0, 11, 0, 1, 4, 0, 12, 0, 1, 0xFF, 2, 0]);
            else if (header[0] == 0x10)
                reply.Write([0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0, .. Done(0, 0)]);
            else
            {
                body.Position = input.ReadUInt32();
                var command = db.CreateCommand();
                if (header[0] == 1)
                    command.CommandText = new StreamReader(body, Encoding.Unicode).ReadToEnd();
                else
                    Rpc(input, command);
                Run(command, reply);
            }
            var packets = reply.ToArray().Chunk(4088).ToList();
            foreach (var packet in packets)
                client.BaseStream.Write([4, (byte)(packet == packets[^1] ? 1 : 0), (byte)((packet.Length + 8) >> 8), (byte)(packet.Length + 8), 0, 0, 1, 0, .. packet]);
        }
    }

    static void Rpc(BinaryReader input, NpgsqlCommand command)
    {
        // a name, or 0xFFFF and proc id 10 (sp_executesql)
        int nameLength = input.ReadUInt16();
        string procedure = new string(input.ReadChars(nameLength == 0xFFFF ? 1 : nameLength));
        input.ReadUInt16();
        while (input.BaseStream.Position < input.BaseStream.Length)
        {
            string name = new string(input.ReadChars(input.ReadByte()));
            bool text = input.ReadBytes(2)[1] == 0xE7;
            input.ReadBytes(text ? 7 : 1);
            int length = text ? input.ReadUInt16() : input.ReadByte();
            var bytes = input.ReadBytes(length);
            object value = text ? Encoding.Unicode.GetString(bytes) : BitConverter.ToInt32(bytes);
            // sp_executesql's statement and declarations have no name
            if (name != "")
                command.Parameters.AddWithValue(name, value);
            else if (command.CommandText == "")
                command.CommandText = (string)value;
        }
        if (nameLength != 0xFFFF)
            command.CommandText = $"CALL {procedure}({string.Join(", ", command.Parameters.Select(p => p.ParameterName[1..] + " => " + p.ParameterName))})";
    }

    static void Run(NpgsqlCommand command, MemoryStream reply)
    {
        try
        {
            using var reader = command.ExecuteReader();
            // Only integer columns keep a numeric type here. Every other column is sent as Unicode
            // text, with its values converted through ToString, whereas SQL Server reports each
            // column's own type.
            var numbers = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetFieldType(i) == typeof(int)).ToArray();
            if (numbers.Length > 0)
                reply.Write([0x81, (byte)numbers.Length, 0]);
            for (int i = 0; i < numbers.Length; i++)
            {
                byte[] type = numbers[i] ? [0x26, 4] : [0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34];
                reply.Write([0, 0, 0, 0, 1, 0, .. type, (byte)reader.GetName(i).Length, .. Encoding.Unicode.GetBytes(reader.GetName(i))]);
            }
            while (reader.Read())
                reply.Write([0xD1, .. numbers.SelectMany((number, i) => Value(reader.GetValue(i), number))]);
            reader.Close();
            reply.Write(Done(reader.RecordsAffected >= 0 ? 0x10 : 0, reader.RecordsAffected));
        }
        catch (PostgresException e)
        {
            reply.SetLength(0);
            var message = Encoding.Unicode.GetBytes(e.MessageText);
            reply.Write([0xAA, .. BitConverter.GetBytes((ushort)(15 + message.Length)), 0x50, 0xC3, 0, 0, 1, 16,
                .. BitConverter.GetBytes((ushort)e.MessageText.Length), .. message, 0, 0, 1, 0, 0, 0, .. Done(2, 0)]);
        }
    }

    static byte[] Value(object value, bool number) => value is DBNull ? (number ? [0] : [0xFF, 0xFF])
        : number ? [4, .. BitConverter.GetBytes((int)value)]
        : [.. BitConverter.GetBytes((ushort)(2 * value.ToString().Length)), .. Encoding.Unicode.GetBytes(value.ToString())];

    static byte[] Done(int status, long rows) => [0xFD, (byte)status, 0, 0, 0, .. BitConverter.GetBytes(rows)];
}
