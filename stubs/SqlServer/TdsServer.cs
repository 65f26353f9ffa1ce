// A stand-in for SQL Server, not SQL Server: it speaks enough of the TDS 7.4 protocol on loopback
// for Microsoft.Data.SqlClient to log in, run SQL batches and cancel them, and hands the SQL to
// SQLite, one file <database>.db per database in its data folder. The SQL is SQLite's dialect.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Unlike SQL Server, which runs different sessions' batches at once, every session here waits on
/// BatchLock, so one long batch holds up all the others.
/// </summary>
public sealed class TdsServer : IDisposable
{
    private readonly TcpListener _listener;
    private int _lastSessionId = 50;

    /// <summary>
    /// Batches of all sessions run one at a time, so SQLite never finds its file locked.
    /// </summary>
    internal object BatchLock { get; } = new();
    internal string DataFolder { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <param name="port">0 takes a free port.</param>
    public TdsServer(int port, string dataFolder)
    {
        DataFolder = dataFolder;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        _listener.Start();
        new Thread(AcceptConnections) { IsBackground = true, Name = "TDS listener" }.Start();
    }

    private void AcceptConnections()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = _listener.AcceptTcpClient();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            var session = new TdsSession(this, client, (ushort)Interlocked.Increment(ref _lastSessionId));
            new Thread(session.Run) { IsBackground = true, Name = $"TDS session {session.Id}" }.Start();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
    }
}

