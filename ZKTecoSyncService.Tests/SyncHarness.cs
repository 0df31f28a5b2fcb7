using System.Net;
using AttendanceApiStandIn;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using TerminalStandIn;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// The service's sync side built as Program builds it, against both stand-ins on free ports: a
/// terminal with stored punches, the attendance API with a devices file naming that terminal, and
/// the buffer and cursor services on one SQLite file in a temp folder.
/// </summary>
public sealed class SyncHarness : IAsyncDisposable
{
    public const string Token = "test-token";

    /// <summary>Three punches in the device's local time, one of them an "out", one with a work code.</summary>
    public static readonly Punch[] StoredPunches =
    [
        new(1001, new DateTime(2026, 12, 1, 8, 0, 5), 0),
        new(1002, new DateTime(2026, 12, 1, 8, 2, 40), 0, WorkCode: 7),
        new(1001, new DateTime(2026, 12, 1, 17, 1, 12), 1),
    ];

    private readonly List<IDisposable> _disposables = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("zk_sync_").FullName;
    public Terminal Terminal { get; }
    public AttendanceApi Api { get; private set; }
    public OfflineBufferService Buffer { get; }
    public DeviceCursorService Cursors { get; }
    public string DbPath => Path.Combine(Dir, "offline_buffer.db");
    public string DevicesFile => Path.Combine(Dir, "devices.json");
    public string HeartbeatKey => $"127.0.0.1:{Terminal.Port}";

    private SyncHarness(IEnumerable<string>? knownCodes, Punch[] punches)
    {
        Terminal = NewTerminal("127.0.0.1", punches);
        Api = new AttendanceApi(DevicesFile, Token, knownCodes);
        Buffer = new OfflineBufferService(DbPath, 10000);
        Cursors = new DeviceCursorService(DbPath);
        WriteDevices(Device(Terminal));
    }

    public static async Task<SyncHarness> StartAsync(IEnumerable<string>? knownCodes = null, Punch[]? punches = null)
    {
        var harness = new SyncHarness(knownCodes, punches ?? StoredPunches);
        await harness.Api.StartAsync("http://127.0.0.1:0");
        return harness;
    }

    public Terminal NewTerminal(string ip, params Punch[] punches)
    {
        var terminal = new Terminal(IPAddress.Parse(ip), 0, 0, punches) { Serial = $"SN{ip}" };
        terminal.Start();
        _disposables.Add(terminal);
        return terminal;
    }

    public static DeviceConfig Device(Terminal terminal, int id = 1) => new()
    {
        Id = id,
        Ip = terminal.EndPoint.Address.ToString(),
        Port = terminal.Port,
        Name = $"terminal {id}",
        Model = "stand-in"
    };

    public void WriteDevices(params DeviceConfig[] devices) =>
        File.WriteAllText(DevicesFile, JsonConvert.SerializeObject(devices));

    public async Task StopApiAsync() => await Api.DisposeAsync();

    /// <summary>Starts a fresh API (nothing imported yet) on the given address.</summary>
    public async Task RestartApiAsync(string url)
    {
        Api = new AttendanceApi(DevicesFile, Token);
        await Api.StartAsync(url);
    }

    public LaravelApiService ApiService(string token = Token) => new(new HttpClient(), token, Api.Url);

    public DeviceConnectionService Service(int pollingSeconds = 1, bool pilotMode = false, string[]? pilotIps = null) =>
        new(ApiService(), Buffer, NullLogger<DeviceConnectionService>.Instance,
            new FileLogger(Path.Combine(Dir, "zkteco_sync.log")), new ProtocolLogger(Dir), Cursors,
            new DeviceTimeNormalizer("Local"), pollingSeconds, connectTimeoutMs: 5000, readTimeoutMs: 5000,
            pilotMode: pilotMode, pilotDeviceIps: pilotIps);

    public DeviceConnection Connection(LaravelApiService apiService, int pollingSeconds = 1) =>
        new(Device(Terminal), apiService, Buffer, NullLogger.Instance, new FileLogger(Path.Combine(Dir, "zkteco_sync.log")),
            new ProtocolLogger(Dir), Cursors, new DeviceTimeNormalizer("Local"), pollingSeconds, 3, 10000, 5000, 5000, 5);

    /// <summary>(personnel code, status) of each buffered row, oldest first.</summary>
    public List<(string Pin, string Status)> Rows() =>
        Query("SELECT personnel_code, status FROM buffered_punches ORDER BY id");

    /// <summary>(personnel code, rejection reason) of each dead-letter row, oldest first.</summary>
    public List<(string Pin, string Reason)> DeadLetters() =>
        Query("SELECT personnel_code, rejection_reason FROM dead_letter_punches ORDER BY id");

    /// <summary>Runs one statement on the buffer file and returns its first value.</summary>
    public object? Sql(string sql) => Sql(DbPath, sql);

    public static object? Sql(string dbPath, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={dbPath}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    private List<(string, string)> Query(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DbPath}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var rows = new List<(string, string)>();
        while (reader.Read())
            rows.Add((reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1)));
        return rows;
    }

    /// <summary>Runs a DeviceConnectionService for the length of a test.</summary>
    public static async Task RunAsync(DeviceConnectionService service, Func<Task> whileRunning)
    {
        await service.StartAsync(CancellationToken.None);
        try { await whileRunning(); }
        finally { await service.StopAsync(); }
    }

    /// <summary>Runs a DeviceConnection for the length of a test.</summary>
    public static async Task RunAsync(DeviceConnection connection, Func<Task> whileRunning)
    {
        var run = connection.StartAsync(CancellationToken.None);
        try { await whileRunning(); }
        finally
        {
            connection.Stop();
            // A stop during the error backoff ends the run with a cancellation.
            try { await run; } catch (OperationCanceledException) { }
        }
    }

    public static async Task WaitUntil(Func<bool> condition, string what, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"Timed out after {seconds}s waiting for: {what}");
            await Task.Delay(200);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Api.DisposeAsync();
        foreach (var disposable in _disposables)
            disposable.Dispose();
        Buffer.Dispose();
        Cursors.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
