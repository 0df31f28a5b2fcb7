/*
 * Holds the ZKTeco protocol's command codes, reply codes, start marker and header length as
 * compile-time ushort or int constants.
 */
namespace ZKTecoSyncService.Protocol;

public static class ZKTecoCommands
{
    public const ushort CmdConnect = 1000;
    public const ushort CmdDisconnect = 1001;
    public const ushort CmdEnable = 1002;
    public const ushort CmdDevStatus = 1006;
    public const ushort CmdReadLog = 1100;
    public const ushort CmdGetFwVer = 1101;
    public const ushort CmdGetSerial = 1102;
    public const ushort CmdGetMac = 1103;
    public const ushort CmdGetPlatform = 1104;
    public const ushort CmdGetTime = 2001;
    public const ushort CmdSetTime = 2002;
    public const ushort CmdRegEvent = 5001;
    public const ushort CmdReadRTLog = 1105;
    public const ushort CmdGetRTLog = 1106;
    public const ushort CmdReadNewGLogData = 1107;
    public const ushort CmdReadTimeGLogData = 1108;

    /// <summary>
    /// Reply codes reuse command values: 2001 is both ReplyError and CmdGetTime, and 2002 is both
    /// ReplyData and CmdSetTime. A code's meaning therefore depends on whether it is being sent or
    /// received.
    /// </summary>
    public const ushort ReplyOk = 2000;
    public const ushort ReplyError = 2001;
    public const ushort ReplyData = 2002;

    public const ushort StartCode = 0x50AC;
    public const int HeaderSize = 16;
}