/// <summary>
/// One client connection: reads request messages and answers each in turn.
/// </summary>
internal sealed class TdsSession(TdsServer server, TcpClient client, ushort id)
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Attention = 0x06, TabularResult = 0x04;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly NetworkStream _stream = client.GetStream();
    private readonly Stopwatch _batchClock = new();
    private SqliteConnection? _database;
    private int _packetSize = 4096;
    private int _batchStartChanges;

    public ushort Id => id;

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] payload))
            {
                switch (type)
                {
                    case PreLogin:
                        Send(PreLoginResponse());
                        break;
                    case Login7:
                        // The login's answer goes out in packets of the size in force before it.
                        Send(Login(payload, out int packetSize));
                        _packetSize = packetSize;
                        break;
                    case SqlBatch:
                        Send(Batch(payload));
                        break;
                    // Attention is read only after the batch before it has been answered, so it
                    // stops nothing, whereas SQL Server stops the running batch.
                    case Attention:
                        Send(new TokenWriter().Done(DoneAttention, 0));
                        break;
                    // Any other request, such as the RPC request SqlClient sends for a command
                    // with parameters, gets an error here, while SQL Server runs it.
                    default:
                        Send(new TokenWriter().Error($"The request type 0x{type:X2} is not supported.").Done(DoneError, 0));
                        break;
                }
            }
        }
        catch (IOException)
        {
            // The client went away.
        }
        finally
        {
            _database?.Dispose();
            client.Dispose();
        }
    }

    /// <summary>
    /// Reads packets until the one marked end of message. False when the client has closed the connection.
    /// </summary>
    private bool ReadMessage(out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (_stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
            {
                payload = [];
                return false;
            }

            type = header[0];
            byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
            _stream.ReadExactly(body);
            message.Write(body);

            // Only the end-of-message bit is read; the reset-connection bit that pooled SqlClient
            // connections set is ignored, where SQL Server would reset the session's state.
            if ((header[1] & 0x01) != 0)
            {
                payload = message.ToArray();
                return true;
            }
        }
    }

    /// <summary>
    /// Sends a response as tabular result packets no larger than the negotiated packet size.
    /// </summary>
    private void Send(TokenWriter response)
    {
        byte[] data = response.ToArray();
        int chunkSize = _packetSize - 8;
        byte packetId = 1;
        int offset = 0;
        do
        {
            int length = Math.Min(chunkSize, data.Length - offset);
            byte[] packet = new byte[length + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), id);
            packet[6] = packetId++;
            data.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            _stream.Write(packet);
            offset += length;
        } while (offset < data.Length);
    }

    private TokenWriter PreLoginResponse()
    {
        // Options: VERSION, ENCRYPTION (not supported, so nothing is encrypted), INSTOPT, THREADID, MARS (off).
        (byte Option, byte[] Data)[] options =
        [
            (0x00, [15, 0, 0x07, 0xD0, 0, 0]),
            (0x01, [0x02]),
            (0x02, [0x00]),
            (0x03, BitConverter.GetBytes((uint)id)),
            (0x04, [0x00]),
        ];

        var writer = new TokenWriter();
        int offset = options.Length * 5 + 1;
        foreach (var (option, data) in options)
        {
            writer.Byte(option).UInt16BigEndian(offset).UInt16BigEndian(data.Length);
            offset += data.Length;
        }
        writer.Byte(0xFF);
        foreach (var (_, data) in options)
        {
            writer.Bytes(data);
        }
        return writer;
    }

    private TokenWriter Login(byte[] login, out int packetSize)
    {
        string Text(int offsetField) => Encoding.Unicode.GetString(login,
            BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offsetField)),
            BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offsetField + 2)) * 2);

        // The password is never read and no user is checked, so every login succeeds if the file
        // opens; SQL Server checks the credentials.
        string user = Text(40), application = Text(48), database = Text(68);
        if (database.Length == 0)
        {
            database = "master";
        }
        Console.WriteLine($"[{id}] login: user {user}, application {application}, database {database}");

        var writer = new TokenWriter();
        packetSize = _packetSize;
        try
        {
            OpenDatabase(database);
        }
        catch (Exception ex)
        {
            return writer.Error($"Cannot open database \"{database}\": {ex.Message}").Done(DoneError, 0);
        }

        packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8)), 512, 32767);
        writer.EnvChange(1, database, "master")
            .EnvChange(7, Collation, [])
            .EnvChange(4, packetSize.ToString(), _packetSize.ToString());

        const string name = "SQL Server stand-in";
        // LOGINACK: interface T-SQL, TDS 7.4 (written high byte first), server name and version 15.0.2000.
        writer.Byte(0xAD).UInt16(1 + 4 + 1 + name.Length * 2 + 4).Byte(1)
            .Bytes([0x74, 0x00, 0x00, 0x04]).BVarChar(name).Bytes([15, 0, 0x07, 0xD0]);
        return writer.Done(0, 0);
    }

    /// <summary>
    /// Opens the database's SQLite file with a view that answers sys.dm_exec_requests for this session.
    /// </summary>
    private void OpenDatabase(string database)
    {
        // Under Microsoft.Data.Sqlite's default mode an unknown database name creates an empty
        // file, where SQL Server refuses the login.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(server.DataFolder, database + ".db"),
            Pooling = false,
        }.ToString());
        connection.Open();
        connection.CreateFunction("batch_elapsed_ms", () => _batchClock.ElapsedMilliseconds);
        connection.CreateFunction("batch_changes", () => SQLitePCL.raw.sqlite3_total_changes(connection.Handle) - _batchStartChanges);

        using var command = connection.CreateCommand();
        // The view has one row, for this session only; reads and logical_reads are always 0 and
        // cpu_time repeats the elapsed time, unlike SQL Server's view.
        command.CommandText = $"""
            ATTACH DATABASE ':memory:' AS sys;
            CREATE VIEW sys.dm_exec_requests AS
              SELECT {id} AS session_id, batch_elapsed_ms() AS total_elapsed_time, 0 AS reads, 0 AS logical_reads,
                     batch_changes() AS writes, batch_elapsed_ms() AS cpu_time;
            """;
        command.ExecuteNonQuery();
        _database = connection;
    }

    private TokenWriter Batch(byte[] payload)
    {
        // ALL_HEADERS starts with its own total length; the UTF-16 text follows it.
        int headersLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload);
        string sql = Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength);
        Console.WriteLine($"[{id}] batch: {sql}");

        var writer = new TokenWriter();
        if (_database == null)
        {
            return writer.Error("No database is open.").Done(DoneError, 0);
        }

        lock (server.BatchLock)
        {
            _batchClock.Restart();
            _batchStartChanges = SQLitePCL.raw.sqlite3_total_changes(_database.Handle);
            try
            {
                using var command = _database.CreateCommand();
                // @@SPID is replaced as text, also inside string literals and comments, while SQL
                // Server evaluates it as a function.
                command.CommandText = sql.Replace("@@SPID", id.ToString(), StringComparison.OrdinalIgnoreCase);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        WriteResultSet(writer, reader);
                    }
                } while (reader.NextResult());

                return reader.RecordsAffected >= 0 ? writer.Done(DoneCount, reader.RecordsAffected) : writer.Done(0, 0);
            }
            catch (Exception ex)
            {
                return writer.Error(ex.Message).Done(DoneError, 0);
            }
        }
    }

    /// <summary>
    /// Reads all rows, types each column from its values, then writes COLMETADATA, the ROWs and a DONE.
    /// </summary>
    private static void WriteResultSet(TokenWriter writer, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }

        var types = new ColumnType[reader.FieldCount];
        writer.Byte(0x81).UInt16(reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var values = rows.Select(o => o[i]).Where(o => o is not DBNull).ToList();
            // Types come from the values, not the declared column: a column with no non-null
            // value, or a result with no rows, goes out as nvarchar(max), where SQL Server sends
            // the declared type.
            types[i] = values.Count > 0 && values.All(o => o is long) ? ColumnType.BigInt
                : values.Count > 0 && values.All(o => o is long or double) ? ColumnType.Float
                : values.Count > 0 && values.All(o => o is byte[]) ? ColumnType.VarBinary
                : ColumnType.NVarChar;

            // User type, flags (nullable), type info, name.
            writer.UInt32(0).UInt16(0x0001);
            switch (types[i])
            {
                case ColumnType.BigInt: writer.Bytes([0x26, 8]); break;
                case ColumnType.Float: writer.Bytes([0x6D, 8]); break;
                case ColumnType.VarBinary: writer.Byte(0xA5).UInt16(0xFFFF); break;
                default: writer.Byte(0xE7).UInt16(0xFFFF).Bytes(Collation); break;
            }
            writer.BVarChar(reader.GetName(i));
        }

        foreach (var row in rows)
        {
            writer.Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                switch (types[i])
                {
                    case ColumnType.BigInt when value is long number:
                        writer.Byte(8).Bytes(BitConverter.GetBytes(number));
                        break;
                    case ColumnType.Float when value is not DBNull:
                        writer.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                        break;
                    case ColumnType.BigInt or ColumnType.Float:
                        writer.Byte(0);
                        break;
                    default:
                        writer.Plp(value switch
                        {
                            DBNull => null,
                            byte[] bytes when types[i] == ColumnType.VarBinary => bytes,
                            byte[] bytes => Encoding.Unicode.GetBytes(Convert.ToHexString(bytes)),
                            _ => Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!),
                        });
                        break;
                }
            }
        }

        writer.Done(DoneMore | DoneCount, rows.Count);
    }

    private enum ColumnType { BigInt, Float, NVarChar, VarBinary }
}

