/*
 * Defines the JSON shape of a diagnostic snapshot: one root object holding a schema version, an
 * identifier and seven nested sections. The sections cover the device, the failure itself, the COM
 * session, read timing and counters, live-event correlation, connection state and the host
 * environment. System.Text.Json attributes pin each property to a snake_case name, so renaming a
 * C# property leaves the output unchanged but editing an attribute changes it. Every section and
 * string starts non-null, so a partly filled snapshot still serializes with all sections present
 * and empty strings rather than null. Nullable DateTime fields keep a timestamp that never
 * occurred distinct from a real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// Structured JSON payload captured when a full enumeration failure is detected.
/// </summary>
public sealed class FailureSnapshot
{
    /// <summary>
    /// Defaults to "1.0", so every snapshot carries a version for readers of the JSON even when
    /// nothing else sets it.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; set; } = "1.0";

    /// <summary>
    /// Empty until the producer assigns it; nothing in these classes generates an identifier.
    /// </summary>
    [JsonPropertyName("trap_id")]
    public string TrapId { get; set; } = "";

    [JsonPropertyName("device")]
    public DeviceInfo Device { get; set; } = new();

    [JsonPropertyName("failure")]
    public FailureInfo Failure { get; set; } = new();

    [JsonPropertyName("com_session")]
    public ComSessionInfo ComSession { get; set; } = new();

    [JsonPropertyName("read_diagnostics")]
    public ReadDiagnostics ReadDiagnostics { get; set; } = new();

    [JsonPropertyName("live_correlation")]
    public LiveCorrelation LiveCorrelation { get; set; } = new();

    [JsonPropertyName("production_state")]
    public ProductionState ProductionState { get; set; } = new();

    [JsonPropertyName("environment")]
    public EnvironmentInfo Environment { get; set; } = new();
}

public sealed class DeviceInfo
{
    [JsonPropertyName("ip")]
    public string Ip { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("firmware")]
    public string Firmware { get; set; } = "";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("serial")]
    public string Serial { get; set; } = "";

    [JsonPropertyName("mac")]
    public string Mac { get; set; } = "";

    /// <summary>
    /// Int properties such as this one and Port serialize as 0 when unset, which reads the same as
    /// a real zero.
    /// </summary>
    [JsonPropertyName("user_count")]
    public int UserCount { get; set; }

    [JsonPropertyName("device_state")]
    public string DeviceState { get; set; } = "";
}

public sealed class FailureInfo
{
    /// <summary>
    /// Non-nullable, so an unset value serializes as DateTime.MinValue rather than null.
    /// </summary>
    [JsonPropertyName("detected_at_utc")]
    public DateTime DetectedAtUtc { get; set; }

    [JsonPropertyName("get_log_count")]
    public int GetLogCount { get; set; }

    /// <summary>
    /// Each call is recorded as a bool result paired with the int from GetLastError taken for that
    /// call: ReadGeneral here, and the SsrFirst pair below.
    /// </summary>
    [JsonPropertyName("read_general_result")]
    public bool ReadGeneralResult { get; set; }

    [JsonPropertyName("read_general_get_last_error")]
    public int ReadGeneralGetLastError { get; set; }

    [JsonPropertyName("ssr_first_result")]
    public bool SsrFirstResult { get; set; }

    [JsonPropertyName("ssr_first_get_last_error")]
    public int SsrFirstGetLastError { get; set; }

    /// <summary>
    /// Stored as its own flag alongside the raw results, so readers of the JSON need not re-derive
    /// it from the result and error fields.
    /// </summary>
    [JsonPropertyName("is_enumeration_failure")]
    public bool IsEnumerationFailure { get; set; }

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

public sealed class ComSessionInfo
{
    /// <summary>
    /// Captured alongside ThreadId and ApartmentState, so a snapshot records which COM object and
    /// which thread the session used.
    /// </summary>
    [JsonPropertyName("com_hash_code")]
    public int ComHashCode { get; set; }

    [JsonPropertyName("com_instance_id")]
    public string ComInstanceId { get; set; } = "";

    [JsonPropertyName("thread_id")]
    public int ThreadId { get; set; }

    [JsonPropertyName("apartment_state")]
    public string ApartmentState { get; set; } = "";

    /// <summary>
    /// Elapsed times here and in ReadDiagnostics are whole milliseconds held in long.
    /// </summary>
    [JsonPropertyName("session_age_ms")]
    public long SessionAgeMs { get; set; }

    [JsonPropertyName("is_connected")]
    public bool IsConnected { get; set; }

    [JsonPropertyName("connection_state")]
    public string ConnectionState { get; set; } = "";

    [JsonPropertyName("event_listener_running")]
    public bool EventListenerRunning { get; set; }
}

/// <summary>
/// Read-path diagnostics: timing, success/failure counts, last successful read timestamp.
/// </summary>
public sealed class ReadDiagnostics
{
    [JsonPropertyName("read_duration_ms")]
    public long ReadDurationMs { get; set; }

    [JsonPropertyName("ssr_first_duration_ms")]
    public long SsrFirstDurationMs { get; set; }

    [JsonPropertyName("ssr_total_duration_ms")]
    public long SsrTotalDurationMs { get; set; }

    [JsonPropertyName("ssr_total_records")]
    public int SsrTotalRecords { get; set; }

    [JsonPropertyName("read_success_count")]
    public long ReadSuccessCount { get; set; }

    [JsonPropertyName("read_failure_count")]
    public long ReadFailureCount { get; set; }

    [JsonPropertyName("consecutive_read_failures")]
    public long ConsecutiveReadFailures { get; set; }

    [JsonPropertyName("last_read_error")]
    public string LastReadError { get; set; } = "";

    /// <summary>
    /// Nullable timestamps in this class stay null until assigned, so a read that never failed or
    /// never succeeded is told apart from one at a real time.
    /// </summary>
    [JsonPropertyName("last_read_error_at")]
    public DateTime? LastReadErrorAt { get; set; }

    [JsonPropertyName("last_read_success_at_utc")]
    public DateTime? LastReadSuccessAtUtc { get; set; }

    [JsonPropertyName("last_read_punch_time")]
    public DateTime? LastReadPunchTime { get; set; }

    [JsonPropertyName("parse_failure_count")]
    public long ParseFailureCount { get; set; }
}

/// <summary>
/// Correlation between live event callbacks and the polling read loop.
/// </summary>
public sealed class LiveCorrelation
{
    /// <summary>
    /// Mixes long totals with int counters such as LiveQueueDepth and TotalDroppedCapacityFull;
    /// changing a property's type affects only the C# side, not its JSON name.
    /// </summary>
    [JsonPropertyName("live_callback_total")]
    public long LiveCallbackTotal { get; set; }

    [JsonPropertyName("live_callback_last_timestamp")]
    public DateTime? LiveCallbackLastTimestamp { get; set; }

    [JsonPropertyName("live_queue_accepted")]
    public long LiveQueueAccepted { get; set; }

    [JsonPropertyName("live_queue_rejected")]
    public long LiveQueueRejected { get; set; }

    [JsonPropertyName("live_queue_depth")]
    public int LiveQueueDepth { get; set; }

    [JsonPropertyName("events_active")]
    public bool EventsActive { get; set; }

    [JsonPropertyName("consecutive_event_failures")]
    public int ConsecutiveEventFailures { get; set; }

    [JsonPropertyName("total_dropped_capacity_full")]
    public int TotalDroppedCapacityFull { get; set; }

    [JsonPropertyName("last_enroll_number")]
    public string LastEnrollNumber { get; set; } = "";

    [JsonPropertyName("last_event_received_at")]
    public DateTime? LastEventReceivedAt { get; set; }

    /// <summary>
    /// Kept as text rather than DateTime, so the device's own time string is stored as given with
    /// no conversion.
    /// </summary>
    [JsonPropertyName("last_event_device_time")]
    public string LastEventDeviceTime { get; set; } = "";
}

public sealed class ProductionState
{
    [JsonPropertyName("is_online")]
    public bool IsOnline { get; set; }

    [JsonPropertyName("retry_count")]
    public int RetryCount { get; set; }

    [JsonPropertyName("connection_attempts")]
    public long ConnectionAttempts { get; set; }

    [JsonPropertyName("successful_connections")]
    public long SuccessfulConnections { get; set; }

    [JsonPropertyName("failed_connections")]
    public long FailedConnections { get; set; }

    [JsonPropertyName("reconnect_count")]
    public long ReconnectCount { get; set; }

    [JsonPropertyName("last_successful_connection")]
    public DateTime? LastSuccessfulConnection { get; set; }

    [JsonPropertyName("last_connection_failure")]
    public DateTime? LastConnectionFailure { get; set; }

    [JsonPropertyName("last_successful_sync")]
    public DateTime? LastSuccessfulSync { get; set; }

    /// <summary>
    /// A string, unlike the DateTime? fields around it, so whatever format the producer writes
    /// passes through unchanged.
    /// </summary>
    [JsonPropertyName("last_punch_time")]
    public string LastPunchTime { get; set; } = "";

    /// <summary>
    /// Non-nullable like StateMachineLastTransitionUtc, so both serialize as DateTime.MinValue when
    /// never set.
    /// </summary>
    [JsonPropertyName("last_watchdog_check_utc")]
    public DateTime LastWatchdogCheckUtc { get; set; }

    [JsonPropertyName("initial_read_pending")]
    public bool InitialReadPending { get; set; }

    [JsonPropertyName("state_machine")]
    public string StateMachine { get; set; } = "";

    [JsonPropertyName("state_machine_last_transition_utc")]
    public DateTime StateMachineLastTransitionUtc { get; set; }
}

public sealed class EnvironmentInfo
{
    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = "";

    [JsonPropertyName("dotnet_version")]
    public string DotnetVersion { get; set; } = "";

    [JsonPropertyName("machine_name")]
    public string MachineName { get; set; } = "";

    [JsonPropertyName("process_id")]
    public int ProcessId { get; set; }

    /// <summary>
    /// Time this environment section was filled in, kept separate from FailureInfo.DetectedAtUtc.
    /// </summary>
    [JsonPropertyName("timestamp_utc")]
    public DateTime TimestampUtc { get; set; }
}
