/*
 * Client for a remote HTTP API that supplies the device list and receives attendance batches,
 * heartbeats and per-device sync state. The constructor configures the given HttpClient with a
 * bearer token and a 60-second timeout. Each call builds its URL from the trimmed base URL plus an
 * endpoint path. Request bodies are serialized with System.Text.Json and responses parsed with
 * Newtonsoft.Json. No method lets an exception escape: each returns false, an empty list, null or
 * a failed SyncResult, or only writes the message to the console.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Services;

public class LaravelApiService
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _devicesEndpoint;
    private readonly string _syncEndpoint;

    public LaravelApiService(HttpClient httpClient, string apiToken, string baseUrl, string devicesEndpoint = "/api/v1/devices", string syncEndpoint = "/api/v1/sync")
    {
        _httpClient = httpClient;
        // TrimEnd removes trailing slashes, so a base ending in "/" joined with "/api/v1/sync"
        // keeps a single slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _devicesEndpoint = devicesEndpoint;
        _syncEndpoint = syncEndpoint;
        
        // This changes the passed client itself, so the header and timeout apply to every request
        // made through it. HttpClient accepts a Timeout change only before its first request, and
        // throws InvalidOperationException after that.
        _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiToken}");
        _httpClient.Timeout = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Prüft ob die ERP-API erreichbar ist
    /// </summary>
    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            // Any 2xx reply from the device list endpoint counts as available, while a non-2xx
            // status, a timeout or a network error yields false.
            var response = await _httpClient.GetAsync($"{_baseUrl}{_devicesEndpoint}");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lädt Geräteliste vom ERP
    /// </summary>
    public async Task<List<DeviceConfig>> GetDevicesAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync($"{_baseUrl}{_devicesEndpoint}");
            // A non-2xx status throws here and lands in the catch, so an empty result means either
            // no devices or a failed call.
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            var statusResponse = JsonConvert.DeserializeObject<DeviceStatusResponse>(content);
            return statusResponse?.Devices ?? new List<DeviceConfig>();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error getting devices: {ex.Message}");
            return new List<DeviceConfig>();
        }
    }

    /// <summary>
    /// Sendet Batch von Anwesenheitsdaten mit ACK-Support
    /// </summary>
    public async Task<SyncResult> SendBatchLogsAsync(List<AttendanceLog> logs, string batchId = null!)
    {
        try
        {
            // Callers that pass no id get a new GUID in hyphenated form, which is returned in the
            // result.
            batchId ??= Guid.NewGuid().ToString("D");
            
            // The top-level device block describes only the first log's device, while each record
            // also carries its own IP and port. An empty list makes First throw, and the catch
            // below reports that as a transient failure.
            var payload = new
            {
                batch_id = batchId,
                device = new
                {
                    ip = logs.First().DeviceIp,
                    port = logs.First().DevicePort
                },
                records = logs.Select(log => new
                {
                    device_ip = log.DeviceIp,
                    device_port = log.DevicePort,
                    personnel_code = log.PersonnelCode,
                    punch_time = log.PunchTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    punch_type = log.PunchType,
                    verify_mode = log.VerifyMode,
                    work_code = log.WorkCode
                }).ToList()
            };

            var response = await _httpClient.PostAsJsonAsync($"{_baseUrl}{_syncEndpoint}/batch", payload);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                
                // Differentiate transient vs permanent failures
                var httpStatus = (int)response.StatusCode;
                // The 503 check is already covered by >= 500. A timeout (408) or rate limit (429)
                // passes; other 4xx codes count as permanent, so a retry would get the same answer.
                var isTransient = httpStatus >= 500 || httpStatus == 408 || httpStatus == 429 || httpStatus == 503;
                Console.WriteLine($"Batch HTTP error {httpStatus}: {errorContent} (transient={isTransient})");
                
                // The raw response body goes into ErrorMessage, so the caller gets the server's
                // text alongside IsTransient; for example, a 502 reply is marked transient.
                return new SyncResult
                {
                    Success = false,
                    BatchId = batchId,
                    ErrorMessage = $"HTTP {httpStatus}: {errorContent}",
                    Ack = false,
                    IsTransient = isTransient
                };
            }

            var content = await response.Content.ReadAsStringAsync();
            var syncResponse = JsonConvert.DeserializeObject<SyncResult>(content);

            // Validate ACK
            if (syncResponse == null)
                syncResponse = new SyncResult { Success = true };

            // When IsValidAck fails, the server's object is returned as parsed, without this
            // method setting BatchId or Total.
            if (!syncResponse.IsValidAck)
            {
                Console.WriteLine($"Invalid ACK from server: ack={syncResponse.Ack}, success={syncResponse.Success}");
                return syncResponse;
            }

            // The rebuilt result uses this side's batchId and the log count for Total. The import,
            // skip, duplicate and rejection figures come from the server.
            return new SyncResult
            {
                Success = true,
                BatchId = batchId,
                Imported = syncResponse.Imported,
                Skipped = syncResponse.Skipped,
                Duplicates = syncResponse.Duplicates,
                Total = logs.Count,
                Ack = true,
                RejectedRecords = syncResponse.RejectedRecords
            };
        }
        catch (Exception ex)
        {
            // Any exception ends here, including a timeout cancelling the request, a JSON parse
            // error or an empty list. BatchId is left unset on this result.
            Console.WriteLine($"Error sending batch: {ex.Message}");
            // Network errors are transient
            return new SyncResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                Ack = false,
                IsTransient = true
            };
        }
    }

    /// <summary>
    /// Sendet Heartbeat mit vollem Telemetrie-Payload
    /// </summary>
    public async Task SendHeartbeatAsync(DeviceStatus status)
    {
        try
        {
            // The field names are already snake case, matching the batch payload's naming.
            var payload = new
            {
                device_ip = status.DeviceIp,
                device_port = status.DevicePort,
                device_serial = status.DeviceSerial,
                status = status.Status,
                firmware_version = status.FirmwareVersion,
                user_count = status.UserCount,
                log_count = status.LogCount,
                buffer_count = status.BufferCount,
                oldest_buffered_at = status.OldestBufferedAt,
                dropped_records = status.DroppedRecords,
                dead_letter_count = status.DeadLetterCount,
                stale_buffer_count = status.StaleBufferCount,
                last_error = status.LastError,
                last_successful_sync = status.LastSuccessfulSync,
                last_punch_time = status.LastPunchTime,
                last_successful_read_at = status.LastSuccessfulReadAt,
                last_successful_read_punch_time = status.LastSuccessfulReadPunchTime,
                read_success_count = status.ReadSuccessCount,
                read_failure_count = status.ReadFailureCount,
                consecutive_read_failures = status.ConsecutiveReadFailures,
                last_read_error = status.LastReadError,
                last_read_error_at = status.LastReadErrorAt,
                connection_attempts = status.ConnectionAttempts,
                successful_connections = status.SuccessfulConnections,
                failed_connections = status.FailedConnections,
                reconnect_count = status.ReconnectCount,
                last_successful_connection = status.LastSuccessfulConnection,
                last_connection_failure = status.LastConnectionFailure
            };

            // The response status is not checked, and only exceptions are written to the console.
            await _httpClient.PostAsJsonAsync($"{_baseUrl}{_syncEndpoint}/heartbeat", payload);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error sending heartbeat: {ex.Message}");
        }
    }

    /// <summary>
    /// Holt letzten Sync-Zeitpunkt für ein Gerät
    /// </summary>
    public async Task<DateTime?> GetSyncStateAsync(int deviceId)
    {
        try
        {
            var response = await _httpClient.GetAsync($"{_baseUrl}{_syncEndpoint}/state/{deviceId}");
            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync();
            // Newtonsoft returns the nested "state" value as a JSON object, whose text is parsed a
            // second time to reach last_read_time.
            var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(content);
            
            if (result != null && result.TryGetValue("state", out var state))
            {
                if (state != null)
                {
                    var stateObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(state.ToString() ?? "{}");
                    if (stateObj != null && stateObj.TryGetValue("last_read_time", out var lastRead))
                    {
                        // A non-2xx status, a missing or null key, or a date that cannot be parsed
                        // all give null.
                        if (lastRead != null)
                            return DateTime.Parse(lastRead.ToString()!);
                    }
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Aktualisiert Sync-Status für ein Gerät
    /// </summary>
    public async Task UpdateSyncStateAsync(int deviceId, DateTime lastReadTime, int logCount)
    {
        try
        {
            var payload = new
            {
                last_read_time = lastReadTime.ToString("yyyy-MM-dd HH:mm:ss"),
                log_count = logCount
            };

            // The PUT response is not checked, and only exceptions are reported.
            await _httpClient.PutAsJsonAsync($"{_baseUrl}{_syncEndpoint}/state/{deviceId}", payload);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error updating sync state: {ex.Message}");
        }
    }
}
