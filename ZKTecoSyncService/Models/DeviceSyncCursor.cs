namespace ZKTecoSyncService.Models;

/// <summary>
/// Tracks the last successfully processed attendance record per device,
/// so the service remembers where it left off after a restart.
///
/// Primary key: DevicePort (matches <see cref="Models.DeviceConfig.Port"/>)
/// </summary>
public class DeviceSyncCursor
{
    /// <summary>Primary key. Matches <see cref="Models.DeviceConfig.Port"/>.</summary>
    public int DevicePort { get; set; }

    /// <summary>Device IP address for cross-reference.</summary>
    public string DeviceIp { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp of the last successfully uploaded punch record.
    /// Records older than or equal to this are skipped (already processed).
    /// </summary>
    public DateTime? LastSeenTimestamp { get; set; }

    /// <summary>
    /// Hash of the last uploaded record's content.
    /// Used as a secondary dedup check — same personnel code + timestamp
    /// always produces the same hash, preventing duplicates if timestamp
    /// is ambiguous (e.g. device time is off by seconds).
    /// </summary>
    public string? LastRecordHash { get; set; }

    /// <summary>
    /// When was the last successful full log pull?
    /// </summary>
    public DateTime? LastSuccessfulPullAt { get; set; }

    /// <summary>
    /// When did we last successfully send a real-time event?
    /// </summary>
    public DateTime? LastSuccessfulEventAt { get; set; }

    /// <summary>
    /// When was the last successful upload to backend?
    /// </summary>
    public DateTime? LastSuccessfulUploadAt { get; set; }

    /// <summary>
    /// Total records processed for this device.
    /// </summary>
    public long TotalPulls { get; set; }

    /// <summary>
    /// Total real-time events processed.
    /// </summary>
    public long TotalEvents { get; set; }

    /// <summary>
    /// Total records successfully uploaded to logging backend.
    /// </summary>
    public long TotalUploaded { get; set; }
}
