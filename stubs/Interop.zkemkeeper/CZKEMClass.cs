// STAND-IN for the terminal vendor's COM SDK (the Interop.zkemkeeper assembly and its CZKEMClass),
// which can't be had off Windows. It carries only the members that the service and its tests call,
// and does their work for real: it talks to a terminal at ip:port over TCP in the service's own
// packet format (see ZKTecoSyncService/Protocol/ZKTecoPacket.cs and ZKTecoCommands.cs),
// keeps the records of a read for SSR_GetGeneralLogData, and raises OnAttTransactionEx for every
// live punch the terminal pushes after RegEvent.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace zkemkeeper;

/// <summary>
/// A live punch: enroll number, an invalid flag, in/out state, verify method, the device's date and
/// time fields and the work code.
/// </summary>
public delegate void _IZKEMEvents_OnAttTransactionExEventHandler(string enrollNumber, int isInvalid, int attState,
    int verifyMethod, int year, int month, int day, int hour, int minute, int second, int workCode);

/// <summary>
/// One SDK session with one terminal. Calls are sent one at a time; a background reader hands each
/// reply to the waiting call and raises OnAttTransactionEx for each event packet the terminal
/// pushes. GetLastError gives the outcome of the last call: 0 success, -1 no data, -2 no
/// connection or no answer, -3 refused by the terminal.
/// </summary>
public class CZKEMClass
{
    private const ushort StartCode = 0x50AC;
    private const int HeaderSize = 16;
    private const ushort CmdConnect = 1000, CmdExit = 1001, CmdEnable = 1002, CmdDevStatus = 1006;
    private const ushort CmdReadLog = 1100, CmdGetFwVer = 1101, CmdGetSerial = 1102, CmdGetMac = 1103;
    private const ushort CmdGetPlatform = 1104, CmdReadRTLog = 1105, CmdGetRTLog = 1106;
    /// <summary>The terminal stand-in answers this code by clearing its stored punches.</summary>
    private const ushort CmdClearData = 1010;
    private const ushort CmdRegEvent = 5001, ReplyError = 2001;
    private const int ErrNone = 0, ErrNoData = -1, ErrNoAnswer = -2, ErrRefused = -3;
    private const int ReplyTimeoutMs = 10000;

    private readonly object _callLock = new();
    private readonly Queue<byte[]> _records = new();
    private BlockingCollection<Packet>? _replies;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private int _commKey;
    private uint _sessionId;
    private uint _replyId;
    private int _lastError;

    private sealed record Packet(ushort Command, uint SessionId, byte[] Data);

    public event _IZKEMEvents_OnAttTransactionExEventHandler? OnAttTransactionEx;

    public bool SetCommPassword(int commKey)
    {
        _commKey = commKey;
        return true;
    }

    /// <summary>
    /// Opens the TCP session and sends CONNECT with the comm key; false when the terminal cannot be
    /// reached or refuses the key.
    /// </summary>
    public bool Connect_Net(string ip, int port)
    {
        Disconnect();
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            if (!tcp.ConnectAsync(ip, port).Wait(ReplyTimeoutMs))
                throw new TimeoutException();
        }
        catch
        {
            tcp.Dispose();
            _lastError = ErrNoAnswer;
            return false;
        }

        var stream = tcp.GetStream();
        var replies = new BlockingCollection<Packet>();
        (_tcp, _stream, _replies, _sessionId, _replyId) = (tcp, stream, replies, 0, 0);
        new Thread(() => ReadLoop(stream, replies)) { IsBackground = true, Name = "zkem-reader" }.Start();

