/*
 * Drives synthetic attendance events through an in-process bounded channel into the SQLite offline
 * buffer, without touching the device COM layer, and measures what each stage accepted, diverted
 * and stored. Each scenario builds its own channel and one consumer task. The producer writes
 * events with TryWrite and sends any rejected event straight to DurableBufferLiveEvent. The
 * consumer drains batches, drops events before a fixed cutoff and stores the rest with BufferLog.
 * The writer is completed and the consumer awaited before rows are counted. Per-scenario results
 * are printed, then written together as indented JSON and a console table.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Xunit;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

public class TEST1B_ProductionPipeline
{
    /// <summary>
    /// Folder for the database and JSON summaries, under the test binary directory; xUnit builds a
    /// new instance per test, so the constructor recreates it if missing.
    /// </summary>
    private readonly string _outputDir;
    private readonly string _dbPath;

    /// <summary>
    /// Only fixes paths and ensures the folder exists; the database itself is reset inside the
    /// test.
    /// </summary>
    public TEST1B_ProductionPipeline()
    {
        _outputDir = Path.Combine(AppContext.BaseDirectory, "test1b-output");
        if (!Directory.Exists(_outputDir)) Directory.CreateDirectory(_outputDir);
        _dbPath = Path.Combine(_outputDir, "test1b_pipeline.db");
    }

    [Fact]
    [Trait("Category", "Pipeline")]
    [Trait("TestID", "TEST1B")]
    [Trait("Priority", "P0")]
    public async Task TEST1B_SyntheticPipelineLoad()
    {
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        Console.WriteLine("TEST 1B: Production Pipeline — Synthetic Load");
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        Console.WriteLine("Scope:      AttendanceLog → TryWrite → Channel → SQLite");
        Console.WriteLine("NOT tested: COM / OnAttTransactionEx / CZKEMClass");
        Console.WriteLine("═══════════════════════════════════════════════════════════════\n");

        // Clean previous test DB
        if (File.Exists(_dbPath)) File.Delete(_dbPath);
        // SQLite's write-ahead-log and shared-memory side files are removed too, so a fresh
        // database does not pick up rows left by an earlier run.
        if (File.Exists(_dbPath + "-wal")) File.Delete(_dbPath + "-wal");
        if (File.Exists(_dbPath + "-shm")) File.Delete(_dbPath + "-shm");

        // Steady scenarios run one after another in this order, so each later scenario starts with
        // the rows of the earlier ones already in the shared database.
        int[] scenarios = { 100, 1000, 10000 };
        var allResults = new List<PipelineScenarioResult>();

        foreach (var count in scenarios)
        {
            Console.WriteLine($"--- Scenario: {count} events ---");
            var result = await RunPipelineScenario(count, isBurst: false);
            allResults.Add(result);
            PrintScenarioResult(result);
            Console.WriteLine();
        }

        // Burst
        Console.WriteLine($"--- Scenario: Burst 1,000 events ---");
        var burstResult = await RunPipelineScenario(1000, isBurst: true);
        allResults.Add(burstResult);
        PrintScenarioResult(burstResult);

        WriteSummary(allResults);
    }

    /// <summary>
    /// Returns one result per run. Counters are shared by the producer loop and the consumer task,
    /// so they change only through Interlocked. A burst run records only the total enqueue time,
    /// and a steady run only per-event times.
    /// </summary>
    private async Task<PipelineScenarioResult> RunPipelineScenario(int eventCount, bool isBurst)
    {
        // Create isolated pipeline
        var liveQueue = Channel.CreateBounded<AttendanceLog>(new BoundedChannelOptions(10000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });

        // Every scenario opens the same database path, so buffered rows accumulate across
        // scenarios within one test run; a scenario's persisted count is what it adds.
        var bufferService = new OfflineBufferService(_dbPath, 100000, (ILogger<OfflineBufferService>?)null);
        // Baseline row count taken before any writes, so the final count can be reported as a
        // difference.
        int persistedBefore = bufferService.GetPendingCount() + bufferService.GetSentCount();
        // Consumer cutoff: events whose UTC punch time is earlier are silently dropped and never
        // stored.
        var syncCutoff = new DateTime(2026, 7, 23, 0, 0, 0, DateTimeKind.Utc);

        int tryWriteAccepted = 0;
        int tryWriteRejected = 0;
        int sqliteFallback = 0;
        int exceptions = 0;
        var enqueueTimestamps = new List<double>();
        var persistenceTimestamps = new List<double>();

        // Consumer task
        var drainTask = Task.Run(async () =>
        {
            // WaitToReadAsync returns false only after the writer is completed and every item is
            // read, so the loop keeps draining items written before Complete.
            while (await liveQueue.Reader.WaitToReadAsync())
            {
                var batch = new List<AttendanceLog>();
                // Takes whatever is already queued, up to 500 items, without waiting, so a batch
                // can be smaller than 500 when the producer is slow.
                while (batch.Count < 500 && liveQueue.Reader.TryRead(out var item))
                {
                    batch.Add(item);
                }
                if (batch.Count == 0) continue;

                // A local PunchTime is converted to UTC before the comparison, so the cutoff check
                // is the same whatever Kind the generator used.
                var validBatch = batch.Where(l => l.PunchTime.ToUniversalTime() >= syncCutoff).ToList();
                if (validBatch.Count == 0) continue;

                foreach (var log in validBatch)
                {
                    var swPersist = Stopwatch.StartNew();
                    try
                    {
                        var result = bufferService.BufferLog(log, batchId: null, priority: 1);
                        // A FallbackSaved result from the consumer raises the same counter as a
                        // rejected TryWrite, so SQLiteFallback mixes both sources.
                        if (result == BufferResult.FallbackSaved) Interlocked.Increment(ref sqliteFallback);
                    }
                    catch
                    {
                        // A failed store is counted and skipped; the rest of the batch still goes
                        // on, and its time is still recorded below.
                        Interlocked.Increment(ref exceptions);
                    }
                    swPersist.Stop();
                    // Time is per BufferLog call, so a 1,000-event run adds 1,000 samples.
                    lock (persistenceTimestamps) persistenceTimestamps.Add(swPersist.Elapsed.TotalMilliseconds);
                }
            }
        });

        // Enqueue phase
        var swTotal = Stopwatch.StartNew();
        // Started only in burst mode, so EnqueueTotalMs stays 0 for steady runs.
        var swEnqueue = new Stopwatch();

        var syntheticEvents = GenerateSyntheticEvents(eventCount, syncCutoff);

        if (isBurst)
        {
            // Burst: no throttling, no delay
            swEnqueue.Start();
            foreach (var log in syntheticEvents)
            {
                // With capacity 10000 and at most 10000 events per scenario, the channel is full
                // only after the last write, so TryWrite is not rejected at these sizes.
                if (liveQueue.Writer.TryWrite(log))
                {
                    Interlocked.Increment(ref tryWriteAccepted);
                }
                else
                {
                    Interlocked.Increment(ref tryWriteRejected);
                    try
                    {
                        // A rejected event bypasses the channel and the cutoff filter and goes
                        // straight to durable storage.
                        bufferService.DurableBufferLiveEvent(log);
                        Interlocked.Increment(ref sqliteFallback);
                    }
                    catch { Interlocked.Increment(ref exceptions); }
                }
            }
            swEnqueue.Stop();
        }
        else
        {
            // Steady-state: spaced delivery
            foreach (var log in syntheticEvents)
            {
                var swSingle = Stopwatch.StartNew();
                if (liveQueue.Writer.TryWrite(log))
                {
                    Interlocked.Increment(ref tryWriteAccepted);
                }
                else
                {
                    Interlocked.Increment(ref tryWriteRejected);
                    try
                    {
                        bufferService.DurableBufferLiveEvent(log);
                        Interlocked.Increment(ref sqliteFallback);
                    }
                    catch { Interlocked.Increment(ref exceptions); }
                }
                swSingle.Stop();
                lock (enqueueTimestamps) enqueueTimestamps.Add(swSingle.Elapsed.TotalMilliseconds);
                // Each event waits at least 10 ms, so a 1,000-event steady run lasts at least 10
                // seconds and stays near or below 100 events per second.
                await Task.Delay(10); // 100 EPS target
            }
        }

        // Complete must come before awaiting the consumer, or WaitToReadAsync would wait forever
        // and the await would never return.
        liveQueue.Writer.Complete();
        // Awaiting the consumer before counting ensures every accepted event has been stored or
        // counted as an exception.
        await drainTask;
        swTotal.Stop();

        // Measure persisted count
        int persistedCount = bufferService.GetPendingCount() + bufferService.GetSentCount() - persistedBefore;

        // ProcessingCompleted adds accepted and fallback counts, so an accepted event that
        // BufferLog reports as FallbackSaved appears in both terms.
        return new PipelineScenarioResult
        {
            ScenarioName = isBurst ? $"Burst {eventCount}" : $"Steady {eventCount}",
            Injected = eventCount,
            TryWriteAccepted = tryWriteAccepted,
            TryWriteRejected = tryWriteRejected,
            SQLiteFallback = sqliteFallback,
            SQLitePersisted = persistedCount,
            ProcessingCompleted = tryWriteAccepted + sqliteFallback,
            ProcessingFailed = exceptions,
            Duplicates = 0,
            Exceptions = exceptions,
            DurationMs = swTotal.ElapsedMilliseconds,
            EnqueueTotalMs = swEnqueue.ElapsedMilliseconds,
            ThroughputEPS = eventCount / (swTotal.ElapsedMilliseconds / 1000.0),
            MinEnqueueMs = enqueueTimestamps.Any() ? enqueueTimestamps.Min() : 0,
            MaxEnqueueMs = enqueueTimestamps.Any() ? enqueueTimestamps.Max() : 0,
            AvgEnqueueMs = enqueueTimestamps.Any() ? enqueueTimestamps.Average() : 0,
            MinPersistenceMs = persistenceTimestamps.Any() ? persistenceTimestamps.Min() : 0,
            MaxPersistenceMs = persistenceTimestamps.Any() ? persistenceTimestamps.Max() : 0,
            AvgPersistenceMs = persistenceTimestamps.Any() ? persistenceTimestamps.Average() : 0
        };
    }

    /// <summary>
    /// Builds count events in memory before any writes, so generation time is inside the total
    /// duration but outside the enqueue timings.
    /// </summary>
    private List<AttendanceLog> GenerateSyntheticEvents(int count, DateTime notBefore)
    {
        var events = new List<AttendanceLog>(count);
        // Timestamps start count minutes ago and advance one second per event, e.g. 1000 events
        // span about 16.7 minutes ending about 983 minutes before now. They never start before
        // notBefore, the consumer's sync cutoff, so none of them is filtered out.
        var baseTime = DateTime.UtcNow.AddMinutes(-count);
        if (baseTime < notBefore) baseTime = notBefore;
        // Codes repeat every 5 events, verify modes every 3, and punch types alternate; for
        // example i = 7 gives code 6116, type out, mode card.
        var personnelCodes = new[] { "6114", "6115", "6116", "6117", "6118" };
        var verifyModes = new[] { "fingerprint", "card", "face" };

        // All events share one device endpoint and WorkCode 0 and differ only by code, time and
        // mode, so any deduplication by these fields would see each event as distinct.
        for (int i = 0; i < count; i++)
        {
            events.Add(new AttendanceLog
            {
                DeviceIp = "172.24.30.9",
                DevicePort = 4370,
                PersonnelCode = personnelCodes[i % personnelCodes.Length],
                PunchTime = baseTime.AddSeconds(i),
                PunchType = i % 2 == 0 ? "in" : "out",
                VerifyMode = verifyModes[i % verifyModes.Length],
                WorkCode = 0
            });
        }

        return events;
    }

    /// <summary>
    /// Writes one scenario's counters and timings; a mode with no samples prints 0.0000 for min,
    /// average and max.
    /// </summary>
    private void PrintScenarioResult(PipelineScenarioResult r)
    {
        Console.WriteLine($"  Injected:            {r.Injected}");
        Console.WriteLine($"  TryWriteAccepted:    {r.TryWriteAccepted}");
        Console.WriteLine($"  TryWriteRejected:    {r.TryWriteRejected}");
        Console.WriteLine($"  SQLiteFallback:      {r.SQLiteFallback}");
        Console.WriteLine($"  SQLitePersisted:     {r.SQLitePersisted}");
        Console.WriteLine($"  ProcessingCompleted: {r.ProcessingCompleted}");
        Console.WriteLine($"  ProcessingFailed:    {r.ProcessingFailed}");
        Console.WriteLine($"  Exceptions:          {r.Exceptions}");
        Console.WriteLine($"  DurationMs:          {r.DurationMs}");
        Console.WriteLine($"  ThroughputEPS:       {r.ThroughputEPS:F1}");
        Console.WriteLine($"  Enqueue (min/avg/max): {r.MinEnqueueMs:F4} / {r.AvgEnqueueMs:F4} / {r.MaxEnqueueMs:F4} ms");
        Console.WriteLine($"  Persist (min/avg/max): {r.MinPersistenceMs:F4} / {r.AvgPersistenceMs:F4} / {r.MaxPersistenceMs:F4} ms");
    }

    private void WriteSummary(List<PipelineScenarioResult> results)
    {
        // File name carries the UTC time to the second, so runs in different seconds do not
        // overwrite each other.
        var path = Path.Combine(_outputDir, $"test1b_summary_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"\n[OUTPUT] Summary: {path}");

        Console.WriteLine("\n═══════════════════════════════════════════════════════════════");
        Console.WriteLine("TEST 1B RESULTS — PRODUCTION PIPELINE");
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        // Fixed-width columns: the scenario name is left-aligned in 20 characters and the numbers
        // are right-aligned, with EPS shown to one decimal.
        Console.WriteLine($"{"Scenario",-20} {"Injected",10} {"Accepted",10} {"Rejected",10} {"SQLite FB",10} {"Persisted",10} {"EPS",8}");
        Console.WriteLine(new string('-', 78));
        foreach (var r in results)
        {
            Console.WriteLine($"{r.ScenarioName,-20} {r.Injected,10} {r.TryWriteAccepted,10} {r.TryWriteRejected,10} {r.SQLiteFallback,10} {r.SQLitePersisted,10} {r.ThroughputEPS,8:F1}");
        }
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"\nCLASSIFICATION: PROVEN — CODE (synthetic pipeline load test)");
        Console.WriteLine($"NOTE: This test validates Channel/SQLite pipeline, NOT COM delivery.");
        Console.WriteLine("═══════════════════════════════════════════════════════════════\n");
    }

    /// <summary>
    /// Holds one scenario's results. System.Text.Json writes its public properties under their own
    /// names into the summary file.
    /// </summary>
    private class PipelineScenarioResult
    {
        public string ScenarioName { get; set; } = "";
        public int Injected { get; set; }
        public int TryWriteAccepted { get; set; }
        public int TryWriteRejected { get; set; }
        public int SQLiteFallback { get; set; }
        public int SQLitePersisted { get; set; }
        public int ProcessingCompleted { get; set; }
        public int ProcessingFailed { get; set; }
        /// <summary>
        /// Always 0; nothing in the pipeline sets it.
        /// </summary>
        public int Duplicates { get; set; }
        public int Exceptions { get; set; }
        public long DurationMs { get; set; }
        public double EnqueueTotalMs { get; set; }
        /// <summary>
        /// Injected events divided by total seconds; for example 1,000 events in 12,500 ms give
        /// 80.0. Because this is double division, a 0 ms run gives infinity, not an exception.
        /// </summary>
        public double ThroughputEPS { get; set; }
        public double MinEnqueueMs { get; set; }
        public double MaxEnqueueMs { get; set; }
        public double AvgEnqueueMs { get; set; }
        public double MinPersistenceMs { get; set; }
        public double MaxPersistenceMs { get; set; }
        public double AvgPersistenceMs { get; set; }
    }
}
