using System.Buffers.Binary;

namespace ZKTecoSyncService.Protocol;

/// <summary>
/// ZKTeco TCP Protocol Constants.
/// 
/// PACKET FORMAT:
/// ┌──────────────┬──────────────┬──────────────┬──────────────┬──────────────┬──────────────┬──────────────┐
/// │ Signature    │ Command      │ Length       │ Checksum     │ SessionID    │ ReplyID      │ Data         │
/// │ 2 (0x50AC)   │ 2            │ 2            │ 2            │ 4            │ 4            │ N bytes      │
/// └──────────────┴──────────────┴──────────────┴──────────────┴──────────────┴──────────────┴──────────────┘
/// 
/// Length is the total packet length (header + data).
/// The factory methods below send SessionID=0 and ReplyID=0.
/// </summary>
public static class ZKTecoPacket
{
    // ---- Packet Structure ----
    public const int HeaderSize = 16;

    /// <summary>
    /// Build and Parse compute the checksum from Signature, not ResponseSignature, so a response
    /// signature that diverged would still be checked against this value.
    /// </summary>
    private const ushort Signature = 0x50AC;
    /// <summary>
    /// Parse accepts only this value in the first two bytes, so replies must carry the same
    /// signature as requests.
    /// </summary>
    private const ushort ResponseSignature = Signature;

    // Command codes
    public const ushort CMD_CONNECT = 1000;
    public const ushort CMD_EXIT = 1001;
    public const ushort CMD_ENABLEDEVICE = 1002;
    public const ushort CMD_READ_LOG = 1100;  // Triggers device to stream log records
    public const ushort CMD_REG_EVENT = 5001; // Subscribe to real-time events
    public const ushort CMD_GETDEVICESTATUS = 1006;
    public const ushort CMD_GET_TIME = 2001;
    public const ushort CMD_GET_SERIAL_NUMBER = 1102;
    public const ushort CMD_GET_FIRMWARE_VERSION = 1101;
    public const ushort CMD_GET_MAC = 1103;

    // Additional debug commands for device state probing
    public const ushort CMD_GET_PLATFORM = 1104;             // Get device platform/firmware build
    public const ushort CMD_READ_RTLOG = 1105;               // Read real-time/live logs
    public const ushort CMD_GET_RTLOG = 1106;                // Get real-time log data
    public const ushort CMD_READ_NEWGLOG = 1107;             // Read new generic logs
    public const ushort CMD_READ_TIMEGLOG = 1108;            // Read time-specific generic logs

