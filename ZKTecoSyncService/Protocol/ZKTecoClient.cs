/*
 * Keeps one TCP session with an attendance device and turns its replies into AttendanceLog
 * records. ConnectAsync opens the socket and does the CONNECT exchange. After that, each request
 * goes through SendRawAsync, which stamps a rising reply id into the packet, writes it and reads
 * back one length-prefixed reply while holding a single lock, so concurrent callers never read
 * each other's replies. Bulk log reads and pushed events are decoded by two byte-layout parsers,
 * and the injected normalizer turns device timestamps into UTC. The connect, log-read and query
 * methods catch their exceptions and report failure through return values and the LastError and
 * counter properties instead.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Protocol;

public sealed class ZKTecoClient : IAsyncDisposable
{
    private const int CmdAckError = 2001;
    private const int CmdGetDeviceParamValue = 1006;
    /// <summary>
    /// Every reply starts with a 16-byte header; byte 4 holds the total packet length and bytes 12
    /// to 15 hold the reply id.
    /// </summary>
    private const int HeaderSize = 16;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Held from a request's write until its reply is fully read, and also by each event wait in
    /// WatchEventsAsync, so only one reader touches the stream at a time.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    private uint _sessionId;
    /// <summary>
    /// Seeded from the CONNECT reply and incremented before each send, so each outgoing packet
    /// carries the next id.
    /// </summary>
    private uint _replyId;
    private bool _connected;
    private readonly string _ip;
    private readonly int _port;
    private readonly int _commKey;
    private readonly int _connectTimeoutMs;
    private readonly int _readTimeoutMs;
    private readonly bool _strictChecksum;
    private readonly DeviceTimeNormalizer _deviceTimeNormalizer;
    private ProtocolLogger? _logger;

    public DateTime? LastConnectionSuccessAt { get; private set; }
    public DateTime? LastSuccessfulReadAt { get; private set; }
    /// <summary>
    /// Reset to zero only by a successful ConnectAsync, so it counts failed connect attempts in a
    /// row.
    /// </summary>
    public int ConsecutiveConnectionFailures { get; private set; }
    public int ConsecutiveReadFailures { get; private set; }
    /// <summary>
    /// Only ever incremented, never reset, so it is a running total of bad records for the client's
    /// whole lifetime.
    /// </summary>
    public long ParseFailureCount { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastErrorAt { get; private set; }
    /// <summary>
    /// Needs both the session flag and the socket's own state, so a session cleared by
    /// InvalidateSessionAsync reads as disconnected even while the socket is still open.
    /// </summary>
    public bool IsConnected => _connected && _tcp?.Connected == true;

    public ZKTecoClient(string ip, int port, int commKey = 0, int connectTimeoutMs = 5000, int readTimeoutMs = 10000, ProtocolLogger? logger = null, bool strictChecksum = true, DeviceTimeNormalizer? deviceTimeNormalizer = null)
    {
        _logger = logger;
        _strictChecksum = strictChecksum;
        // With no normalizer given, a "Local" normalizer is used for device timestamps.
        _deviceTimeNormalizer = deviceTimeNormalizer ?? new DeviceTimeNormalizer("Local");
        _ip = ip;
        _port = port;
        _commKey = commKey;
        _connectTimeoutMs = connectTimeoutMs;
        _readTimeoutMs = readTimeoutMs;
    }

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // Tears down any earlier socket first, so calling ConnectAsync again replaces the session
        // instead of leaking the old connection.
        await DisconnectInternalAsync();

        try
        {
            _tcp = new TcpClient { NoDelay = true };
            _tcp.ReceiveTimeout = _readTimeoutMs;
            _tcp.SendTimeout = _readTimeoutMs;

            // A single timeout budget covers both the TCP connect and the CONNECT request and
            // reply that follow.
            using var timeoutCts = new CancellationTokenSource(_connectTimeoutMs);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            await _tcp.ConnectAsync(_ip, _port, linkedCts.Token);
            _stream = _tcp.GetStream();

            // socket level keepalive
            _tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

            var packet = ZKTecoPacket.BuildConnect(_commKey);
            var response = await SendRawAsync(packet, linkedCts.Token);

            // A reply with the error command means the device refused the session, so the socket
            // is dropped and the client stays disconnected.
            if (response is null || response.Command == CmdAckError)
            {
                LastError = response is null ? "No response to CONNECT" : "CONNECT rejected";
                LastErrorAt = DateTime.UtcNow;
                ConsecutiveConnectionFailures++;
                await DisconnectInternalAsync();
                return false;
            }

            // The reply's reply id becomes the base for every later request.
            _sessionId = response.SessionId;
            _replyId = response.ReplyId;
            _connected = true;
            LastConnectionSuccessAt = DateTime.UtcNow;
            ConsecutiveConnectionFailures = 0;
            LastError = null;
            return true;
        }
        catch (OperationCanceledException)
        {
            LastError = $"Connect timeout ({_connectTimeoutMs}ms)";
            LastErrorAt = DateTime.UtcNow;
            ConsecutiveConnectionFailures++;
            await DisconnectInternalAsync();
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LastErrorAt = DateTime.UtcNow;
            ConsecutiveConnectionFailures++;
            await DisconnectInternalAsync();
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        // The goodbye packet is only sent on a live session, and it gets its own read-timeout
        // budget because there is no caller token.
        if (_connected && _stream is not null)
        {
            try
            {
                var packet = ZKTecoPacket.BuildDisconnect();
                using var cts = new CancellationTokenSource(_readTimeoutMs);
                await SendRawAsync(packet, cts.Token);
            }
            catch
            {
                // ignore disconnect send failures
            }
        }

        await DisconnectInternalAsync();
    }

    private async Task DisconnectInternalAsync()
    {
        // The flag is cleared before disposal, so IsConnected is already false while the stream is
        // being torn down.
        _connected = false;
        if (_stream is not null)
        {
            try { await _stream.DisposeAsync(); } catch { }
        }
        if (_tcp is not null)
        {
            try { _tcp.Dispose(); } catch { }
        }
        _stream = null;
        _tcp = null;
    }

    public async Task<List<AttendanceLog>> ReadAllLogsAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        // An empty list is returned both when nothing is logged and on every failure; only
        // LastError and ConsecutiveReadFailures tell these cases apart.
        if (!IsConnected) return [];

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var packet = ZKTecoPacket.BuildReadLog(machineNumber);
            var responseResult = await SendRawAsync(packet, cts.Token);

            if (responseResult is null || responseResult.Command == CmdAckError)
            {
                ConsecutiveReadFailures++;
                LastError = responseResult is null ? "No response to READ_LOG" : "READ_LOG error";
                LastErrorAt = DateTime.UtcNow;
                // Only a missing reply ends the session; an error reply leaves it usable for later
                // calls.
                if (responseResult is null) await InvalidateSessionAsync();
                return [];
            }

            // The whole log buffer is expected in a single reply's data, which ParseAttendanceLogs
            // splits into fixed 18-byte records.
            var logs = ParseAttendanceLogs(responseResult.Data, _ip, _port);
            LastSuccessfulReadAt = DateTime.UtcNow;
            ConsecutiveReadFailures = 0;
            LastError = null;
            return logs;
        }
        catch (OperationCanceledException)
        {
            ConsecutiveReadFailures++;
            LastError = $"ReadAllLogs timeout ({_readTimeoutMs}ms)";
            LastErrorAt = DateTime.UtcNow;
            await InvalidateSessionAsync();
            return [];
        }
        catch (Exception ex)
        {
            ConsecutiveReadFailures++;
            LastError = ex.Message;
            LastErrorAt = DateTime.UtcNow;
            await InvalidateSessionAsync();
            return [];
        }
    }

    public async IAsyncEnumerable<AttendanceLog> WatchEventsAsync(int machineNumber = 1, int eventMask = 0xFFFF, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!IsConnected) yield break;

        byte[] packet = ZKTecoPacket.BuildRegEvent(machineNumber, eventMask);
        // This timeout covers only the registration request; each event wait below gets a fresh
        // timeout of its own.
        using var watchdog = new CancellationTokenSource(_readTimeoutMs);
        ZKTecoPacketResult? response = await SendRawAsync(packet, watchdog.Token);

        if (response is null || response.Command == CmdAckError)
        {
            LastError = "REG_EVENT failed";
            LastErrorAt = DateTime.UtcNow;
            yield break;
        }

        while (!ct.IsCancellationRequested && IsConnected)
        {
            ZKTecoPacketResult? evt;
            // Each wait is bounded by the read timeout. A timeout without caller cancellation
            // keeps listening as long as the session is still marked connected. The wait holds the
            // lock a request holds from its write to its reply, so no other call's reply is read
            // here; another call runs between two waits.
            using var readCts = new CancellationTokenSource(_readTimeoutMs);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, readCts.Token);
            try
            {
                await _requestLock.WaitAsync(linked.Token);
                try { evt = await ReceivePacketAsync(linked.Token); }
                finally { _requestLock.Release(); }
            }
            catch (OperationCanceledException)
            {
                if (ct.IsCancellationRequested) yield break;
                LastError = "Event listen timeout — checking connection";
                LastErrorAt = DateTime.UtcNow;
                if (!IsConnected) yield break;
                // Continue listening; the socket will throw if truly dead
                continue;
            }

            // A null packet means the peer closed the stream, the reply was too short, or it
            // failed parsing, and any of these ends the enumeration.
            if (evt is null) break;
            // Packets shorter than 12 bytes cannot hold an event record, so they are skipped and
            // listening goes on.
            if (evt.Data.Length < 12) continue;

            AttendanceLog? log = ParseAttendanceEvent(evt.Data, _ip, _port);
            if (log is null) continue;
            yield return log;
        }
    }

    public async Task<int> GetLogCountAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        // The 8-byte payload is the machine number followed by a parameter selector, both
        // little-endian int32; this method asks for selector 6.
        byte[] payload = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(payload, machineNumber);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan()[4..], 6);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var pkt = ZKTecoPacket.Build(CmdGetDeviceParamValue, payload);
            var r = await SendRawAsync(pkt, cts.Token);
            // -1 stands for "unknown" and covers a missing reply or one with fewer than 4 data
            // bytes; otherwise the first 4 bytes are read as the count.
            if (r is null || r.Data.Length < 4) return -1;
            return BinaryPrimitives.ReadInt32LittleEndian(r.Data);
        }
        catch
        {
            // Any exception, including caller cancellation, marks the session as invalid.
            await InvalidateSessionAsync();
            return -1;
        }
    }

    public async Task<int> GetUserCountAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        byte[] payload = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(payload, machineNumber);
        // Same request shape as GetLogCountAsync, but with parameter selector 2.
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan()[4..], 2);

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var pkt = ZKTecoPacket.Build(CmdGetDeviceParamValue, payload);
            var r = await SendRawAsync(pkt, cts.Token);
            if (r is null || r.Data.Length < 4) return -1;
            return BinaryPrimitives.ReadInt32LittleEndian(r.Data);
        }
        catch
        {
            await InvalidateSessionAsync();
            return -1;
        }
    }

    public async Task<string?> GetFirmwareVersionAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var pkt = ZKTecoPacket.BuildGetFirmwareVersion(machineNumber);
            var r = await SendRawAsync(pkt, cts.Token);
            if (r is null || r.Data.Length == 0) return null;
            // The reply is decoded as ASCII and trailing NUL padding is stripped. Errors give null
            // without touching LastError or the session state.
            return System.Text.Encoding.ASCII.GetString(r.Data).TrimEnd('\0');
        }
        catch { return null; }
    }

    public async Task<string?> GetSerialNumberAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var pkt = ZKTecoPacket.BuildGetSerial(machineNumber);
            var r = await SendRawAsync(pkt, cts.Token);
            if (r is null || r.Data.Length == 0) return null;
            return System.Text.Encoding.ASCII.GetString(r.Data).TrimEnd('\0');
        }
        catch { return null; }
    }

    public async Task<string?> GetDeviceMACAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var pkt = ZKTecoPacket.BuildGetMAC(machineNumber);
            var r = await SendRawAsync(pkt, cts.Token);
            if (r is null || r.Data.Length == 0) return null;
            // Only the first 6 bytes are formatted, e.g. 0A 1B 2C 3D 4E 5F gives
            // "0A:1B:2C:3D:4E:5F"; a shorter reply gives a shorter string.
            return BitConverter.ToString(r.Data.Take(6).ToArray()).Replace("-", ":");
        }
        catch { return null; }
    }

    public async Task<string?> GetPlatformAsync(int machineNumber = 1, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_readTimeoutMs);
            var pkt = ZKTecoPacket.BuildGetPlatform(machineNumber);
            var r = await SendRawAsync(pkt, cts.Token);
            if (r is null || r.Data.Length == 0) return null;
            return System.Text.Encoding.ASCII.GetString(r.Data).TrimEnd('\0');
        }
        catch { return null; }
    }

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        // The serial read is used as a liveness probe; GetSerialNumberAsync swallows errors, so
        // any failure shows up here as null.
        var serial = await GetSerialNumberAsync(1, ct);
        if (serial != null)
        {
            LastConnectionSuccessAt = DateTime.UtcNow;
            return true;
        }
        LastError = "TestConnection: GetSerialNumber returned null";
        LastErrorAt = DateTime.UtcNow;
        await InvalidateSessionAsync();
        return false;
    }

    public async Task<ZKTecoPacketResult?> SendCommandAsync(byte[] packet, CancellationToken ct)
    {
        // The caller's packet is sent through the same lock, and its bytes 12 to 15 are
        // overwritten with the next reply id.
        return await SendRawAsync(packet, ct);
    }

    private async Task<ZKTecoPacketResult?> SendRawAsync(byte[] packet, CancellationToken ct)
    {
        // Returns null instead of throwing when there is no stream.
        if (_stream is null) return null;

        await _requestLock.WaitAsync(ct);
        try
        {
            // The id is stamped in place into the caller's buffer, so a packet must be at least 16
            // bytes. Example: after a CONNECT reply with id 5, the next send writes 6.
            _replyId++;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), _replyId);
            _logger?.LogSend(_ip, _port, packet);
            await _stream.WriteAsync(packet, ct);
            // The read happens inside the lock, so the reply that follows is matched to this
            // write.
            return await ReceivePacketAsync(ct);
        }
        finally
        {
            _requestLock.Release();
        }
    }

    private async Task<ZKTecoPacketResult?> ReceivePacketAsync(CancellationToken ct)
    {
        if (_stream is null) return null;
        // Read exactly the packet header to determine total length
        var header = await ReadExactAsync(HeaderSize, ct);
        if (header is null) return null;

        // The length field counts the header too. Example: a value of 40 leads to a second read of
        // 24 data bytes; a value of 16 means a header-only packet.
        ushort totalLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4));
        // A length smaller than the header cannot be framed, so the packet is treated as no reply.
        if (totalLength < HeaderSize) return null;

        int dataLength = totalLength - HeaderSize;
        byte[] rawPacket;
        if (dataLength > 0)
        {
            var dataPart = await ReadExactAsync(dataLength, ct);
            if (dataPart is null) return null;
            rawPacket = new byte[totalLength];
            header.CopyTo(rawPacket, 0);
            dataPart.CopyTo(rawPacket, HeaderSize);
        }
        else
        {
            rawPacket = header;
        }

        _logger?.LogReceive(_ip, _port, rawPacket);
        return ZKTecoPacket.Parse(rawPacket, _strictChecksum);
    }

    private async Task<byte[]?> ReadExactAsync(int count, CancellationToken ct)
    {
        if (_stream is null) return null;
        var buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = await _stream.ReadAsync(buffer.AsMemory(offset, count - offset), ct);
            // A zero-byte read means the peer closed the connection, so a partial packet is
            // dropped and null is returned.
            if (read == 0) return null;
            offset += read;
        }
        return buffer;
    }

    private List<AttendanceLog> ParseAttendanceLogs(byte[] data, string deviceIp, int devicePort)
    {
        var logs = new List<AttendanceLog>();
        int offset = 0;

        // Each pass needs one whole 18-byte record from the current offset. When a record throws,
        // the catch moves forward one byte to try to resynchronise, and counts the failure.
        while (offset + 18 <= data.Length)
        {
            try
            {
                int personnelCode = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));
                int sensorNo = data[offset + 5];
                int punchType = data[offset + 6];
                int year = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 7));
                int month = data[offset + 9];
                int day = data[offset + 10];
                int hour = data[offset + 11];
                int minute = data[offset + 12];
                int second = data[offset + 13];
                int workCode = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 14));

                // The offset advances before the date is checked, so a record rejected below is
                // skipped whole.
                offset += 18;

                // Only the year, month and day ranges are checked here; hour, minute, second and
                // combinations such as 31 February are left to the normalizer.
                if (year < 2000 || year > 2099 || month < 1 || month > 12 || day < 1 || day > 31)
                {
                    ParseFailureCount++;
                    _logger?.LogError(_ip, _port, $"Invalid date: {year}-{month}-{day} {hour}:{minute}:{second} at offset {offset}", null);
                    continue;
                }

                DateTime punchTime = _deviceTimeNormalizer.NormalizeToUtc(year, month, day, hour, minute, second);

                logs.Add(new AttendanceLog
                {
                    DeviceIp = deviceIp,
                    DevicePort = devicePort,
                    PersonnelCode = personnelCode.ToString(),
                    PunchTime = punchTime,
                    PunchType = punchType == 0 ? "in" : "out",
                    VerifyMode = MapVerifyMode(sensorNo),
                    WorkCode = workCode
                });
            }
            catch (Exception ex)
            {
                ParseFailureCount++;
                // Up to 32 bytes from the failing offset are logged as hex, and fewer near the end
                // of the buffer.
                int hexLen = Math.Min(32, data.Length - offset);
                var rawBytes = data[offset..(offset + hexLen)];
                _logger?.LogError(_ip, _port, $"Parse failure at offset {offset}: {ex.Message} | raw hex: {Convert.ToHexString(rawBytes)}", null);
                offset++;
            }
        }

        return logs;
    }

    private AttendanceLog? ParseAttendanceEvent(byte[] data, string deviceIp, int devicePort)
    {
        // The 12-byte minimum covers everything up to the minute; the second and work code are
        // optional.
        if (data.Length < 12) return null;

        try
        {
            int personnelCode = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(0));
            int sensorNo = data[4];
            int punchType = data[5];
            int year = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));
            int month = data[8];
            int day = data[9];
            int hour = data[10];
            int minute = data[11];
            // A 12-byte event has no seconds byte, so the second defaults to 0.
            int second = data.Length > 12 ? data[12] : 0;
            // The work code spans bytes 13 to 16, so it is read only when there are at least 17
            // bytes and is 0 otherwise.
            int workCode = data.Length > 16 ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(13)) : 0;

            // Only the year is range-checked here, and a bad month or day is left to make the
            // normalizer throw, which the catch turns into null.
            if (year < 2000 || year > 2099) return null;

            DateTime punchTime = _deviceTimeNormalizer.NormalizeToUtc(year, month, day, hour, minute, second);

            return new AttendanceLog
            {
                DeviceIp = deviceIp,
                DevicePort = devicePort,
                PersonnelCode = personnelCode.ToString(),
                PunchTime = punchTime,
                PunchType = punchType == 0 ? "in" : "out",
                VerifyMode = MapVerifyMode(sensorNo),
                WorkCode = workCode
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only clears the session flag; the socket stays open until the next ConnectAsync or
    /// disconnect call disposes it.
    /// </summary>
    private async Task InvalidateSessionAsync()
    {
        _connected = false;
    }

    /// <summary>
    /// Sensor numbers without a mapping fall back to "mode_" plus the number, e.g. 7 becomes
    /// "mode_7".
    /// </summary>
    private static string MapVerifyMode(int mode) => mode switch
    {
        0 => "password",
        1 => "fingerprint",
        2 => "card",
        3 => "fingerprint_password",
        15 => "face",
        25 => "face_card",
        _ => $"mode_{mode}"
    };

    public async ValueTask DisposeAsync()
    {
        // Disposal closes the socket without sending the disconnect packet; use DisconnectAsync
        // first for a graceful goodbye.
        await DisconnectInternalAsync();
        _requestLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
