/*
 * Exercises the service's remaining calls against a terminal on a free loopback port and the
 * attendance API, mostly through SyncHarness, which builds the buffer, cursor and connection
 * objects on one SQLite file in a temp folder. The reader-failure tests switch the terminal to
 * empty reads. They then check the snapshot file and the protocol's failure counters. The
 * executable tests launch the built service as a child process, configured through environment
 * variables, and read its log folder and standard output. The other classes call
 * DeviceConnection's recoveries, ZKTecoProtocol, ZKTecoClient and OfflineBufferService directly
 * and assert on the counts and states they return.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using TerminalStandIn;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// The reader-failure snapshot, through a running DeviceConnection.
/// </summary>
public class ReaderFailureTests
{
    [Fact]
    public async Task EmptyRead_WritesSnapshotAndLogsFailure_ThenReadsRecover()
    {
        await using var h = await SyncHarness.StartAsync();
        // Snapshots go under the application base directory, not the harness temp folder, so files
        // from earlier runs can already be there.
        var snapshots = Path.Combine(AppContext.BaseDirectory, "failure_snapshots");
        var pattern = $"reader_failure_snapshot_127_0_0_1_*.json";
        // Records the snapshot files that already exist so that only the file this run writes is
        // picked up; if the folder is absent, the set is empty.
        var before = Directory.Exists(snapshots) ? Directory.GetFiles(snapshots, pattern).ToHashSet() : [];
        var log = Path.Combine(h.Dir, "zkteco_sync.log");
        // From here the terminal returns no records to a read while still reporting its stored
        // punches, which the connection counts as a reader failure.
        h.Terminal.EmptyRead = true;

        await SyncHarness.RunAsync(h.Connection(h.ApiService()), async () =>
        {
            // After the first new snapshot appears, empty reads are switched off. The next cycles
            // must then import all three stored punches, which shows the connection kept running
            // after the failure.
            await SyncHarness.WaitUntil(() => Directory.Exists(snapshots) && Directory.GetFiles(snapshots, pattern).Any(f => !before.Contains(f)), "snapshot file");
            h.Terminal.EmptyRead = false;
            await SyncHarness.WaitUntil(() => h.Api.Imported.Count == 3, "reads back");
        });

        // Single also asserts that this run wrote exactly one new snapshot; deleting it keeps the
        // shared folder from filling up across runs.
        var file = Directory.GetFiles(snapshots, pattern).Single(f => !before.Contains(f));
        var snapshot = System.Text.Json.JsonSerializer.Deserialize<ReaderFailureSnapshot>(File.ReadAllText(file))!;
        File.Delete(file);
        // The snapshot's device section must match what the terminal reports: its serial,
        // firmware, platform and MAC, and a user count of 2.
        Assert.Equal((h.Terminal.Serial, h.Terminal.Firmware, h.Terminal.Platform, "02:00:00:00:43:70", 2),
            (snapshot.Device.Serial, snapshot.Device.Firmware, snapshot.Device.Platform, snapshot.Device.Mac, snapshot.Device.UserCount));
        // GetLogCount was 3 when the read came back empty, so the snapshot shows a failure with
        // records present.
        Assert.Equal(3, snapshot.Failure.GetLogCount);
        Assert.True(snapshot.ComSession.IsConnected);
        // The log line carries the snapshot's TrapId, which ties the log entry to this snapshot
        // file.
        Assert.Contains($"[READER_ENUMERATION_FAILURE] TRAP={snapshot.TrapId}", File.ReadAllText(log));
    }

    [Fact]
    public void EmptyRead_CountsAsAFailedRead_AndKeepsTheSession()
    {
        // EmptyRead is set before Start, so the very first read already comes back empty.
        using var terminal = new Terminal(IPAddress.Loopback, 0, 0, SyncHarness.StoredPunches) { EmptyRead = true };
        terminal.Start();
        using var protocol = new ZKTecoProtocol("127.0.0.1", terminal.Port);
        Assert.True(protocol.Connect());

        // The empty read yields an empty list rather than an exception.
        Assert.Empty(protocol.ReadAllLogs());

        // LastError starts with the failure conditions: records counted, general read reported
        // success, SSR read not done first.
        Assert.StartsWith("GetLogCount>0 AND ReadGeneralLogData=TRUE AND SSR_FIRST=FALSE", protocol.LastError);
        // One empty read counts as one consecutive failure, and since no read has succeeded,
        // LastSuccessfulReadAt stays null.
        Assert.Equal((1, null), (protocol.ConsecutiveReadFailures, protocol.LastSuccessfulReadAt));
        // The failed read leaves the session connected.
        Assert.True(protocol.IsConnected);
    }
}

/// <summary>
/// The built service executable: its log files and its self-restart, which ends the process and so
/// can't run in-process.
/// </summary>
public class ServiceExecutableTests
{
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ZKTecoSyncService.exe" : "ZKTecoSyncService");

    /// <summary>
    /// Starts the executable with the given settings, collecting what it and any process it starts
    /// print; afterwards stops the API (so no new generation gets past its start) and ends them all.
    /// </summary>
    private static async Task RunServiceAsync(SyncHarness h, Dictionary<string, string> settings, Func<Process, ConcurrentQueue<string>, Task> whileRunning)
    {
        var start = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        // A double underscore in an environment variable name maps to a nested configuration key,
        // so this sets LaravelApi:BaseUrl to the harness API.
        start.Environment["LaravelApi__BaseUrl"] = h.Api.Url;
        start.Environment["LaravelApi__ApiToken"] = SyncHarness.Token;
        // A one-second polling interval keeps the service's cycles short enough for the waits
        // below.
        start.Environment["SyncSettings__PollingIntervalSeconds"] = "1";
        foreach (var (key, value) in settings)
            start.Environment[key] = value;
        var output = new ConcurrentQueue<string>();
        using var service = Process.Start(start)!;
        // A null Data marks the end of the stream, so it is not queued. The handler is attached
        // before BeginOutputReadLine so no early line is missed.
        service.OutputDataReceived += (_, e) => { if (e.Data is not null) output.Enqueue(e.Data); };
        service.BeginOutputReadLine();
        try
        {
            await whileRunning(service, output);
        }
        finally
        {
            await h.StopApiAsync();
            // The pause comes before the process list is taken.
            await Task.Delay(3000);
            // Every process with this file name whose main module is this build's executable is
            // killed with its process tree, which also ends a restarted generation.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Where(p => p.MainModule?.FileName == Exe))
                p.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Service_WritesCategoryAndProtocolLogs()
    {
        await using var h = await SyncHarness.StartAsync();
        var logs = Path.Combine(AppContext.BaseDirectory, "logs");
        // Removing the old log folder makes every assertion read only files that this run wrote.
        if (Directory.Exists(logs)) Directory.Delete(logs, true);

        // ProtocolLogging turns on the protocol_*.log files. The wait ends once RegEvent(65535) is
        // logged for this terminal's port, by which point the other log lines checked below should
        // have been written.
        await RunServiceAsync(h, new() { ["ProtocolLogging"] = "true" }, (_, _) =>
            SyncHarness.WaitUntil(() => Directory.Exists(logs) && Directory.GetFiles(logs, "protocol_*.log").Any(
                f => File.ReadAllText(f).Contains($"[127.0.0.1:{h.Terminal.Port}] RegEvent(65535) registered")), "protocol log"));

        // The SyncWorker category log must contain the startup line with version 1.6.0.
        Assert.Contains("ZKTeco Sync Service v1.6.0 starting", File.ReadAllText(Path.Combine(logs, "zkteco_ZKTecoSyncService_SyncWorker.log")));
        Assert.Contains($"127.0.0.1:{h.Terminal.Port}] [CONNECT_SUCCESS]", File.ReadAllText(Path.Combine(logs, "zkteco_ZKTecoSyncService_Services_DeviceConnectionService.log")));
        // The terminal's own operation log, as DeviceConnection.LogEvent writes it.
        var operations = File.ReadAllText(Path.Combine(logs, "zkteco_sync.log"));
        foreach (var step in new[] { "[CONNECT_SUCCESS]", "[EVENTS_ENABLED]", "[READ_ALL_LOGS_SUCCESS] count=3 inserted", "CatchingUp → Live" })
            Assert.Contains($"[{{127.0.0.1:{h.Terminal.Port}}}] ", operations.Split('\n').First(l => l.Contains(step)));
    }

    [Fact]
    public async Task Service_RestartsItselfAfterFailedConnects()
    {
        await using var h = await SyncHarness.StartAsync();
        // Binding port 0 gets a free port, and stopping the listener straight away leaves nothing
        // listening there, so every connect to it fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The devices file now names only the dead port, replacing the harness terminal.
        h.WriteDevices(new DeviceConfig { Id = 9, Ip = "127.0.0.1", Port = deadPort });

        // With a threshold of 2, the service restarts itself after two failed connects.
        await RunServiceAsync(h, new() { ["SyncSettings__AutoRestartThreshold"] = "2" }, async (service, output) =>
        {
            // Up to 60 s is allowed for the failed connects and the exit; the first process must
            // end with exit code 1.
            await SyncHarness.WaitUntil(() => service.HasExited, "first process exits", 60);
            Assert.Equal(1, service.ExitCode);
            // The AUTO_RESTART decision for the dead port appears on the first process's standard
            // output.
            Assert.Contains(output, l => l.Contains($"127.0.0.1:{deadPort}] [AUTO_RESTART]"));
            // The new process writes to the same output and starts from the beginning.
            await SyncHarness.WaitUntil(() => output.Count(l => l.Contains("v1.6.0 starting")) >= 2, "restarted process starts");
        });
    }
}

/// <summary>
/// DeviceConnection's recoveries on a running connection: true when the terminal's records are
/// read again, false with a logged reason otherwise.
/// </summary>
public class RecoveryCallTests
{
    [Fact]
    public async Task RecoverE1AndE2_ReadAgain_OrFailWithAReason()
    {
        await using var h = await SyncHarness.StartAsync();
        // A 60 s polling interval keeps a scheduled read from running at the same time as the
        // recovery calls below.
        var connection = h.Connection(h.ApiService(), pollingSeconds: 60);

        // Before StartAsync there is no protocol instance, so RecoverE1 returns false and logs "No
        // protocol instance".
        Assert.False(await connection.RecoverE1Async());
        await SyncHarness.RunAsync(connection, async () =>
        {
            // The first heartbeat means the first cycle has finished and a connected protocol
            // exists.
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey(h.HeartbeatKey), "first cycle done");
            Assert.True(await connection.RecoverE1Async());
            Assert.True(await connection.RecoverE2Async());
            // Once the terminal is disposed, RecoverE2's reconnect fails and it returns false with
            // "Connect_Net returned false".
            h.Terminal.Dispose();
            Assert.False(await connection.RecoverE2Async());
        });

        // All four outcomes are read back from the connection's shared operation log.
        var log = File.ReadAllText(Path.Combine(h.Dir, "zkteco_sync.log"));
        Assert.Contains("[RECOVER_E1] No protocol instance", log);
        Assert.Contains("[RECOVER_E1] Result: connected=True read=3 ssr_ok=True", log);
        Assert.Contains("[RECOVER_E2] Result: connected=True read=3 ssr_ok=True", log);
        Assert.Contains("[RECOVER_E2] Connect failed: Connect_Net returned false", log);
    }
}

/// <summary>
/// ZKTecoProtocol's TestConnection, EnableDevice and CleanLogData through the SDK stand-in.
/// </summary>
public class ProtocolCallTests
{
    [Fact]
    public void TestConnection_EnableDevice_CleanLogData()
    {
        using var terminal = new Terminal(IPAddress.Loopback, 0, 0, SyncHarness.StoredPunches);
        var told = new ConcurrentQueue<string>();
        // Collects the terminal's own log lines so the test can check which commands reached it.
        terminal.Log = told.Enqueue;
        terminal.Start();
        using var protocol = new ZKTecoProtocol("127.0.0.1", terminal.Port);
        // Before Connect, both calls return false instead of throwing.
        Assert.False(protocol.TestConnection(), "tested without a connection");
        Assert.False(protocol.CleanLogData(), "cleared without a connection");
        Assert.True(protocol.Connect());

        Assert.True(protocol.TestConnection());
        protocol.EnableDevice();
        // CleanLogData empties the terminal's punches; this is checked both on the terminal and
        // through GetLogCount.
        Assert.True(protocol.CleanLogData());

        Assert.Contains(told, line => line.EndsWith("ENABLEDEVICE on"));
        Assert.Empty(terminal.Punches);
        Assert.Equal(0, protocol.GetLogCount());
    }
}

/// <summary>
/// ZKTecoClient's calls that the --test tool does not make.
/// </summary>
public class ClientCallTests
{
    [Fact]
    public async Task Counts_Platform_TestConnection_SendCommand_AndWatchEvents()
    {
        using var terminal = new Terminal(IPAddress.Loopback, 0, 0, SyncHarness.StoredPunches);
        var told = new ConcurrentQueue<string>();
        terminal.Log = told.Enqueue;
        terminal.Start();
        // A 2 s read timeout bounds each awaited reply.
        await using var client = new ZKTecoClient("127.0.0.1", terminal.Port, readTimeoutMs: 2000);
        Assert.True(await client.ConnectAsync());

        // The terminal reports two users, as it also does in the heartbeat and snapshot tests.
        Assert.Equal(2, await client.GetUserCountAsync());
        Assert.Equal(terminal.Platform, await client.GetPlatformAsync());
        Assert.True(await client.TestConnectionAsync());
        // The command is built and sent raw; the reply is a data reply whose data starts with a
        // little-endian Int32 of 0.
        var reply = await client.SendCommandAsync(ZKTecoPacket.BuildReadRTLog(1), CancellationToken.None);
        Assert.Equal(ZKTecoCommands.ReplyData, reply!.Command);
        Assert.Equal(0, BinaryPrimitives.ReadInt32LittleEndian(reply.Data));

        // The 15 s cancellation ends the watch, so a missed event fails the test instead of
        // hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Returns the first event the async stream yields, or null if the stream ends without one.
        var watch = Task.Run(async () =>
        {
            await foreach (var log in client.WatchEventsAsync(ct: cts.Token))
                return log;
            return null;
        });
        // The test waits until the terminal has logged REG_EVENT, so the punch cannot happen
        // before events are registered.
        await SyncHarness.WaitUntil(() => told.Any(l => l.Contains("REG_EVENT")), "events registered");
        // A call made while the watch listens gets its own reply.
        using var callCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // A command sent while the watch is listening must still get its own data reply within 5
        // s.
        Assert.Equal(ZKTecoCommands.ReplyData, (await client.SendCommandAsync(ZKTecoPacket.BuildReadRTLog(1), callCts.Token))!.Command);
        // Status 1 is expected to come through as "out".
        var punch = terminal.Punch(4004, 1);

        var received = await watch;
        // The event's time is compared in UTC with the terminal's local punch time converted to
        // UTC.
        Assert.Equal(("4004", "out", punch.Time.ToUniversalTime()), (received!.PersonnelCode, received.PunchType, received.PunchTime));
    }
}

/// <summary>
/// OfflineBufferService's calls that the sync loop does not make, and the dead-letter rule of
/// BufferLog that keeps a refused punch from being buffered again.
/// </summary>
public class BufferCallTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own database file.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"test_calls_{Guid.NewGuid():N}.db");
    private readonly OfflineBufferService _buffer;

    public BufferCallTests() => _buffer = new OfflineBufferService(_db, 100);

    public void Dispose()
    {
        _buffer.Dispose();
        // Clearing the SQLite connection pools releases pooled handles on the file so that
        // File.Delete can remove it.
        SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }

    private static AttendanceLog Punch(string pin, string ip = "10.0.0.1") =>
        new() { DeviceIp = ip, DevicePort = 4370, PersonnelCode = pin, PunchTime = DateTime.UtcNow.AddMinutes(-5) };

    private object? Sql(string sql) => SyncHarness.Sql(_db, sql);

    [Fact]
    public void DurableLive_Quarantine_DeadLetterRequeue_Cleanup_AndCounts()
    {
        var backlog = Punch("1");
        var live = Punch("2");
        var other = Punch("3", ip: "10.0.0.2");
        Assert.Equal(BufferResult.Inserted, _buffer.BufferLog(backlog));
        Assert.Equal(BufferResult.Inserted, _buffer.DurableBufferLiveEvent(live));
        Assert.Equal(BufferResult.Duplicate, _buffer.DurableBufferLiveEvent(live));
        Assert.Equal(BufferResult.Inserted, _buffer.BufferLog(other));
        Assert.Equal((3, 2), (_buffer.GetPendingCount(), _buffer.GetPendingCount("10.0.0.1", 4370)));

        // The durable live event is dequeued first.
        var (claimed, _) = _buffer.GetPendingLogs("10.0.0.1", 4370);
        // The live event was buffered second but is claimed first.
        Assert.Equal(["2", "1"], claimed.Select(c => c.Log.PersonnelCode));
        // Claiming moved both rows out of pending, so both are now counted as sending.
        Assert.Equal(2, _buffer.GetSendingCount());
        Assert.Equal(1, _buffer.MarkAsQuarantined([claimed[1].RowId], "held"));
        _buffer.MarkAsSent([claimed[0].RowId]);
        Assert.Equal((1, 0, 1), (_buffer.GetPendingCount(), _buffer.GetSendingCount(), _buffer.GetSentCount()));

        // A dead-lettered punch is not buffered again until it is requeued.
        var (refused, _) = _buffer.GetPendingLogs("10.0.0.2", 4370);
        _buffer.MoveToDeadLetter([refused[0].RowId], "server_rejected");
        // Buffering the same punch again after it was dead-lettered returns DeadLetter instead of
        // adding a row.
        Assert.Equal(BufferResult.DeadLetter, _buffer.BufferLog(other));
        Assert.Equal(1, _buffer.GetDeadLetterCount());
        // SQLite returns integer ids as Int64, hence the cast to long.
        Assert.Equal(1, _buffer.RequeueFromDeadLetter([(long)Sql("SELECT id FROM dead_letter_punches")!]));
        Assert.Equal((0, 1), (_buffer.GetDeadLetterCount(), _buffer.GetPendingCount("10.0.0.2", 4370)));

        // Rows that waited over half an hour are stale; SENT rows older than a week are cleaned up.
        var old = DateTime.UtcNow.AddDays(-8).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        Sql($"UPDATE buffered_punches SET first_seen_at = '{old}' WHERE status = 'PENDING'");
        Sql($"UPDATE buffered_punches SET sent_at = '{old}' WHERE status = 'SENT'");
        // The 30 is the stale age in minutes, so a row first seen eight days ago counts as stale.
        Assert.Equal(1, _buffer.GetStaleBufferCount("10.0.0.2", 4370, 30));
        // GetOldestPendingAt returns that first-seen time in UTC.
        Assert.Equal(DateTime.Parse(old).ToUniversalTime(), _buffer.GetOldestPendingAt());
        // Cleanup removes the week-old SENT row and leaves the pending row.
        _buffer.Cleanup();
        Assert.Equal(0, _buffer.GetSentCount());
        Assert.Equal(1, _buffer.GetPendingCount());
    }
}