    /// <summary>
    /// Builds a ZKTeco packet: 16-byte header followed by the data.
    /// </summary>
    public static byte[] Build(ushort command, byte[]? data, uint sessionId = 0, uint replyId = 0)
    {
        // A null payload becomes an empty array, giving a header-only packet of exactly 16 bytes.
        data ??= [];

        // The cast wraps silently: a payload over 65519 bytes yields a length field smaller than
        // the array actually needed.
        var length = (ushort)(HeaderSize + data.Length);
        // The 32-bit session and reply IDs are XORed whole and then truncated, so only their low
        // 16 bits affect the checksum. Example: 0x50AC ^ 1000 ^ 16 with zero IDs gives 0x5354.
        var checksum = (ushort)(Signature ^ command ^ length ^ sessionId ^ replyId);

        // The array is sized from the already truncated length, so the header length and the
        // buffer size always agree.
        var packet = new byte[length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(0, 2), Signature);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2, 2), command);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4, 2), length);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6, 2), checksum);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8, 4), sessionId);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12, 4), replyId);
        // Data starts right after the 16-byte header at offset 16.
        data.CopyTo(packet, HeaderSize);

        return packet;
    }

    /// <summary>
    /// Parses a ZKTeco response packet.
    ///
    /// `strictChecksum` (default true): require the header checksum to validate
    /// the standard formula `Signature ^ command ^ length ^ sessionId ^ replyId`.
    /// When disabled, a checksum mismatch is reported through ChecksumValid
    /// instead of rejecting the packet.
    /// </summary>
    public static ZKTecoPacketResult? Parse(byte[] raw, bool strictChecksum = true)
    {
        // Anything shorter than a full header is rejected before any field is read.
        if (raw.Length < HeaderSize)
            return null;

        var sig = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(0, 2));
        // A wrong signature means a foreign or misaligned stream, so it is rejected even when
        // checksum checking is lenient.
        if (sig != ResponseSignature)  // 0x50AC
            return null;

        var command = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(2, 2));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(4, 2));
        var checksum = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(6, 2));
        var sessionId = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(8, 4));
        var replyId = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(12, 4));

        // Verify checksum
        var expected = (ushort)(Signature ^ command ^ length ^ sessionId ^ replyId);
        // Computed in every case so that lenient parsing can still report the mismatch through
        // ChecksumValid.
        var checksumOk = checksum == expected;
        if (!checksumOk && strictChecksum)
            return null;

        // A buffer shorter than its stated length (a partial read) is malformed like the cases
        // above. Bytes past the stated length are dropped.
        if (length > raw.Length)
            return null;

        byte[] data = length > HeaderSize
            ? raw[HeaderSize..length]
            : [];

        // Propagate checksumOk so lenient readers can still process the packet
        // while the caller's state machine sees the integrity signal.
        return new ZKTecoPacketResult(
            Command: command,
            Length: length,
            Checksum: checksum,
            SessionId: sessionId,
            ReplyId: replyId,
            Data: data)
        {
            ChecksumValid = checksumOk
        };
    }

    // ---- Convenience factory methods ----

    /// <summary>
    /// CONNECT command - first packet in session negotiation.
    /// Sent with SessionID=0, ReplyID=0.
    /// Optionally includes CommKey for password-protected connections.
    /// </summary>
    public static byte[] BuildConnect(int commKey = 0)
    {
        // Zero or a negative key means no password, and CONNECT is sent with no payload.
        if (commKey <= 0)
            return Build(CMD_CONNECT, null, 0, 0);

        // BitConverter uses host byte order, which is little-endian on usual platforms and matches
        // the header encoding.
        var data = BitConverter.GetBytes(commKey);
        return Build(CMD_CONNECT, data, 0, 0);
    }

    /// <summary>
    /// CMD_EXIT command.
    /// </summary>
    public static byte[] BuildDisconnect() => Build(CMD_EXIT, null, 0, 0);

    /// <summary>
    /// ENABLE_DEVICE: Enables or disables the device.
    /// </summary>
    public static byte[] BuildEnableDevice(int machineNumber, bool enable)
    {
        var data = new byte[8];
        // The order is enable flag first and machine number second, the reverse of the other
        // commands.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(0, 4), enable ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4, 4), machineNumber);
        return Build(CMD_ENABLEDEVICE, data, 0, 0);
    }

    /// <summary>
    /// CMD_READ_LOG (1100): Read attendance records from the buffer.
    /// </summary>
    public static byte[] BuildReadLog(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_READ_LOG, data, 0, 0);
    }

    /// <summary>
    /// CMD_REG_EVENT (5001): Subscribe to real-time events.
    /// </summary>
    public static byte[] BuildRegEvent(int machineNumber, int eventMask)
    {
        var data = new byte[8];
        // The order is machine number first and event mask second, each a 4-byte little-endian
        // value.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(0, 4), machineNumber);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4, 4), eventMask);
        return Build(CMD_REG_EVENT, data, 0, 0);
    }

    /// <summary>
    /// CMD_GETDEVICESTATUS (1006): Query device status.
    /// </summary>
    public static byte[] BuildGetDeviceStatus(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GETDEVICESTATUS, data, 0, 0);
    }

    /// <summary>
    /// CMD_GET_TIME (2001): Query device clock time.
    /// </summary>
    public static byte[] BuildGetTime(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GET_TIME, data, 0, 0);
    }

    /// <summary>
    /// CMD_GET_SERIAL_NUMBER (1102): Query device serial number.
    /// </summary>
    public static byte[] BuildGetSerial(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GET_SERIAL_NUMBER, data, 0, 0);
    }

    /// <summary>
    /// CMD_GET_FIRMWARE_VERSION (1101): Query device firmware version.
    /// </summary>
    public static byte[] BuildGetFirmwareVersion(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GET_FIRMWARE_VERSION, data, 0, 0);
    }

    /// <summary>
    /// CMD_GET_MAC (1103): Query device MAC address.
    /// </summary>
    public static byte[] BuildGetMAC(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GET_MAC, data, 0, 0);
    }

    /// <summary>
    /// CMD_GET_PLATFORM (1104): Query device platform/firmware build info.
    /// </summary>
    public static byte[] BuildGetPlatform(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GET_PLATFORM, data, 0, 0);
    }

    /// <summary>
    /// CMD_READ_RTLOG (1105): Read real-time/live attendance logs.
    /// </summary>
    public static byte[] BuildReadRTLog(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_READ_RTLOG, data, 0, 0);
    }

    /// <summary>
    /// CMD_GET_RTLOG (1106): Get real-time log data.
    /// </summary>
    public static byte[] BuildGetRTLog(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_GET_RTLOG, data, 0, 0);
    }

    /// <summary>
    /// CMD_READ_NEWGLOG (1107): Read new generic log data.
    /// </summary>
    public static byte[] BuildReadNewGLogData(int machineNumber)
    {
        var data = BitConverter.GetBytes(machineNumber);
        return Build(CMD_READ_NEWGLOG, data, 0, 0);
    }

    /// <summary>
    /// CMD_READ_TIMEGLOG (1108): Read generic logs with time range.
    /// </summary>
    /// <param name="machineNumber">Device number</param>
    /// <param name="from">Start time</param>
    /// <param name="to">End time</param>
    public static byte[] BuildReadTimeGLogData(int machineNumber, DateTime from, DateTime to)
    {
        var data = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(0, 4), machineNumber);
        // The seconds are measured against the Unix epoch without converting the Kind, so local
        // and UTC inputs give different values. The int cast wraps past the year 2038.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4, 4), (int)(from - DateTime.UnixEpoch).TotalSeconds);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8, 4), (int)(to - DateTime.UnixEpoch).TotalSeconds);
        return Build(CMD_READ_TIMEGLOG, data, 0, 0);
    }
}

/// <summary>
/// Parsed ZKTeco response packet.
///
/// `ChecksumValid` is false when the packet parsed cleanly but the header checksum
/// did not match (only possible when parsing with strictChecksum disabled).
/// </summary>
public record ZKTecoPacketResult(
    ushort Command,
    ushort Length,
    ushort Checksum,
    uint SessionId,
    uint ReplyId,
    byte[] Data)
{
    /// <summary>
    /// True when the packet's header checksum matched the standard formula.
    /// Defaults to true.
    /// </summary>
    public bool ChecksumValid { get; init; } = true;
}