        var reply = Call(CmdConnect, _commKey > 0 ? Ints(_commKey) : null);
        if (reply is null)
        {
            var error = _lastError;
            Disconnect();
            _lastError = error;
            return false;
        }
        _sessionId = reply.SessionId;
        return true;
    }

    public void Disconnect()
    {
        if (_stream is not null)
            Call(CmdExit, null);
        _tcp?.Dispose();
        (_tcp, _stream, _replies) = (null, null, null);
        _records.Clear();
    }

    public bool GetLastError(ref int errorCode)
    {
        errorCode = _lastError;
        return true;
    }

    /// <summary>
    /// Reads every stored punch into the SDK's buffer, which SSR_GetGeneralLogData then hands out
    /// one record at a time.
    /// </summary>
    public bool ReadGeneralLogData(int machineNumber)
    {
        _records.Clear();
        var reply = Call(CmdReadLog, Ints(machineNumber));
        if (reply is null) return false;
        // Stored records are 18 bytes each, laid out as ZKTecoClient parses them.
        for (var offset = 0; offset + 18 <= reply.Data.Length; offset += 18)
            _records.Enqueue(reply.Data[offset..(offset + 18)]);
        return true;
    }

    public bool SSR_GetGeneralLogData(int machineNumber, out string enrollNumber, out int verifyMode, out int inOutMode,
        out int year, out int month, out int day, out int hour, out int minute, out int second, ref int workCode)
    {
        if (!_records.TryDequeue(out var r))
        {
            (enrollNumber, verifyMode, inOutMode, year, month, day, hour, minute, second) = ("", 0, 0, 0, 0, 0, 0, 0, 0);
            _lastError = ErrNoData;
            return false;
        }
        enrollNumber = BinaryPrimitives.ReadInt32LittleEndian(r).ToString();
        (verifyMode, inOutMode) = (r[5], r[6]);
        year = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(7));
        (month, day, hour, minute, second) = (r[9], r[10], r[11], r[12], r[13]);
        workCode = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(14));
        _lastError = ErrNone;
        return true;
    }

    /// <summary>
    /// Asks for one status counter, such as 2 for users or 6 for stored punches.
    /// </summary>
    public bool GetDeviceStatus(int machineNumber, int status, ref int value)
    {
        var reply = Call(CmdDevStatus, Ints(machineNumber, status));
        if (reply is null || reply.Data.Length < 4) return false;
        value = BinaryPrimitives.ReadInt32LittleEndian(reply.Data);
        return true;
    }

    public bool GetSerialNumber(int machineNumber, out string serialNumber)
    {
        serialNumber = GetText(CmdGetSerial, machineNumber) ?? "";
        return _lastError == ErrNone;
    }

    public bool GetFirmwareVersion(int machineNumber, ref string version)
    {
        version = GetText(CmdGetFwVer, machineNumber) ?? version;
        return _lastError == ErrNone;
    }

    public bool GetDeviceMAC(int machineNumber, ref string mac)
    {
        var reply = Call(CmdGetMac, Ints(machineNumber));
        if (reply is null) return false;
        mac = BitConverter.ToString(reply.Data.Take(6).ToArray()).Replace("-", ":");
        return true;
    }

    public bool GetPlatform(int machineNumber, ref string platform)
    {
        platform = GetText(CmdGetPlatform, machineNumber) ?? platform;
        return _lastError == ErrNone;
    }

    /// <summary>
    /// Asks the terminal to push the given event types to this session.
    /// </summary>
    public bool RegEvent(int machineNumber, int eventMask) => Call(CmdRegEvent, Ints(machineNumber, eventMask)) is not null;

    public bool ReadRTLog(int machineNumber) => Call(CmdReadRTLog, Ints(machineNumber)) is not null;

    /// <summary>
    /// Fetches the terminal's latest live punch and raises OnAttTransactionEx for it.
    /// </summary>
    public bool GetRTLog(int machineNumber)
    {
        var reply = Call(CmdGetRTLog, Ints(machineNumber));
        return reply is not null && RaiseEvent(reply.Data);
    }

    public bool EnableDevice(int machineNumber, bool enable) => Call(CmdEnable, Ints(enable ? 1 : 0, machineNumber)) is not null;

    public bool ClearData(int machineNumber, int dataFlag) => Call(CmdClearData, Ints(machineNumber, dataFlag)) is not null;

    private string? GetText(ushort command, int machineNumber)
    {
        var reply = Call(command, Ints(machineNumber));
        return reply is null ? null : Encoding.ASCII.GetString(reply.Data).TrimEnd('\0');
    }

    /// <summary>
    /// Sends one request and waits for its reply; null (with the error set) when there is no
    /// session, no answer in time, or the terminal answers with an error.
    /// </summary>
    private Packet? Call(ushort command, byte[]? data)
    {
        lock (_callLock)
        {
            try
            {
                if (_stream is null || _replies is null)
                    throw new IOException("not connected");
                while (_replies.TryTake(out _)) { } // drop a late reply to an earlier call
                _stream.Write(Build(command, data ?? [], _sessionId, ++_replyId));
                if (!_replies.TryTake(out var reply, ReplyTimeoutMs))
                    throw new IOException("no reply");
                _lastError = reply.Command == ReplyError ? ErrRefused : ErrNone;
                return _lastError == ErrNone ? reply : null;
            }
            catch
            {
                _lastError = ErrNoAnswer;
                return null;
            }
        }
    }

    /// <summary>
    /// Runs until the connection closes: event packets are raised as live punches, all others are
    /// replies to the waiting call.
    /// </summary>
    private void ReadLoop(NetworkStream stream, BlockingCollection<Packet> replies)
    {
        try
        {
            var header = new byte[HeaderSize];
            while (true)
            {
                stream.ReadExactly(header);
                var data = new byte[Math.Max(0, BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) - HeaderSize)];
                stream.ReadExactly(data);
                var command = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                if (command == CmdRegEvent)
                    RaiseEvent(data);
                else
                    replies.Add(new Packet(command, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), data));
            }
        }
        catch
        {
            // The connection is closed; a waiting call is answered with no reply at once.
            replies.CompleteAdding();
        }
    }

    /// <summary>
    /// Raises OnAttTransactionEx for one event record, laid out as ZKTecoClient.WatchEventsAsync
    /// parses it: PIN (4), verify (1), state (1), year (2), month, day, hour, minute, second,
    /// work code (4).
    /// </summary>
    private bool RaiseEvent(byte[] e)
    {
        if (e.Length < 17) return false;
        OnAttTransactionEx?.Invoke(BinaryPrimitives.ReadInt32LittleEndian(e).ToString(), 0, e[5], e[4],
            BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(6)), e[8], e[9], e[10], e[11], e[12],
            BinaryPrimitives.ReadInt32LittleEndian(e.AsSpan(13)));
        return true;
    }

    private static byte[] Ints(params int[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }

    /// <summary>
    /// Header: start code, command, total length, checksum (start code ^ command ^ length ^ session
    /// ^ reply, low 16 bits), session id, reply id; then the data.
    /// </summary>
    private static byte[] Build(ushort command, byte[] data, uint sessionId, uint replyId)
    {
        var packet = new byte[HeaderSize + data.Length];
        var length = (ushort)packet.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(packet, StartCode);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), command);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4), length);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), (ushort)(StartCode ^ command ^ length ^ sessionId ^ replyId));
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), sessionId);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), replyId);
        data.CopyTo(packet, HeaderSize);
        return packet;
    }
}
