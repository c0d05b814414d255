// Stand-in for SQL Server: a small TDS server over SQLite for the tests and the example; it is not
// SQL Server. This file listens on loopback and speaks the part of MS-TDS that Microsoft.Data.SqlClient
// uses without encryption: PRELOGIN, LOGIN7, SQLBatch, RPC sp_executesql and ATTENTION.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RallaTro.Stubs.SqlServer;

/// <summary>
/// Listens on 127.0.0.1 from construction on and serves every client from one SQLite database file.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
    const int PacketSize = 4096;
    readonly TcpListener _listener;
    readonly SqliteBackend _backend;
    readonly List<TcpClient> _clients = [];
    volatile bool _stopped;
    int _nextSpid = 51;

    /// <param name="databaseFile">The SQLite file; created when missing.</param>
    /// <param name="port">The port on 127.0.0.1; 0 picks a free one (see <see cref="Port"/>).</param>
    public SqlServerStandIn(string databaseFile, int port = 0)
    {
        _backend = new SqliteBackend(databaseFile);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true, Name = "SQL Server stand-in" }.Start();
    }

    public int Port { get; }

    /// <summary>Stops listening, drops the connected clients and closes the database.</summary>
    public void Dispose()
    {
        if (_stopped) return;
        _stopped = true;
        _listener.Stop();
        lock (_clients)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
        _backend.Dispose();
    }

    void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) when (_stopped) { return; }
            catch (SocketException) { continue; }
            lock (_clients)
            {
                if (_stopped) { client.Dispose(); return; }
                _clients.Add(client);
            }
            int spid = Interlocked.Increment(ref _nextSpid);
            new Thread(() => Serve(client, spid)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient client, int spid)
    {
        try
        {
            client.NoDelay = true;
            new Session(client.GetStream(), _backend, spid).Run();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
            // The client went away or the stand-in is stopping.
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"SQL Server stand-in: connection {spid} dropped: {e}");
        }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    /// <summary>One client connection: reads whole messages, answers each with one tabular result.</summary>
    sealed class Session(NetworkStream stream, SqliteBackend backend, int spid)
    {
        public void Run()
        {
            while (ReadMessage() is (byte type, byte[] message))
            {
                byte[] answer = type switch
                {
                    0x12 => PreloginResponse(),
                    0x10 => LoginResponse(message),
                    0x01 => Batch(message),
                    0x03 => Rpc(message),
                    0x06 => Attention(),
                    _ => Unsupported($"The stand-in does not take TDS messages of type 0x{type:X2}."),
                };
                Send(answer);
            }
        }

        static byte[] PreloginResponse()
        {
            // Options VERSION, ENCRYPTION (not supported: no TLS at all), INSTOPT, THREADID (empty),
            // MARS (off); each is token, offset and length, then 0xFF, then the data.
            (byte Token, byte[] Data)[] options =
            [
                (0x00, [16, 0, 0x03, 0xE8, 0, 0]),
                (0x01, [0x02]),
                (0x02, [0x00]),
                (0x03, []),
                (0x04, [0x00]),
            ];
            var b = new List<byte>();
            int offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                b.AddRange([token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length]);
                offset += data.Length;
            }
            b.Add(0xFF);
            foreach (var (_, data) in options) b.AddRange(data);
            return [.. b];
        }

        static byte[] LoginResponse(byte[] login)
        {
            // LOGIN7 keeps the database name's offset and length (in characters) at bytes 68 and 70.
            int at = BitConverter.ToUInt16(login, 68), chars = BitConverter.ToUInt16(login, 70);
            string database = chars > 0 ? Encoding.Unicode.GetString(login, at, chars * 2) : "master";
            string size = PacketSize.ToString(CultureInfo.InvariantCulture);
            var w = new TokenWriter();
            w.Sized(0xE3, t => { t.Byte(1); t.BVarChar(database); t.BVarChar("master"); });
            w.Sized(0xE3, t => { t.Byte(7); t.Byte(5); t.Bytes(TokenWriter.Collation); t.Byte(0); });
            w.Sized(0xAD, t =>
            {
                t.Byte(1);                          // interface: T-SQL
                t.Bytes([0x74, 0x00, 0x00, 0x04]);  // TDS 7.4
                t.BVarChar("RallaTro SQL Server stand-in");
                t.Bytes([16, 0, 0x03, 0xE8]);       // version 16.0.1000
            });
            w.Sized(0xE3, t => { t.Byte(4); t.BVarChar(size); t.BVarChar(size); });
            w.Done(0xFD, 0, 0);
            return w.ToArray();
        }

        byte[] Batch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);   // ALL_HEADERS, skipped
            return backend.Run(Encoding.Unicode.GetString(message, headers, message.Length - headers), [], inProc: false);
        }

        byte[] Rpc(byte[] message)
        {
            var r = new TdsReader(message);
            try
            {
                r.Skip(r.I32At(0));   // ALL_HEADERS
                int nameLength = r.U16();
                bool executeSql = nameLength == 0xFFFF
                    ? r.U16() == 10
                    : r.Text(nameLength * 2).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                r.U16();   // option flags
                var args = new List<(string Name, object? Value)>();
                while (!r.End && r.Peek() is not (0x80 or 0xFF))   // one RPC only, no batched calls
                {
                    string name = r.Text(r.Byte() * 2);
                    r.Byte();   // status flags
                    args.Add((name, r.TypedValue()));
                }
                if (!executeSql || args.Count == 0 || args[0].Value is not string sql)
                    return Unsupported("The stand-in runs only sp_executesql as a remote procedure call.", inProc: true);
                return backend.Run(sql, args.Skip(2).ToList(), inProc: true);
            }
            catch (TSqlException e)
            {
                return Unsupported(e.Message, inProc: true);
            }
        }

        static byte[] Attention()
        {
            var w = new TokenWriter();
            w.Done(0xFD, 0x20, 0);   // DONE_ATTN: the cancel is acknowledged
            return w.ToArray();
        }

        static byte[] Unsupported(string message, bool inProc = false)
        {
            var w = new TokenWriter();
            w.Error(50000, message);
            w.Done(inProc ? 0xFE : 0xFD, 0x02, 0);
            return w.ToArray();
        }

        /// <summary>Reads packets up to the end-of-message one; null when the client has gone.</summary>
        (byte Type, byte[] Message)? ReadMessage()
        {
            var header = new byte[8];
            var message = new MemoryStream();
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 0x01) == 0) continue;
                if ((header[1] & 0x02) != 0) { message.SetLength(0); continue; }   // "ignore this message"
                return (header[0], message.ToArray());
            }
        }

        /// <summary>Sends a tabular result (type 0x04) in packets of the negotiated size.</summary>
        void Send(byte[] payload)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            } while (offset < payload.Length);
        }
    }
}

