// STAND-IN for the attendance terminal (the time clock), which can't be had here. It serves the
// service's own TCP packet format (Protocol/ZKTecoPacket.cs, codes in Protocol/ZKTecoCommands.cs)
// the way Protocol/ZKTecoClient.cs and the SDK stand-in (stubs/Interop.zkemkeeper) read it: it keeps
// a list of stored punches, answers the commands below, and pushes each punch made at it to every
// session that registered for events.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZKTecoSyncService.Protocol;

namespace TerminalStandIn;

/// <summary>
/// One stored punch: PIN, the device's own clock time, state (0 in, 1 out), verify code and work
/// code.
/// </summary>
public sealed record Punch(int Pin, DateTime Time, int State, int Verify = 1, int WorkCode = 0)
{
    /// <summary>
    /// Reads lines of "PIN,yyyy-MM-dd HH:mm:ss,in|out[,verify[,work code]]"; blank lines and lines
    /// starting with '#' are skipped.
    /// </summary>
    public static List<Punch> LoadCsv(string path) => File.ReadLines(path)
        .Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))
        .Select(line => line.Split(',', StringSplitOptions.TrimEntries))
        .Select(f => new Punch(int.Parse(f[0]),
            DateTime.ParseExact(f[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            f[2] == "out" ? 1 : 0,
            f.Length > 3 ? int.Parse(f[3]) : 1,
            f.Length > 4 ? int.Parse(f[4]) : 0))
        .ToList();
}

/// <summary>
/// The terminal: a TCP listener with one session per connection. Commands other than CONNECT are
/// refused until the session has connected with the right comm key.
/// </summary>
public sealed class Terminal : IDisposable
{
    /// <summary>The command this stand-in answers by clearing its punches (the SDK stand-in's ClearData).</summary>
    public const ushort CmdClearData = 1010;

    private readonly TcpListener _listener;
    private readonly int _commKey;
    private readonly List<Punch> _punches;
    private readonly ConcurrentDictionary<Session, bool> _sessions = new();
    private int _lastSessionId;
    private Punch? _lastLive;
    private int _liveCount;

    public string Serial { get; init; } = "STANDIN0001";
    public string Firmware { get; init; } = "Ver 6.60 Stand-in";
    public string Platform { get; init; } = "StandIn_TFT";
    public byte[] Mac { get; init; } = [0x02, 0x00, 0x00, 0x00, 0x43, 0x70];
    /// <summary>While set, READ_LOG answers with no records though the log count stays.</summary>
    public bool EmptyRead { get; set; }
    /// <summary>Receives a line for each session and each command worth telling.</summary>
    public Action<string>? Log { get; set; }
    /// <summary>The bound address; its port is a free one when 0 was asked for.</summary>
    public IPEndPoint EndPoint => (IPEndPoint)_listener.LocalEndpoint;
    public int Port => EndPoint.Port;

    public Terminal(IPAddress address, int port, int commKey, IEnumerable<Punch> punches)
    {
        _listener = new TcpListener(address, port);
        _commKey = commKey;
        _punches = punches.ToList();
    }

    public IReadOnlyList<Punch> Punches
    {
        get { lock (_punches) return _punches.ToList(); }
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    /// <summary>
    /// Makes a punch now: stores it and pushes it to every session registered for events.
    /// </summary>
    public Punch Punch(int pin, int state)
    {
        var now = DateTime.Now;
        var punch = new Punch(pin, now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), state);
        lock (_punches)
        {
            _punches.Add(punch);
            _lastLive = punch;
            _liveCount++;
        }
        foreach (var session in _sessions.Keys.Where(s => s.EventsRegistered))
            _ = session.SendAsync(ZKTecoPacket.Build(ZKTecoCommands.CmdRegEvent, EventRecord(punch), session.Id));
        return punch;
    }

    /// <summary>
    /// Runs one line typed at the terminal: "punch PIN in|out" or "empty-read on|off".
    /// </summary>
    public string Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 3 && words[0] == "punch" && int.TryParse(words[1], out var pin) && words[2] is "in" or "out")
        {
            var punch = Punch(pin, words[2] == "out" ? 1 : 0);
            return $"punch stored and pushed: {punch.Pin} {punch.Time:yyyy-MM-dd HH:mm:ss} {words[2]} (log count {Punches.Count})";
        }
        if (words.Length == 2 && words[0] == "empty-read" && words[1] is "on" or "off")
        {
            EmptyRead = words[1] == "on";
            return $"empty-read {words[1]}";
        }
        return "commands: punch PIN in|out, empty-read on|off";
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var session in _sessions.Keys)
            session.Tcp.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(new Session(await _listener.AcceptTcpClientAsync(), Interlocked.Increment(ref _lastSessionId)));
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
        {
            // The listener was stopped.
        }
    }

    /// <summary>
    /// Answers one session's requests in order until it sends EXIT or the connection closes.
    /// Requests are read with a lenient checksum, since ZKTecoClient writes its reply id into a
    /// packet after the checksum is made.
    /// </summary>
    private async Task ServeAsync(Session session)
    {
        _sessions[session] = true;
        Log?.Invoke($"session {session.Id} opened from {session.Tcp.Client.RemoteEndPoint}");
        try
        {
            var stream = session.Tcp.GetStream();
            var header = new byte[ZKTecoCommands.HeaderSize];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var raw = new byte[Math.Max(BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)), header.Length)];
                header.CopyTo(raw, 0);
                await stream.ReadExactlyAsync(raw.AsMemory(header.Length));
                if (ZKTecoPacket.Parse(raw, strictChecksum: false) is not { } request) break;

                var (reply, data) = Answer(session, request);
                await session.SendAsync(ZKTecoPacket.Build(reply, data, session.Id, request.ReplyId));
                if (request.Command == ZKTecoCommands.CmdDisconnect) break;
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or SocketException)
        {
            // The peer went away.
        }
        finally
        {
            _sessions.TryRemove(session, out _);
            session.Tcp.Dispose();
            Log?.Invoke($"session {session.Id} closed");
        }
    }

    private (ushort Reply, byte[]? Data) Answer(Session session, ZKTecoPacketResult request)
    {
        int Arg(int i) => request.Data.Length >= 4 * (i + 1) ? BinaryPrimitives.ReadInt32LittleEndian(request.Data.AsSpan(4 * i)) : 0;
        (ushort, byte[]?) Ok(byte[]? data = null) => (data is null ? ZKTecoCommands.ReplyOk : ZKTecoCommands.ReplyData, data);
        (ushort, byte[]?) Error = (ZKTecoCommands.ReplyError, null);

        if (request.Command == ZKTecoCommands.CmdConnect)
        {
            session.Connected = _commKey <= 0 || Arg(0) == _commKey;
            Log?.Invoke($"session {session.Id} CONNECT {(session.Connected ? "accepted" : "refused: wrong comm key")}");
            return session.Connected ? Ok() : Error;
        }
        if (!session.Connected)
            return Error;

        lock (_punches)
        {
            switch (request.Command)
            {
                case ZKTecoCommands.CmdDisconnect:
                    return Ok();
                case ZKTecoCommands.CmdEnable:
                    Log?.Invoke($"session {session.Id} ENABLEDEVICE {(Arg(0) != 0 ? "on" : "off")}");
                    return Ok();
                case ZKTecoCommands.CmdDevStatus:
                    // Index 2 is the user count (distinct PINs), 6 the stored punch count.
                    return Arg(1) switch
                    {
                        2 => Ok(Int(_punches.Select(p => p.Pin).Distinct().Count())),
                        6 => Ok(Int(_punches.Count)),
                        _ => Error
                    };
                case ZKTecoCommands.CmdReadLog:
                    Log?.Invoke($"session {session.Id} READ_LOG: {(EmptyRead ? "0 (empty-read on)" : _punches.Count)} records");
                    return Ok(EmptyRead ? [] : _punches.SelectMany(StoredRecord).ToArray());
                case ZKTecoCommands.CmdGetFwVer:
                    return Ok(Encoding.ASCII.GetBytes(Firmware + "\0"));
                case ZKTecoCommands.CmdGetSerial:
                    return Ok(Encoding.ASCII.GetBytes(Serial + "\0"));
                case ZKTecoCommands.CmdGetMac:
                    return Ok(Mac);
                case ZKTecoCommands.CmdGetPlatform:
                    return Ok(Encoding.ASCII.GetBytes(Platform + "\0"));
                case ZKTecoCommands.CmdRegEvent:
                    session.EventsRegistered = true;
                    Log?.Invoke($"session {session.Id} REG_EVENT mask={Arg(1)}");
                    return Ok();
                case ZKTecoCommands.CmdReadRTLog:
                    // The number of punches made at the terminal since it started.
                    return Ok(Int(_liveCount));
                case ZKTecoCommands.CmdGetRTLog:
                    return _lastLive is null ? Error : Ok(EventRecord(_lastLive));
                case CmdClearData:
                    Log?.Invoke($"session {session.Id} CLEAR_DATA: {_punches.Count} punches removed");
                    _punches.Clear();
                    return Ok();
                default:
                    return Error;
            }
        }
    }

    /// <summary>
    /// A stored record, 18 bytes as ZKTecoClient reads them: PIN (4), unused, verify, state,
    /// year (2), month, day, hour, minute, second, work code (4).
    /// </summary>
    private static byte[] StoredRecord(Punch p)
    {
        var r = new byte[18];
        BinaryPrimitives.WriteInt32LittleEndian(r, p.Pin);
        (r[5], r[6]) = ((byte)p.Verify, (byte)p.State);
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(7), (ushort)p.Time.Year);
        (r[9], r[10], r[11], r[12], r[13]) = ((byte)p.Time.Month, (byte)p.Time.Day, (byte)p.Time.Hour, (byte)p.Time.Minute, (byte)p.Time.Second);
        BinaryPrimitives.WriteInt32LittleEndian(r.AsSpan(14), p.WorkCode);
        return r;
    }

    /// <summary>
    /// A live event, 17 bytes as ZKTecoClient.WatchEventsAsync reads them: PIN (4), verify, state,
    /// year (2), month, day, hour, minute, second, work code (4).
    /// </summary>
    private static byte[] EventRecord(Punch p)
    {
        var stored = StoredRecord(p);
        return [.. stored[..4], .. stored[5..]];
    }

    private static byte[] Int(int value) => BitConverter.GetBytes(value);

    private sealed class Session(TcpClient tcp, int id)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        public TcpClient Tcp { get; } = tcp;
        public uint Id { get; } = (uint)id;
        public bool Connected { get; set; }
        public bool EventsRegistered { get; set; }

        /// <summary>Writes one packet; replies and pushed events never interleave.</summary>
        public async Task SendAsync(byte[] packet)
        {
            await _writeLock.WaitAsync();
            try { await Tcp.GetStream().WriteAsync(packet); }
            catch (Exception) { /* the session is closing */ }
            finally { _writeLock.Release(); }
        }
    }
}
