/*
 * Describes one diagnostic record as a tree of plain property bags. The root groups device
 * identity, the failing read calls, the COM session, read statistics, live-event correlation, the
 * sync loop's state and the host environment. Each property carries a System.Text.Json snake_case
 * name, so the JSON keeps those keys whatever the C# names are; Newtonsoft.Json ignores these
 * attributes. Strings default to empty and nested objects are created eagerly, so a freshly built
 * snapshot serializes with nulls only in its nullable DateTime fields. No member has behaviour, so
 * whoever fills the snapshot sets every value before serializing.
 */
using System.Text.Json.Serialization;

namespace ZKTecoSyncService.Models;

/// <summary>
/// Complete failure snapshot for the Reader Win32 fault isolation trap.
/// Captures all relevant state at the moment of failure detection for
/// offline vendor diagnosis and reproduction.
/// </summary>
public sealed class ReaderFailureSnapshot
{
    /// <summary>
    /// Written into every snapshot with "1.0" as its default, so a reader can tell layouts apart if
    /// the key set changes.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; set; } = "1.0";

    /// <summary>
    /// Empty by default, because no member here generates it; the code that builds the snapshot
    /// must assign it.
    /// </summary>
    [JsonPropertyName("trap_id")]
    public string TrapId { get; set; } = "";

    [JsonPropertyName("device")]
    public SnapshotDevice Device { get; set; } = new();

    [JsonPropertyName("failure")]
    public SnapshotFailure Failure { get; set; } = new();

    [JsonPropertyName("com_session")]
    public SnapshotComSession ComSession { get; set; } = new();

    [JsonPropertyName("read_diagnostics")]
    public SnapshotReadDiagnostics ReadDiagnostics { get; set; } = new();

    [JsonPropertyName("live_correlation")]
    public SnapshotLiveCorrelation LiveCorrelation { get; set; } = new();

    [JsonPropertyName("production_state")]
    public SnapshotProductionState ProductionState { get; set; } = new();

    [JsonPropertyName("environment")]
    public SnapshotEnvironment Environment { get; set; } = new();
}

/// <summary>
/// Port and UserCount default to zero and the strings to empty, so a zero or empty value cannot be
/// told apart from one that was never read.
/// </summary>
public sealed class SnapshotDevice
{
    [JsonPropertyName("ip")]
    public string Ip { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("user_count")]
    public int UserCount { get; set; }

    [JsonPropertyName("firmware")]
    public string Firmware { get; set; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("serial")]
    public string Serial { get; set; } = "";

    [JsonPropertyName("mac")]
    public string Mac { get; set; } = "";
}

/// <summary>
/// Pairs each read call's bool result with the last-error int captured for that call.
/// </summary>
public sealed class SnapshotFailure
{
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    /// <summary>
    /// Non-nullable, so it is DateTime.MinValue when unset. System.Text.Json writes no zone marker
    /// unless its Kind is Utc.
    /// </summary>
    [JsonPropertyName("detected_at_utc")]
    public DateTime DetectedAtUtc { get; set; }

    [JsonPropertyName("get_log_count")]
    public int GetLogCount { get; set; }

    [JsonPropertyName("read_general_result")]
    public bool ReadGeneralResult { get; set; }

    [JsonPropertyName("read_general_get_last_error")]
    public int ReadGeneralGetLastError { get; set; }

    [JsonPropertyName("ssr_first_result")]
    public bool SsrFirstResult { get; set; }

    [JsonPropertyName("ssr_first_get_last_error")]
    public int SsrFirstGetLastError { get; set; }

    /// <summary>
    /// Set independently by the caller; nothing here derives it from the results above.
    /// </summary>
    [JsonPropertyName("is_enumeration_failure")]
    public bool IsEnumerationFailure { get; set; }
}

/// <summary>
/// Session details are flattened to strings and ints so the JSON does not depend on live COM
/// objects.
/// </summary>
public sealed class SnapshotComSession
{
    [JsonPropertyName("apartment_state")]
    public string ApartmentState { get; set; } = "";

    [JsonPropertyName("connection_state")]
    public string ConnectionState { get; set; } = "";

    [JsonPropertyName("com_instance_id")]
    public string ComInstanceId { get; set; } = "";

    [JsonPropertyName("com_hash_code")]
    public int ComHashCode { get; set; }

    [JsonPropertyName("thread_id")]
    public int ThreadId { get; set; }