/// <summary>Reads RPC parameters: a TYPE_INFO, then a value of that type (MS-TDS 2.2.5).</summary>
sealed class TdsReader(byte[] data)
{
    int _pos;

    public bool End => _pos >= data.Length;
    public byte Peek() => data[_pos];
    public int I32At(int at) => BitConverter.ToInt32(data, at);
    public void Skip(int n) => _pos += n;
    public byte Byte() => data[_pos++];
    public ushort U16() => BitConverter.ToUInt16(Take(2));
    public string Text(int bytes) => Encoding.Unicode.GetString(Take(bytes));

    ReadOnlySpan<byte> Take(int n)
    {
        if (_pos + n > data.Length) throw new TSqlException(50000, "The request ends too early.");
        _pos += n;
        return data.AsSpan(_pos - n, n);
    }

    /// <summary>Reads one typed value as SQLite binds it: long, string (Guids and datetimes
    /// in their stored text form), byte[] or null.</summary>
    public object? TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x24 or 0x6F:                              // INTN, BITN, GUID, DATETIMN
            {
                Byte();   // the type's length; the value carries its own
                int length = Byte();
                if (length == 0) return null;
                var v = Take(length);
                return (type, length) switch
                {
                    (0x26, 1) => (long)v[0],
                    (0x26, 2) => (long)BitConverter.ToInt16(v),
                    (0x26, 4) => (long)BitConverter.ToInt32(v),
                    (0x26, _) => BitConverter.ToInt64(v),
                    (0x68, _) => v[0] != 0 ? 1L : 0L,
                    (0x24, _) => new Guid(v).ToString(),
                    (_, 4) => Format(new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v[2..]))),
                    _ => DateTime8(v),
                };
            }
            case 0xE7 or 0xA5:                                              // NVARCHAR, VARBINARY
            {
                int max = U16();
                bool text = type == 0xE7;
                if (text) Take(5);   // collation
                byte[]? bytes = max == 0xFFFF ? Plp() : VarBytes();
                if (bytes == null || !text) return bytes;
                return Encoding.Unicode.GetString(bytes);
            }
            default:
                throw new TSqlException(50000, $"The stand-in does not take parameters of TDS type 0x{type:X2}.");
        }
    }

    byte[]? VarBytes()
    {
        int length = U16();
        return length == 0xFFFF ? null : Take(length).ToArray();
    }

    /// <summary>A PLP value: total length (all ones for NULL), then chunks up to a zero-length one.</summary>
    byte[]? Plp()
    {
        if (BitConverter.ToUInt64(Take(8)) == ulong.MaxValue) return null;
        var bytes = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(Take(4))) > 0;) bytes.Write(Take(chunk));
        return bytes.ToArray();
    }

    /// <summary>datetime: days since 1900-01-01, then 1/300 seconds since midnight.</summary>
    static string DateTime8(ReadOnlySpan<byte> v) => Format(new DateTime(1900, 1, 1)
        .AddDays(BitConverter.ToInt32(v))
        .AddMilliseconds(Math.Round(BitConverter.ToUInt32(v[4..]) * 10 / 3.0)));

    static string Format(DateTime d) => d.ToString(SqliteBackend.DateFormat, CultureInfo.InvariantCulture);
}