/// <summary>
/// Builds a token stream; numbers are little-endian unless the name says otherwise.
/// </summary>
internal sealed class TokenWriter
{
    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public TokenWriter Byte(byte value)
    {
        _buffer.WriteByte(value);
        return this;
    }

    public TokenWriter Bytes(byte[] value)
    {
        _buffer.Write(value);
        return this;
    }

    public TokenWriter UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));

    public TokenWriter UInt16BigEndian(int value) => Bytes([(byte)(value >> 8), (byte)value]);

    public TokenWriter UInt32(uint value) => Bytes(BitConverter.GetBytes(value));

    /// <summary>
    /// A text of at most 255 characters, with its length in one byte.
    /// </summary>
    public TokenWriter BVarChar(string value)
    {
        value = value.Length > 255 ? value[..255] : value;
        return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
    }

    /// <summary>
    /// A value of a (max) type: null, or its total length, one chunk and the terminator.
    /// </summary>
    public TokenWriter Plp(byte[]? value)
    {
        if (value == null)
        {
            return Bytes(BitConverter.GetBytes(ulong.MaxValue));
        }

        Bytes(BitConverter.GetBytes((ulong)value.Length));
        if (value.Length > 0)
        {
            UInt32((uint)value.Length).Bytes(value);
        }
        return UInt32(0);
    }

    public TokenWriter EnvChange(byte type, string newValue, string oldValue)
    {
        return Byte(0xE3).UInt16(3 + (newValue.Length + oldValue.Length) * 2).Byte(type).BVarChar(newValue).BVarChar(oldValue);
    }

    public TokenWriter EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        return Byte(0xE3).UInt16(3 + newValue.Length + oldValue.Length).Byte(type)
            .Byte((byte)newValue.Length).Bytes(newValue).Byte((byte)oldValue.Length).Bytes(oldValue);
    }

    public TokenWriter Done(ushort status, long rowCount)
    {
        return Byte(0xFD).UInt16(status).UInt16(0).Bytes(BitConverter.GetBytes(rowCount));
    }

    /// <summary>
    /// An error of class 16, which makes SqlClient throw a SqlException with this message.
    /// </summary>
    public TokenWriter Error(string message)
    {
        const string serverName = "stand-in";
        int length = 4 + 1 + 1 + 2 + message.Length * 2 + 1 + serverName.Length * 2 + 1 + 4;
        // Every error carries number 50000, state 1 and class 16 whatever went wrong; SQL Server
        // sends the number and class of the actual error.
        Byte(0xAA).UInt16(length).UInt32(50000).Byte(1).Byte(16)
            .UInt16(message.Length).Bytes(Encoding.Unicode.GetBytes(message))
            .BVarChar(serverName).BVarChar("");
        return UInt32(1);
    }
}
