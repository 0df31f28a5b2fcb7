/*
 * Carries one device's status snapshot as a flat payload for Newtonsoft.Json. Each property gets
 * its snake_case JSON key from its JsonProperty attribute, so renaming a C# property leaves the
 * wire name unchanged. Editing an attribute string changes the JSON that every reader of this
 * payload sees. The class holds no logic; callers fill it and then serialize it.
 */
using Newtonsoft.Json;

namespace ZKTecoSyncService.Models;

public class DeviceStatus
{
    [JsonProperty("device_ip")]
    public string DeviceIp { get; set; } = string.Empty;

    [JsonProperty("device_port")]
    public int DevicePort { get; set; }

    [JsonProperty("device_serial")]
    public string? DeviceSerial { get; set; }

    [JsonProperty("firmware_version")]
    public string? FirmwareVersion { get; set; }

    /// <summary>
    /// Nullable counts are written as JSON null when unset, under Newtonsoft's default null
    /// handling, so readers can tell an unset value from zero.
    /// </summary>
    [JsonProperty("user_count")]
    public int? UserCount { get; set; }

    [JsonProperty("log_count")]
    public int? LogCount { get; set; }

    [JsonProperty("max_log_capacity")]
    public int? MaxLogCapacity { get; set; }

    [JsonProperty("capacity_percentage")]
    public double? CapacityPercentage { get; set; }

    /// <summary>
    /// Every new instance starts as "online", so a serialized status reports online unless a caller
    /// overwrites it.
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; } = "online";

    /// <summary>
    /// This is a string, not the DeviceState enum. Inside this class the simple name DeviceState
    /// resolves to this property, so code here must qualify the enum, for example
    /// Models.DeviceState.Live.
    /// </summary>
    [JsonProperty("state")]
    public string? DeviceState { get; set; }

    [JsonProperty("parse_failure_count")]
    public long ParseFailureCount { get; set; }

    [JsonProperty("buffer_count")]
    public int BufferCount { get; set; }

    /// <summary>
    /// The timestamps in this class are plain strings, so nothing here parses them or checks their
    /// format.
    /// </summary>
    [JsonProperty("oldest_buffered_at")]
    public string? OldestBufferedAt { get; set; }

    [JsonProperty("dropped_records")]
    public int DroppedRecords { get; set; }

    [JsonProperty("dead_letter_count")]
    public int DeadLetterCount { get; set; }

    [JsonProperty("stale_buffer_count")]
    public int StaleBufferCount { get; set; }

    [JsonProperty("last_error")]
    public string? LastError { get; set; }

    [JsonProperty("last_successful_sync")]
    public string? LastSuccessfulSync { get; set; }

    [JsonProperty("last_punch_time")]
    public string? LastPunchTime { get; set; }

    [JsonProperty("last_successful_read_at")]
    public string? LastSuccessfulReadAt { get; set; }

    [JsonProperty("last_successful_read_punch_time")]
    public string? LastSuccessfulReadPunchTime { get; set; }

    [JsonProperty("read_success_count")]
    public long ReadSuccessCount { get; set; }

    [JsonProperty("read_failure_count")]
    public long ReadFailureCount { get; set; }

    [JsonProperty("consecutive_read_failures")]
    public long ConsecutiveReadFailures { get; set; }

    [JsonProperty("last_read_error")]
    public string? LastReadError { get; set; }

    [JsonProperty("last_read_error_at")]
    public string? LastReadErrorAt { get; set; }

    [JsonProperty("connection_attempts")]
    public long ConnectionAttempts { get; set; }

    [JsonProperty("successful_connections")]
    public long SuccessfulConnections { get; set; }

    [JsonProperty("failed_connections")]
    public long FailedConnections { get; set; }

    [JsonProperty("reconnect_count")]
    public long ReconnectCount { get; set; }

    [JsonProperty("last_successful_connection")]
    public string? LastSuccessfulConnection { get; set; }

    [JsonProperty("last_connection_failure")]
    public string? LastConnectionFailure { get; set; }

    [JsonProperty("overflow_enqueued")]
    public long OverflowEnqueued { get; set; }

    [JsonProperty("overflow_dropped")]
    public long OverflowDropped { get; set; }

    [JsonProperty("primary_write_count")]
    public long PrimaryWriteCount { get; set; }
}
