/*
 * Drives the sync jobs end to end. Each test starts a SyncHarness and runs a SyncWorker, a
 * DeviceConnectionService or a single DeviceConnection against the terminal and API. It polls with
 * WaitUntil until the API's recorded imports, heartbeats or sync states, or the buffer's rows,
 * show the expected outcome. The test then asserts on the same state through h.Rows,
 * h.DeadLetters, the cursor service and what the API recorded. Two tests use LaravelApiService
 * alone with a fixed-reply HTTP handler to check how a reply is classified.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TerminalStandIn;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// Job a: the worker waits for the API, starts one connection per listed terminal and follows the
/// devices file; pilot mode starts only the listed IPs.
/// </summary>
public class SyncStartTests
{
    [Fact]
    public async Task Start_ConnectsListedTerminals_AndFollowsTheDevicesFile()
    {
        await using var h = await SyncHarness.StartAsync();
        var service = h.Service();
        var apiService = h.ApiService();
        // The worker wraps the same service instance, so the test can read that service's
        // connection count.
        var worker = new SyncWorker(service, apiService, NullLogger<SyncWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await SyncHarness.WaitUntil(() => service.GetActiveConnectionCount() == 1, "first terminal online");

            var second = h.NewTerminal("127.0.0.2");
            h.WriteDevices(SyncHarness.Device(h.Terminal), SyncHarness.Device(second, 2));
            // The service rereads the devices file and starts a connection for the new entry.
            await service.RefreshDevicesAsync();
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey($"127.0.0.2:{second.Port}"), "second terminal heartbeat");
            Assert.Equal(2, service.GetActiveConnectionCount());

            // After the second terminal is removed from the file, its connection is gone as soon
            // as the refresh returns, without waiting.
            h.WriteDevices(SyncHarness.Device(h.Terminal));
            await service.RefreshDevicesAsync();
            Assert.Equal(1, service.GetActiveConnectionCount());
        }
        finally
        {
            // The worker is stopped in finally, so its connections do not outlive the harness.
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Refresh_KeepsConnectionsWhileTheApiIsDown()
    {
        await using var h = await SyncHarness.StartAsync();
        var service = h.Service();
        await SyncHarness.RunAsync(service, async () =>
        {
            await SyncHarness.WaitUntil(() => service.GetActiveConnectionCount() == 1, "terminal online");
            await h.StopApiAsync();

            // With the API stopped, the refresh must leave the running connection alone.
            await service.RefreshDevicesAsync();

            Assert.Equal(1, service.GetActiveConnectionCount());
        });
    }

    [Fact]
    public async Task Refresh_RestartsACrashedConnection()
    {
        await using var h = await SyncHarness.StartAsync();
        // Without its cursor table the connection's start throws.
        h.Sql("DROP TABLE device_sync_cursors");
        var service = h.Service();
        await SyncHarness.RunAsync(service, async () =>
        {
            // The pause gives the connection's start time to throw.
            await Task.Delay(1000);
            // Opening and disposing a DeviceCursorService on the same file puts the cursor table
            // back, so a restarted connection can start.
            new DeviceCursorService(h.DbPath).Dispose();

            await service.RefreshDevicesAsync();

            await SyncHarness.WaitUntil(() => service.GetActiveConnectionCount() == 1, "crashed connection restarted");
        });
    }

    [Fact]
    public async Task PilotMode_StartsOnlyTheListedTerminals()
    {
        await using var h = await SyncHarness.StartAsync();
        var pilot = h.NewTerminal("127.0.0.2");
        h.WriteDevices(SyncHarness.Device(h.Terminal), SyncHarness.Device(pilot, 2));
        var service = h.Service(pilotMode: true, pilotIps: ["127.0.0.2"]);
        await SyncHarness.RunAsync(service, async () =>
        {
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey($"127.0.0.2:{pilot.Port}"), "pilot terminal heartbeat");
            await Task.Delay(1000);
            Assert.Equal(1, service.GetActiveConnectionCount());
            Assert.False(h.Api.Heartbeats.ContainsKey(h.HeartbeatKey));
        });
    }
}

/// <summary>
/// Jobs b to d through DeviceConnectionService: the catch-up read, live punches and the upload
/// with acknowledgement, including the rules for rejected records.
/// </summary>
public class SyncUploadTests
{
    [Fact]
    public async Task CatchUpRead_UploadsEachStoredPunchOnce()
    {
        await using var h = await SyncHarness.StartAsync();

        await SyncHarness.RunAsync(h.Service(), async () =>
        {
            await SyncHarness.WaitUntil(() => h.Api.Imported.Count == 3, "three punches imported");
            // Every cycle reads the terminal again; two more reads must add nothing.
            await SyncHarness.WaitUntil(() => h.Cursors.GetOrCreateAsync("127.0.0.1", h.Terminal.Port).Result.TotalPulls >= 3, "two more reads");
        });

        // Imports keep the terminal's order, with device-local times converted to UTC.
        Assert.Equal(SyncHarness.StoredPunches.Select(p => p.Time.ToUniversalTime()), h.Api.Imported.Select(p => p.PunchTime));
        Assert.Equal(SyncHarness.StoredPunches.Select(p => p.WorkCode), h.Api.Imported.Select(p => p.WorkCode));
        // Re-reads add no duplicates at the API and no new rows: exactly three rows, all SENT.
        Assert.Equal(0, h.Api.DuplicateCount);
        Assert.Equal(3, h.Rows().Count(r => r.Status == "SENT"));
        Assert.Equal(3, h.Rows().Count);
    }

    [Fact]
    public async Task LivePunch_ReachesTheApiBeforeTheNextRead()
    {
        await using var h = await SyncHarness.StartAsync();

        // A 60 s polling interval keeps the next full read out of the test's time.
        await SyncHarness.RunAsync(h.Service(pollingSeconds: 60), async () =>
        {
            // Waiting for the first heartbeat ensures the catch-up read is done before the live
            // punch.
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey(h.HeartbeatKey), "first cycle done");
            h.Terminal.Punch(2001, 1);
            // A 15 s limit, far below the 60 s polling interval, means only the live-event path
            // can deliver this punch in time.
            await SyncHarness.WaitUntil(() => h.Api.Imported.Any(p => p.PersonnelCode == "2001"), "live punch imported", 15);
        });

        Assert.Equal("out", h.Api.Imported.Single(p => p.PersonnelCode == "2001").PunchType);
        // The live punch is the cursor's only counted event.
        Assert.Equal(1, (await h.Cursors.GetOrCreateAsync("127.0.0.1", h.Terminal.Port)).TotalEvents);
    }

    [Fact]
    public async Task Upload_Acknowledged_MarksSentAdvancesCursorAndPutsState()
    {
        await using var h = await SyncHarness.StartAsync();

        // Device id 1's sync state is PUT after an acknowledged upload.
        await SyncHarness.RunAsync(h.Service(), () => SyncHarness.WaitUntil(() => h.Api.SyncStates.ContainsKey(1), "sync state PUT"));

        // The latest stored punch is 17:01:12 local time, converted to UTC.
        var last = SyncHarness.StoredPunches.Max(p => p.Time).ToUniversalTime();
        Assert.All(h.Rows(), r => Assert.Equal("SENT", r.Status));
        Assert.Equal(last, (await h.Cursors.GetOrCreateAsync("127.0.0.1", h.Terminal.Port)).LastSeenTimestamp?.ToUniversalTime());
        // The state is sent as "yyyy-MM-dd HH:mm:ss" in UTC; at a zero offset that is "2026-12-01
        // 17:01:12".
        Assert.Equal(last.ToString("yyyy-MM-dd HH:mm:ss"), (string?)h.Api.SyncStates[1]["last_read_time"]);
        // The state the service reads back on its first cycle.
        Assert.Equal(last, await h.ApiService().GetSyncStateAsync(1));
    }

    [Fact]
    public async Task Upload_RejectedRecord_GoesToDeadLetterOnce_RestSent()
    {
        // Only 1001 is a known code, so the API refuses 1002 with unknown_personnel_code.
        await using var h = await SyncHarness.StartAsync(knownCodes: ["1001"]);

        await SyncHarness.RunAsync(h.Service(), async () =>
        {
            await SyncHarness.WaitUntil(() => h.DeadLetters().Count == 1 && h.Api.Imported.Count == 2, "1002 dead-lettered, 1001 imported");
            // Later reads of the terminal must not buffer and resend the refused punch.
            var pulls = h.Cursors.GetOrCreateAsync("127.0.0.1", h.Terminal.Port).Result.TotalPulls;
            // Two further reads give the refused punch two chances to be buffered and sent again.
            await SyncHarness.WaitUntil(() => h.Cursors.GetOrCreateAsync("127.0.0.1", h.Terminal.Port).Result.TotalPulls >= pulls + 2, "two more reads");
        });

        // 1002's row moved to the dead-letter table, and 1001's two punches stay as SENT rows.
        Assert.Equal([("1002", "server_rejected")], h.DeadLetters());
        Assert.Equal([("1001", "SENT"), ("1001", "SENT")], h.Rows());
        Assert.Equal([("1002", "unknown_personnel_code")], h.Api.Rejected);
    }

    [Fact]
    public async Task Upload_WhollyRejectedBatch_IsDeadLetteredNotRetried()
    {
        // No stored code is known, so the API refuses every record in the batch.
        await using var h = await SyncHarness.StartAsync(knownCodes: ["9999"]);

        await SyncHarness.RunAsync(h.Service(), () => SyncHarness.WaitUntil(() => h.DeadLetters().Count == 3, "all three dead-lettered"));
        // The extra second would let a retry show up as more rejections.
        await Task.Delay(1000);

        // Dead-lettered rows leave buffered_punches entirely.
        Assert.Empty(h.Rows());
        Assert.Equal(3, h.Api.Rejected.Count);
        Assert.Empty(h.Api.Imported);
    }

    [Fact]
    public async Task LaravelApi_AcknowledgedBatch_HandsOnRejectedRecords()
    {
        // An acknowledged reply with one import and a rejected record at index 1.
        var reply = """{"success": true, "ack": true, "imported": 1, "rejected_records": [{"index": 1, "reason": "invalid", "personnel_code": "7"}]}""";
        var api = new LaravelApiService(new HttpClient(new FixedReply(reply)), "t", "http://api.test");

        var result = await api.SendBatchLogsAsync([new AttendanceLog { PersonnelCode = "6" }, new AttendanceLog { PersonnelCode = "7" }]);

        Assert.True(result.IsValidAck);
        // The rejected record is passed on with its index.
        Assert.Equal(1, Assert.Single(result.RejectedRecords!).Index);
    }

    [Fact]
    public async Task LaravelApi_RateLimitedBatch_IsTransient()
    {
        // A 429 reply must be classified as transient, not permanent.
        var api = new LaravelApiService(new HttpClient(new FixedReply("{}", HttpStatusCode.TooManyRequests)), "t", "http://api.test");

        var result = await api.SendBatchLogsAsync([new AttendanceLog { PersonnelCode = "6" }]);

        Assert.True(result.IsTransient);
    }

    /// <summary>Answers every request with the same status and JSON body.</summary>
    private sealed class FixedReply(string json, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        /// <summary>
        /// The request is ignored; every call gets a new response with the same body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}

/// <summary>
/// Jobs d (permanent failure), e and f through DeviceConnection: a 401 dead-letters after five
/// attempts, punches wait out an API outage, a terminal that restarts is read again, and each
/// cycle sends a heartbeat.
/// </summary>
public class SyncFailureTests
{
    [Fact]
    public async Task Upload_Unauthorized_IsPermanent_DeadLetterAfterFiveAttempts()
    {
        // No stored punches, so only the two rows buffered below take part.
        await using var h = await SyncHarness.StartAsync(punches: []);
        h.Buffer.BufferLog(new AttendanceLog { DeviceIp = "127.0.0.1", DevicePort = h.Terminal.Port, PersonnelCode = "1001", PunchTime = DateTime.UtcNow.AddMinutes(-2) });
        h.Buffer.BufferLog(new AttendanceLog { DeviceIp = "127.0.0.1", DevicePort = h.Terminal.Port, PersonnelCode = "1002", PunchTime = DateTime.UtcNow.AddMinutes(-1) });
        // 1001 has been tried four times already; this upload is its fifth.
        h.Sql("UPDATE buffered_punches SET attempt_count = 4 WHERE personnel_code = '1001'");

        // The wrong token makes the API refuse every upload with 401.
        await SyncHarness.RunAsync(h.Connection(h.ApiService("wrong-token")),
            () => SyncHarness.WaitUntil(() => h.DeadLetters().Count == 1, "1001 dead-lettered"));

        // 1001 reaches its fifth attempt and is dead-lettered; 1002 is still below the limit and
        // stays pending.
        Assert.Equal([("1001", "max_retries_exceeded")], h.DeadLetters());
        Assert.Equal([("1002", "PENDING")], h.Rows());
        Assert.Empty(h.Api.Imported);
    }

    [Fact]
    public async Task ApiOutage_PunchesStayPending_ThenReachTheApiOnce()
    {
        await using var h = await SyncHarness.StartAsync(punches: []);
        // The URL is kept so the API can be restarted on the same address.
        var url = h.Api.Url;

        await SyncHarness.RunAsync(h.Connection(h.ApiService()), async () =>
        {
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey(h.HeartbeatKey), "first cycle done");
            await h.StopApiAsync();
            h.Terminal.Punch(1001, 0);
            // The failed upload hands the row back as PENDING.
            await SyncHarness.WaitUntil(() => h.Sql("SELECT COUNT(*) FROM buffered_punches WHERE status = 'PENDING' AND last_attempt_at IS NOT NULL") is 1L, "failed upload");
            Assert.Equal([("1001", "PENDING")], h.Rows());

            await h.RestartApiAsync(url);
            // 45 s allows for the connection's retry of the failed upload.
            await SyncHarness.WaitUntil(() => h.Api.Imported.Count == 1, "punch imported after the outage", 45);
        });

        Assert.Equal([("1001", "SENT")], h.Rows());
        Assert.Equal(0, h.Api.DuplicateCount);
    }

    [Fact]
    public async Task TerminalRestart_IsReadAgain_WithoutANewService()
    {
        await using var h = await SyncHarness.StartAsync(punches: []);
        // The port is kept so the restarted terminal listens where the connection expects it.
        var port = h.Terminal.Port;

        await SyncHarness.RunAsync(h.Connection(h.ApiService()), async () =>
        {
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey(h.HeartbeatKey), "first cycle done");
            h.Terminal.Dispose();
            // The new terminal holds one punch, which reaches the API only if the same connection
            // reconnects and reads again.
            using var restarted = new Terminal(IPAddress.Loopback, port, 0, [new Punch(3502, new DateTime(2026, 12, 1, 9, 0, 0), 0)]);
            restarted.Start();

            await SyncHarness.WaitUntil(() => h.Api.Imported.Any(p => p.PersonnelCode == "3502"), "punch of the restarted terminal imported");
        });
    }

    [Fact]
    public async Task Heartbeat_CarriesIdentityAndCounters_AndAnErrorWhenACycleFails()
    {
        await using var h = await SyncHarness.StartAsync();

        await SyncHarness.RunAsync(h.Connection(h.ApiService()), async () =>
        {
            await SyncHarness.WaitUntil(() => h.Api.Heartbeats.ContainsKey(h.HeartbeatKey), "heartbeat");
            var beat = h.Api.Heartbeats[h.HeartbeatKey];
            Assert.Equal("online", (string?)beat["status"]);
            Assert.Equal("SN127.0.0.1", (string?)beat["device_serial"]);
            Assert.Equal(h.Terminal.Firmware, (string?)beat["firmware_version"]);
            // After the first cycle: 2 users, 3 records, one successful read and one successful
            // connection.
            Assert.Equal(2, (int?)beat["user_count"]);
            Assert.Equal(3, (int?)beat["log_count"]);
            Assert.Equal(1, (int?)beat["read_success_count"]);
            Assert.Equal(1, (int?)beat["successful_connections"]);

            // A cycle that throws after its read sends an error heartbeat.
            h.Sql("DROP TABLE device_sync_cursors");
            // The error heartbeat's last_error must name the missing table.
            await SyncHarness.WaitUntil(() => (string?)h.Api.Heartbeats[h.HeartbeatKey]["status"] == "error", "error heartbeat");
            Assert.Contains("device_sync_cursors", (string?)h.Api.Heartbeats[h.HeartbeatKey]["last_error"]);
        });
    }
}
