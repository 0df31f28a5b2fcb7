namespace ZKTecoSyncService.Models;

/// <summary>
/// One punch read from a terminal, tagged with the device's port and IP.
/// </summary>
public class AttendanceLog
{
    /// <summary>
    /// This is the same port value that DeviceSyncCursor uses as its key.
    /// </summary>
    public int DevicePort { get; set; }
    public string DeviceIp { get; set; } = string.Empty;
    public string PersonnelCode { get; set; } = string.Empty;
    public DateTime PunchTime { get; set; }
    /// <summary>in = punch-in, out = punch-out. Defaults to "in".</summary>
    public string PunchType { get; set; } = "in";
    /// <summary>Verification mode as provided by the device (fingerprint/face/password/card). Null when unknown.</summary>
    public string? VerifyMode { get; set; }
    /// <summary>Work code or punch state as provided by the device.</summary>
    public int WorkCode { get; set; }
}