    /// <summary>
    /// A long because int milliseconds overflow after about 24.8 days (2,147,483,647 ms).
    /// </summary>
    [JsonPropertyName("session_age_ms")]
    public long SessionAgeMs { get; set; }

    [JsonPropertyName("is_connected")]
    public bool IsConnected { get; set; }

    [JsonPropertyName("event_listener_running")]
    public bool EventListenerRunning { get; set; }

    [JsonPropertyName("session_start_utc")]
    public DateTime SessionStartUtc { get; set; }
}

/// <summary>
/// Durations are milliseconds held as longs; the nullable timestamps serialize as JSON null while
/// left unset.
/// </summary>
public sealed class SnapshotReadDiagnostics
{
    [JsonPropertyName("read_duration_ms")]
    public long ReadDurationMs { get; set; }

    [JsonPropertyName("ssr_first_duration_ms")]
    public long SsrFirstDurationMs { get; set; }

    [JsonPropertyName("last_read_success_at_utc")]
    public DateTime? LastReadSuccessAtUtc { get; set; }

    [JsonPropertyName("last_read_punch_time")]
    public DateTime? LastReadPunchTime { get; set; }

    [JsonPropertyName("read_success_count")]
    public long ReadSuccessCount { get; set; }

    [JsonPropertyName("read_failure_count")]
    public long ReadFailureCount { get; set; }

    /// <summary>
    /// Separate from the running totals above, so it can be zero while ReadFailureCount is large.
    /// </summary>
    [JsonPropertyName("consecutive_read_failures")]
    public long ConsecutiveReadFailures { get; set; }

    [JsonPropertyName("last_read_error")]
    public string LastReadError { get; set; } = "";

    [JsonPropertyName("last_read_error_at")]
    public DateTime? LastReadErrorAt { get; set; }

    [JsonPropertyName("parse_failure_count")]
    public long ParseFailureCount { get; set; }
}

public sealed class SnapshotLiveCorrelation
{
    [JsonPropertyName("last_event_received_at")]
    public DateTime? LastEventReceivedAt { get; set; }

    [JsonPropertyName("last_enroll_number")]
    public string LastEnrollNumber { get; set; } = "";

    /// <summary>
    /// Kept as the raw string supplied, so no parsing or time-zone conversion is applied to the
    /// device's clock value.
    /// </summary>
    [JsonPropertyName("last_event_device_time")]
    public string LastEventDeviceTime { get; set; } = "";

    [JsonPropertyName("events_active")]
    public bool EventsActive { get; set; }

    /// <summary>
    /// These counters are ints, unlike the long counters in the read diagnostics.
    /// </summary>
    [JsonPropertyName("consecutive_event_failures")]
    public int ConsecutiveEventFailures { get; set; }

    [JsonPropertyName("total_dropped_capacity_full")]
    public int TotalDroppedCapacityFull { get; set; }
}

public sealed class SnapshotProductionState
{
    [JsonPropertyName("is_online")]
    public bool IsOnline { get; set; }

    [JsonPropertyName("reconnect_count")]
    public long ReconnectCount { get; set; }

    [JsonPropertyName("last_successful_connection")]
    public DateTime? LastSuccessfulConnection { get; set; }

    [JsonPropertyName("last_successful_sync")]
    public DateTime? LastSuccessfulSync { get; set; }

    [JsonPropertyName("initial_read_pending")]
    public bool InitialReadPending { get; set; }

    /// <summary>
    /// Held as text rather than DateTime, so any formatting comes from whoever fills it.
    /// </summary>
    [JsonPropertyName("last_punch_time")]
    public string LastPunchTime { get; set; } = "";

    /// <summary>
    /// Kept as text, so the snapshot does not depend on any state type's numeric values.
    /// </summary>
    [JsonPropertyName("state_machine")]
    public string StateMachine { get; set; } = "";
}

public sealed class SnapshotEnvironment
{
    /// <summary>
    /// Separate from Failure.DetectedAtUtc, so the gap between detection and capture stays visible.
    /// </summary>
    [JsonPropertyName("timestamp_utc")]
    public DateTime TimestampUtc { get; set; }

    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = "";

    [JsonPropertyName("dotnet_version")]
    public string DotnetVersion { get; set; } = "";

    [JsonPropertyName("machine_name")]
    public string MachineName { get; set; } = "";

    [JsonPropertyName("process_id")]
    public int ProcessId { get; set; }
}
