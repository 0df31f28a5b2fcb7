// STAND-IN for the attendance web API that Services/LaravelApiService.cs calls, which can't be had
// here. It answers exactly those calls, at the service's default paths, with a bearer token check:
// the device list (read from a JSON file on every request), batch upload with acknowledgement,
// heartbeats and the per-device sync state. What it took stays readable for tests.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace AttendanceApiStandIn;

/// <summary>
/// One punch the API imported.
/// </summary>
public sealed record ImportedPunch(string DeviceIp, int DevicePort, string PersonnelCode, DateTime PunchTime, string PunchType, int WorkCode);

/// <summary>
/// The API as a small web app. A record is rejected when its personnel code is not known (when a
/// list of known codes is given) or its punch time does not parse; one already held (device,
/// personnel code, punch time, type, work code) counts as a duplicate.
/// </summary>
public sealed class AttendanceApi : IAsyncDisposable
{
    private readonly string _devicesFile;
    private readonly string _token;
    private readonly HashSet<string>? _knownCodes;
    private readonly List<ImportedPunch> _imported = new();
    private int _duplicateCount;
    private WebApplication? _app;

    /// <summary>The latest heartbeat of each terminal, keyed "ip:port".</summary>
    public ConcurrentDictionary<string, JsonObject> Heartbeats { get; } = new();
    /// <summary>The sync state last PUT for each device id.</summary>
    public ConcurrentDictionary<int, JsonObject> SyncStates { get; } = new();
    /// <summary>Receives one line for each import, rejection and heartbeat.</summary>
    public Action<string>? Log { get; set; }

    public AttendanceApi(string devicesFile, string token, IEnumerable<string>? knownCodes = null)
    {
        _devicesFile = devicesFile;
        _token = token;
        _knownCodes = knownCodes?.ToHashSet();
    }

    public IReadOnlyList<ImportedPunch> Imported
    {
        get { lock (_imported) return _imported.ToList(); }
    }

    /// <summary>How many records arrived that it already held.</summary>
    public int DuplicateCount => _duplicateCount;

    /// <summary>Every rejected record: its personnel code and the reason.</summary>
    public ConcurrentQueue<(string PersonnelCode, string Reason)> Rejected { get; } = new();

    /// <summary>The address it listens on, with the port it was given when 0 was asked for.</summary>
    public string Url => _app!.Urls.First();

    public async Task StartAsync(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        _app = builder.Build();

        _app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {_token}")
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        _app.MapGet("/api/v1/devices", () => new JsonObject
        {
            ["success"] = true,
            ["devices"] = JsonNode.Parse(File.ReadAllText(_devicesFile))
        });
        _app.MapPost("/api/v1/sync/batch", (JsonObject batch) => Import(batch));
        _app.MapPost("/api/v1/sync/heartbeat", (JsonObject heartbeat) =>
        {
            Heartbeats[$"{heartbeat["device_ip"]}:{heartbeat["device_port"]}"] = heartbeat;
            Log?.Invoke($"HEARTBEAT {heartbeat["device_ip"]}:{heartbeat["device_port"]} status={heartbeat["status"]} " +
                $"serial={heartbeat["device_serial"]} firmware={heartbeat["firmware_version"]} users={heartbeat["user_count"]} " +
                $"logs={heartbeat["log_count"]} buffer={heartbeat["buffer_count"]} dead_letter={heartbeat["dead_letter_count"]} " +
                $"reads={heartbeat["read_success_count"]}/{heartbeat["read_failure_count"]} " +
                $"connections={heartbeat["successful_connections"]}/{heartbeat["connection_attempts"]} error={heartbeat["last_error"]}");
            return Results.Ok(new JsonObject { ["success"] = true });
        });
        _app.MapGet("/api/v1/sync/state/{id:int}", (int id) =>
            new JsonObject { ["state"] = SyncStates.TryGetValue(id, out var state) ? state.DeepClone() : null });
        _app.MapPut("/api/v1/sync/state/{id:int}", (int id, JsonObject state) =>
        {
            SyncStates[id] = state;
            return Results.Ok(new JsonObject { ["success"] = true });
        });

        await _app.StartAsync();
    }

    /// <summary>
    /// Takes one batch as LaravelApiService.SendBatchLogsAsync sends it. All taken: success and
    /// ack with the counts; any rejected: ack false with the rejected records' batch positions.
    /// </summary>
    private JsonObject Import(JsonObject batch)
    {
        var records = batch["records"]?.AsArray() ?? [];
        var batchId = (string?)batch["batch_id"];
        var rejected = new JsonArray();
        int imported = 0, duplicates = 0;

        for (var index = 0; index < records.Count; index++)
        {
            var record = records[index]!.AsObject();
            var code = (string?)record["personnel_code"] ?? "";
            string? reason = null;
            if (_knownCodes is not null && !_knownCodes.Contains(code))
                reason = "unknown_personnel_code";
            else if (!DateTime.TryParse((string?)record["punch_time"], CultureInfo.InvariantCulture,
                         DateTimeStyles.AdjustToUniversal, out var punchTime))
                reason = "invalid_datetime";
            else
            {
                var punch = new ImportedPunch((string?)record["device_ip"] ?? "", (int?)record["device_port"] ?? 0,
                    code, punchTime, (string?)record["punch_type"] ?? "", (int?)record["work_code"] ?? 0);
                lock (_imported)
                {
                    if (_imported.Contains(punch))
                    {
                        duplicates++;
                        _duplicateCount++;
                        continue;
                    }
                    _imported.Add(punch);
                }
                imported++;
                Log?.Invoke($"IMPORTED {punch.DeviceIp}:{punch.DevicePort} pin={code} time={punchTime:yyyy-MM-ddTHH:mm:ssZ} {punch.PunchType} batch={batchId}");
                continue;
            }

            rejected.Add(new JsonObject { ["index"] = index, ["reason"] = reason, ["personnel_code"] = code });
            Rejected.Enqueue((code, reason));
            Log?.Invoke($"REJECTED pin={code} time={record["punch_time"]} reason={reason} batch={batchId}");
        }

        var reply = new JsonObject
        {
            ["success"] = true,
            ["ack"] = rejected.Count == 0,
            ["batch_id"] = batchId,
            ["imported"] = imported,
            ["duplicates"] = duplicates,
            ["skipped"] = rejected.Count,
            ["total"] = records.Count
        };
        if (rejected.Count > 0)
            reply["rejected_records"] = rejected;
        return reply;
    }

    /// <summary>Completes once the app is told to stop, for example by Ctrl+C.</summary>
    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}
