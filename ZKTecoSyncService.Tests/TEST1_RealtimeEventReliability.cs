/*
 * Exercises real-time attendance callbacks from a live device through ZKTecoProtocol in two
 * hardware tests: a controlled run that waits for a set number of punches, and a passive run that
 * watches for a fixed time. Both follow the same path: read settings from environment variables,
 * connect, and register a callback from CreateCallback that appends one EventRecord per punch to a
 * locked list. Each then polls until its stop condition, snapshots the list, analyzes it, and
 * writes CSV and JSON files plus a console summary. A connection or registration failure still
 * produces output, through WriteAndReturn or WriteAndReturnPassive. The protocol object is
 * disposed in a finally block once it has been created.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;
using Xunit.Abstractions;
using ZKTecoSyncService.Services;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// TEST 1: Real-Time Event Reliability (Core Validation Test)
/// 
/// DUAL-PHASE TEST:
/// - Test 1A (Controlled): Operator performs exact N punches
/// - Test 1B (Passive): No expected count, observe natural traffic
/// </summary>
[Trait("Category", "External")]
public class TEST1_RealtimeEventReliability
{
    /// <summary>
    /// Device settings are resolved once in the constructor from environment variables, with
    /// defaults. Both tests and the metadata written to every output file use them.
    /// </summary>
    private readonly string _deviceIp;
    private readonly int _devicePort;
    private readonly int _commKey;
    private readonly int _machineNumber;
    /// <summary>
    /// Per-device output folder under the test binaries directory; the constructor creates it, so
    /// the writers can assume it exists.
    /// </summary>
    private readonly string _outputDir;

    /// <summary>
    /// Context of one run, serialized into each JSON summary; its Timestamp also supplies the
    /// output file names.
    /// </summary>
    private class EnvironmentMetadata
    {
        public string TestID { get; set; } = "";
        public string TestName { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public string MachineName { get; set; } = "";
        public string OSVersion { get; set; } = "";
        public string DotNetVersion { get; set; } = "";
        public string DeviceIP { get; set; } = "";
        public int DevicePort { get; set; }
        public int CommKey { get; set; }
        public int MachineNumber { get; set; }
        public int ProcessID { get; set; }
        public int ThreadID { get; set; }
        public string ApartmentState { get; set; } = "";
    }

    /// <summary>
    /// One row per callback invocation. The callback fields are measured on the receiving thread;
    /// the personnel, punch, verify, work code and device fields are copied from the AttendanceLog,
    /// with null strings replaced by empty ones.
    /// </summary>
    private class EventRecord
    {
        /// <summary>
        /// Arrival number assigned by the callback, starting at 1; the analysis and the CSV order
        /// events by it.
        /// </summary>
        public int LocalSequence { get; set; }
        public DateTime CallbackTimestamp { get; set; }
        public int CallbackThreadId { get; set; }
        public string CallbackApartmentState { get; set; } = "";
        /// <summary>
        /// Reading of the test's stopwatch when the callback ran, which is time since the test
        /// started, not since the previous event.
        /// </summary>
        public long CallbackReceivedAfterMs { get; set; }
        public string PersonnelCode { get; set; } = "";
        public DateTime DeviceTimestamp { get; set; }
        public string PunchType { get; set; } = "";
        public string VerifyMode { get; set; } = "";
        public int WorkCode { get; set; }
        public string DeviceIP { get; set; } = "";
        public int DevicePort { get; set; }
        /// <summary>
        /// Time from the callback's timestamp capture until the record was added to the shared
        /// list, so it includes any wait for the list lock but not the console write.
        /// </summary>
        public double CallbackDurationMs { get; set; }
    }

    // Test 1A: Controlled Mode Result
    private class ControlledResult
    {
        /// <summary>
        /// Everything in this class is serialized as-is into the JSON summary, including the full
        /// event list in sequence order.
        /// </summary>
        public EnvironmentMetadata Environment { get; set; } = new();
        public List<EventRecord> Events { get; set; } = new();
        public string Mode { get; set; } = "";
        public int ExpectedEvents { get; set; }
        public int ReceivedEvents { get; set; }
        /// <summary>
        /// Clamped at zero, so extra callbacks never give a negative count: expected 50 with 53
        /// received gives 0, with 47 received gives 3.
        /// </summary>
        public int MissingEvents { get; set; }
        public int DuplicateEvents { get; set; }
        /// <summary>
        /// True when device timestamps, read in callback sequence order, never go backwards.
        /// </summary>
        public bool OrderingIntact { get; set; }
        public int UniqueThreadCount { get; set; }
        public List<int> ThreadIds { get; set; } = new();
        public long DurationMs { get; set; }
        public double MinIntervalMs { get; set; }
        public double MaxIntervalMs { get; set; }
        public double AvgIntervalMs { get; set; }
        public double P95IntervalMs { get; set; }
        public double AvgCallbackDurationMs { get; set; }
        public double MaxCallbackDurationMs { get; set; }
        /// <summary>
        /// Stays COMPLETED on the normal path; WriteAndReturn overwrites it and SummaryError when
        /// connection or registration fails.
        /// </summary>
        public string SummaryStatus { get; set; } = "COMPLETED";
        public string? SummaryError { get; set; }
    }

    // Test 1B: Passive Mode Result
    private class PassiveResult
    {
        public EnvironmentMetadata Environment { get; set; } = new();
        public List<EventRecord> Events { get; set; } = new();
        public string Mode { get; set; } = "";
        public long ObservationDurationMs { get; set; }
        /// <summary>
        /// Raw count of callbacks, duplicates included.
        /// </summary>
        public int RealtimeCallbacks { get; set; }
        /// <summary>
        /// RealtimeCallbacks minus DuplicateCandidates, which equals the number of distinct
        /// personnel code and device timestamp pairs.
        /// </summary>
        public int UniqueEvents { get; set; }
        public int UniquePersonnelCount { get; set; }
        public int DuplicateCandidates { get; set; }
        public int UniqueThreadCount { get; set; }
        public List<int> ThreadIds { get; set; } = new();
        public double AvgCallbackDurationMs { get; set; }
        public double MaxCallbackDurationMs { get; set; }
        /// <summary>
        /// Taken from the local UTC callback timestamps, not the device timestamps; null when
        /// nothing arrived.
        /// </summary>
        public DateTime? FirstEventUtc { get; set; }
        public DateTime? LastEventUtc { get; set; }
        /// <summary>
        /// Holds ACTIVE or IDLE from AnalyzePassive, or the failure status written by
        /// WriteAndReturnPassive.
        /// </summary>
        public string ConnectionStatus { get; set; } = "";
    }

    /// <summary>
    /// The IP comes from TestDevice:Ip, then TEST1_DEVICE_IP, then the built-in default. Port, comm
    /// key and machine number fall back to 4370, 0 and 1 when their variable is unset or not an
    /// integer. The folder name replaces the IP's dots with underscores, so each device gets its
    /// own folder. The diagnostic lines show which IP source won.
    /// </summary>
    public TEST1_RealtimeEventReliability()
    {
        // Environment-driven: read from TestDevice:Ip, TestDevice:Port, TestDevice:CommKey
        // Default: 172.24.30.9:4370
        var envIp = Environment.GetEnvironmentVariable("TestDevice:Ip");
        var directIp = Environment.GetEnvironmentVariable("TEST1_DEVICE_IP");
        _deviceIp = envIp ?? directIp ?? "172.24.30.9";
        _devicePort = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var port) ? port : 4370;
        _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var key) ? key : 0;
        _machineNumber = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var mn) ? mn : 1;
        _outputDir = Path.Combine(AppContext.BaseDirectory, "test1-output", _deviceIp.Replace(".", "_"));

        if (!Directory.Exists(_outputDir)) Directory.CreateDirectory(_outputDir);

        Console.WriteLine("[DIAG] Environment Variable Resolution:");
        Console.WriteLine($"[DIAG]   TestDevice:Ip    = {envIp ?? "<null>"}");
        Console.WriteLine($"[DIAG]   TEST1_DEVICE_IP  = {directIp ?? "<null>"}");
        Console.WriteLine($"[DIAG]   ResolvedDeviceIp = {_deviceIp}");
        Console.WriteLine("");
    }

    /// <summary>
    /// TEST 1A: Controlled Hardware Mode
    /// 
    /// TYPE: LIVE DEVICE TEST
    /// 
    /// REQUIREMENTS:
    /// - Expected punch count via TEST1_EXPECTED_EVENTS (default 50)
    /// - Timeout via TEST1_TIMEOUT_SECONDS (default 180)
    /// 
    /// EXECUTION:
    /// dotnet test --filter "TEST1_ControlledHardware"
    /// </summary>
    [Fact]
    [Trait("Category", "Hardware")]
    [Trait("TestID", "TEST1A")]
    [Trait("Mode", "Controlled")]
    [Trait("Priority", "P0")]
    [Trait("Device", "172.24.30.9:4370")]
    public void TEST1_ControlledHardware()
    {
        // Initialize
        var expectedEvents = int.TryParse(
            Environment.GetEnvironmentVariable("TEST1_EXPECTED_EVENTS"), out var e) ? e : 50;
        // Both settings fall back to their defaults if unset or unparsable. A timeout of zero or
        // less makes the wait loop exit immediately.
        var timeoutSeconds = int.TryParse(
            Environment.GetEnvironmentVariable("TEST1_TIMEOUT_SECONDS"), out var t) ? t : 180;
        
        // Captured before connecting, so the metadata timestamp and thread ID describe the test
        // thread at start, for comparison with the callback thread IDs.
        var env = CreateEnvironmentMetadata("TEST1A", "Controlled Hardware");

        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"TEST 1A: Controlled Hardware Event Reliability");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"Mode:             Controlled (ExpectedEvents = {expectedEvents})");
        Console.WriteLine($"Device:           {_deviceIp}:{_devicePort}");
        Console.WriteLine($"Timeout:          {timeoutSeconds}s");
        Console.WriteLine($"Test Machine:     {Environment.MachineName}");
        Console.WriteLine($"Test Thread:      {Thread.CurrentThread.ManagedThreadId} ({Thread.CurrentThread.GetApartmentState()})");
        Console.WriteLine($"Start Time:       {env.Timestamp:O}");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════\n");

        // State
        var events = new List<EventRecord>();
        // Started before connecting, so the timeout and each record's CallbackReceivedAfterMs
        // include connection and registration time.
        var sw = Stopwatch.StartNew();
        // CreateCallback copies this starting value into its own captured counter. The callback's
        // sequence numbers therefore begin at 1 and advance in that copy, not here.
        var sequenceCounter = 0;
        ZKTecoProtocol? zk = null;

        try
        {
            // Create protocol
            Console.WriteLine($"[SETUP] Creating ZKTecoProtocol (production COM path)...");
            // Constructed inside the try so the finally disposes it on every exit, including the
            // early returns below.
            zk = new ZKTecoProtocol(_deviceIp, _devicePort, _commKey, _machineNumber);

            // Connect
            Console.WriteLine($"[SETUP] Connecting to device...");
            // On failure, output is still written with the current, empty event list, so every run
            // leaves a CSV and JSON record.
            if (!zk.Connect())
            {
                WriteAndReturn(env, events, sw, "CONNECTION_FAILED", "Device unreachable", expectedEvents);
                return;
            }
            Console.WriteLine($"[SETUP] Connection established.");

            // Register events
            Console.WriteLine($"[SETUP] Registering OnAttTransactionEx event...");
            // The callback appends to this same list under lock(events), which is why the list is
            // copied under that lock before analysis.
            var registered = zk.EnableRealTimeEvents(CreateCallback(events, ref sequenceCounter, sw));
            
            if (!registered)
            {
                WriteAndReturn(env, events, sw, "REGISTRATION_FAILED", "RegEvent returned false", expectedEvents);
                return;
            }
            Console.WriteLine($"[SETUP] Events registered. RegEvent(65535) succeeded.");
            Console.WriteLine($"\n[INSTRUCTIONS] Perform {expectedEvents} manual punches on device.");
            Console.WriteLine($"[INSTRUCTIONS] Test will timeout after {timeoutSeconds} seconds.\n");
            Console.WriteLine($"─────────────────────────────────────────────────────────────────");

            // Wait for events
            while (sw.Elapsed < TimeSpan.FromSeconds(timeoutSeconds) && events.Count < expectedEvents)
            {
                // Polls every 100 ms, so the loop ends up to about 100 ms after the last expected
                // punch or the timeout. Callbacks that arrive after the count is reached are still
                // added until the copy is taken.
                Thread.Sleep(100);
            }
            // Stopped before analysis so DurationMs reflects the wait, not the time spent
            // analyzing or writing files.
            sw.Stop();
            // Callbacks stay registered until Dispose, so the analysis works on a copy taken under
            // the callback's lock.
            lock (events) events = events.ToList();

            // Analyze
            var result = AnalyzeControlled(env, events, sw, expectedEvents);
            // Files are written and their paths printed before the console summary.
            WriteOutput(result);
            PrintControlledSummary(result);
        }
        finally
        {
            // Also runs after the early returns; the null check covers a constructor that threw.
            zk?.Dispose();
        }
    }

    /// <summary>
    /// TEST 1B: Passive Weekend Observation Mode
    /// 
    /// TYPE: LIVE DEVICE OBSERVATION
    /// 
    /// REQUIREMENTS:
    /// - No punches during test
    /// - Observation length via TEST1_OBSERVATION_MINUTES (default 60)
    /// 
    /// EXECUTION:
    /// dotnet test --filter "TEST1_PassiveWeekend"
    /// </summary>
    [Fact]
    [Trait("Category", "Hardware")]
    [Trait("TestID", "TEST1B_Passive")]
    [Trait("Mode", "Passive")]
    [Trait("Priority", "P1")]
    [Trait("Device", "172.24.30.9:4370")]
    public void TEST1_PassiveWeekend()
    {
        // Defaults to 60 minutes when unset or not an integer. There is no early exit, so once
        // registration succeeds the test waits out the full window.
        var observationMinutes = int.TryParse(
            Environment.GetEnvironmentVariable("TEST1_OBSERVATION_MINUTES"), out var m) ? m : 60;
        
        var env = CreateEnvironmentMetadata("TEST1B_Passive", "Passive Weekend Observation");

        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"TEST 1B: Passive Weekend Observation");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"Mode:             Passive (ExpectedEvents = UNKNOWN)");
        Console.WriteLine($"Device:           {_deviceIp}:{_devicePort}");
        Console.WriteLine($"Observation:      {observationMinutes} minutes");
        Console.WriteLine($"Test Machine:     {Environment.MachineName}");
        Console.WriteLine($"Start Time:       {env.Timestamp:O}");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════\n");

        // State
        var events = new List<EventRecord>();
        // As in the controlled test, the window is measured from before connecting, so setup time
        // counts toward it.
        var sw = Stopwatch.StartNew();
        var sequenceCounter = 0;
        ZKTecoProtocol? zk = null;

        try
        {
            // Create protocol
            Console.WriteLine($"[SETUP] Creating ZKTecoProtocol...");
            // Created inside the try so the finally below disposes it on every exit.
            zk = new ZKTecoProtocol(_deviceIp, _devicePort, _commKey, _machineNumber);

            // Connect
            if (!zk.Connect())
            {
                // Writes a result with no events and the failure status in ConnectionStatus, so a
                // failed observation still leaves files.
                WriteAndReturnPassive(env, events, sw, "CONNECTION_FAILED");
                return;
            }
            Console.WriteLine($"[SETUP] Connection established.");

            // Register events
            var registered = zk.EnableRealTimeEvents(CreateCallback(events, ref sequenceCounter, sw));
            
            if (!registered)
            {
                WriteAndReturnPassive(env, events, sw, "REGISTRATION_FAILED");
                return;
            }
            Console.WriteLine($"[SETUP] Events registered. Observing natural traffic...\n");

            // Observation window
            while (sw.Elapsed < TimeSpan.FromMinutes(observationMinutes))
            {
                // One-second polling, so the window can run over by up to about a second.
                Thread.Sleep(1000);
            }
            sw.Stop();
            // Copied under the lock shared with the callback, so the analysis sees a fixed list.
            lock (events) events = events.ToList();

            // Analyze
            var result = AnalyzePassive(env, events, sw);
            WriteOutputPassive(result);
            PrintPassiveSummary(result);
        }
        finally
        {
            zk?.Dispose();
        }
    }

    #region Callback Factory

    /// <summary>
    /// Builds the handler passed to EnableRealTimeEvents. Each call stamps the UTC time, thread ID,
    /// apartment state and a sequence number, copies the AttendanceLog fields, appends the record
    /// under lock(events) and prints a one-line trace. Interlocked.Increment on the captured
    /// counter keeps sequence numbers unique even if callbacks run on several threads at once.
    /// Starting from 0, the first three calls get 1, 2 and 3.
    /// </summary>
    private Action<AttendanceLog> CreateCallback(
        List<EventRecord> events, 
        ref int sequenceCounter,
        Stopwatch stopwatch)
    {
        // Use local copy to avoid ref in lambda
        var counter = sequenceCounter;
        return (AttendanceLog attendanceLog) =>
        {
            // Captured first, so both the timestamp and the later duration measurement start at
            // the moment of entry.
            var callbackTimestampUtc = DateTime.UtcNow;
            var threadId = Thread.CurrentThread.ManagedThreadId;
            var apartmentState = Thread.CurrentThread.GetApartmentState();
            // Incremented before the lock is taken, so sequence order is the order callbacks
            // entered, which can differ from the order records land in the list; the analysis
            // sorts by this number.
            var sequence = Interlocked.Increment(ref counter);

            var record = new EventRecord
            {
                LocalSequence = sequence,
                CallbackTimestamp = callbackTimestampUtc,
                CallbackThreadId = threadId,
                CallbackApartmentState = apartmentState.ToString(),
                CallbackReceivedAfterMs = stopwatch.ElapsedMilliseconds,
                PersonnelCode = attendanceLog.PersonnelCode ?? "",
                DeviceTimestamp = attendanceLog.PunchTime,
                PunchType = attendanceLog.PunchType ?? "",
                VerifyMode = attendanceLog.VerifyMode ?? "",
                WorkCode = attendanceLog.WorkCode,
                DeviceIP = attendanceLog.DeviceIp ?? "",
                DevicePort = attendanceLog.DevicePort
            };

            // The test thread takes the same lock object when it copies the list.
            lock (events)
            {
                events.Add(record);
            }

            // Set after the record is in the list; it covers the time up to and including the
            // locked add.
            record.CallbackDurationMs = (DateTime.UtcNow - callbackTimestampUtc).TotalMilliseconds;

            // Printed in padded columns; the time shown is UTC.
            Console.WriteLine(
                $"[{sequence:D3}] {record.PersonnelCode,-10} | {record.PunchType,-5} | {record.VerifyMode,-15} | " +
                $"Thread={record.CallbackThreadId} ({record.CallbackApartmentState}) | {record.CallbackTimestamp:HH:mm:ss.fff}");
        };
    }

    #endregion

    #region Analysis — Controlled Mode

    /// <summary>
    /// Derives the controlled statistics from the snapshot: ordering, duplicates, distinct callback
    /// threads, gaps between consecutive callbacks, and callback durations. Events are sorted by
    /// LocalSequence, so both the ordering check and the gaps follow callback order. Three records
    /// sharing a personnel code and device timestamp count as 2 duplicates. On an empty list the
    /// numbers are 0, ordering counts as intact, and MissingEvents equals expected.
    /// </summary>
    private ControlledResult AnalyzeControlled(
        EnvironmentMetadata env, 
        List<EventRecord> events, 
        Stopwatch sw, 
        int expected)
    {
        // Ordering check
        var sortedEvents = events.OrderBy(e => e.LocalSequence).ToList();
        // Compares device timestamps in arrival order with the same timestamps sorted, so equal
        // timestamps do not break ordering; device times 10:00, 10:02, 10:01 give false.
        var orderingIntact = sortedEvents.Select(e => e.DeviceTimestamp)
            .SequenceEqual(sortedEvents.Select(e => e.DeviceTimestamp).OrderBy(t => t));

        // Duplicate check - count of events that are duplicates (2nd, 3rd, etc. occurrence)
        var duplicateCount = events
            .GroupBy(e => new { e.PersonnelCode, e.DeviceTimestamp })
            .Where(g => g.Count() > 1)
            .Sum(g => g.Count() - 1);

        // Thread affinity
        var threadIds = events.Select(e => e.CallbackThreadId).Distinct().ToList();

        // Timing intervals
        var intervals = new List<double>();
        // Each gap is measured from the callback before it in sequence order, so N events give up
        // to N-1 gaps. Gaps of zero or less are dropped, so two callbacks stamped at the same
        // instant add nothing.
        for (int i = 1; i < sortedEvents.Count; i++)
        {
            var interval = (sortedEvents[i].CallbackTimestamp - sortedEvents[i - 1].CallbackTimestamp).TotalMilliseconds;
            if (interval > 0) intervals.Add(interval);
        }

        // Sorted so the P95 lookup can index the list directly.
        intervals.Sort();

        // Callback duration stats
        var durations = events
            .Select(e => e.CallbackDurationMs)
            .Where(d => d > 0)
            .OrderBy(d => d)
            .ToList();

        // P95 takes the element at index (int)(count * 0.95), which always falls inside the list
        // because 0.95 * count is less than count. 40 gaps give index 38, the second largest; 10
        // gaps give index 9, the largest. Zero durations are excluded from the duration average
        // and maximum.
        return new ControlledResult
        {
            Environment = env,
            Events = sortedEvents,
            Mode = "Controlled",
            ExpectedEvents = expected,
            ReceivedEvents = events.Count,
            MissingEvents = Math.Max(0, expected - events.Count),
            DuplicateEvents = duplicateCount,
            OrderingIntact = orderingIntact,
            UniqueThreadCount = threadIds.Count,
            ThreadIds = threadIds,
            DurationMs = sw.ElapsedMilliseconds,
            MinIntervalMs = intervals.Any() ? intervals.Min() : 0,
            MaxIntervalMs = intervals.Any() ? intervals.Max() : 0,
            AvgIntervalMs = intervals.Any() ? intervals.Average() : 0,
            P95IntervalMs = intervals.Any() ? intervals.ElementAt((int)(intervals.Count * 0.95)) : 0,
            AvgCallbackDurationMs = durations.Any() ? durations.Average() : 0,
            MaxCallbackDurationMs = durations.Any() ? durations.Max() : 0
        };
    }

    /// <summary>
    /// Prints the stored result; the classification compares received with expected only, so
    /// duplicates and ordering do not change it. For example, 47 of 50 prints PARTIAL.
    /// </summary>
    private void PrintControlledSummary(ControlledResult r)
    {
        Console.WriteLine($"\n═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"TEST 1A RESULTS — CONTROLLED HARDWARE");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"Mode:                 {r.Mode}");
        Console.WriteLine($"Duration:             {r.DurationMs}ms ({r.DurationMs/1000.0:F1}s)");
        Console.WriteLine($"");
        Console.WriteLine($"EVENT COUNTS:");
        Console.WriteLine($"  Expected:           {r.ExpectedEvents}");
        Console.WriteLine($"  Received:           {r.ReceivedEvents}");
        Console.WriteLine($"  Missing:            {r.MissingEvents}");
        Console.WriteLine($"  Duplicates:         {r.DuplicateEvents}");
        Console.WriteLine($"");
        Console.WriteLine($"ORDERING:");
        Console.WriteLine($"  Intact:             {r.OrderingIntact}");
        Console.WriteLine($"");
        Console.WriteLine($"THREAD DISTRIBUTION:");
        Console.WriteLine($"  Unique threads:     {r.UniqueThreadCount}");
        Console.WriteLine($"  Thread IDs:         [{string.Join(", ", r.ThreadIds)}]");
        Console.WriteLine($"");
        Console.WriteLine($"CALLBACK INTERVALS (ms):");
        Console.WriteLine($"  Min:                {r.MinIntervalMs:F2}");
        Console.WriteLine($"  Avg:                {r.AvgIntervalMs:F2}");
        Console.WriteLine($"  P95:                {r.P95IntervalMs:F2}");
        Console.WriteLine($"  Max:                {r.MaxIntervalMs:F2}");
        Console.WriteLine($"");
        Console.WriteLine($"CALLBACK DURATION (ms):");
        Console.WriteLine($"  Avg:                {r.AvgCallbackDurationMs:F4}");
        Console.WriteLine($"  Max:                {r.MaxCallbackDurationMs:F4}");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");

        Console.WriteLine($"\nCLASSIFICATION:");
        if (r.ReceivedEvents >= r.ExpectedEvents)
            Console.WriteLine($"PROVEN — RUNTIME (event delivery verified with {r.ReceivedEvents} callbacks)");
        else if (r.ReceivedEvents > 0)
            Console.WriteLine($"PARTIAL — RUNTIME ({r.ReceivedEvents}/{r.ExpectedEvents} callbacks)");
        else
            Console.WriteLine($"NOT EXECUTED (no callbacks received)");

        Console.WriteLine($"═══════════════════════════════════════════════════════════════\n");
    }

    #endregion

    #region Analysis — Passive Mode

    /// <summary>
    /// Works like the controlled analysis, but without an expected count, ordering check or
    /// interval statistics; duplicates use the same personnel code and device timestamp key. First
    /// and last times use min and max, so they do not depend on list order. Empty input gives zero
    /// counts, null first and last times, and IDLE status.
    /// </summary>
    private PassiveResult AnalyzePassive(
        EnvironmentMetadata env, 
        List<EventRecord> events, 
        Stopwatch sw)
    {
        // Thread distribution
        var threadIds = events.Select(e => e.CallbackThreadId).Distinct().ToList();

        // Duplicate candidates
        var duplicateCandidates = events
            .GroupBy(e => new { e.PersonnelCode, e.DeviceTimestamp })
            .Where(g => g.Count() > 1)
            .Sum(g => g.Count() - 1);

        // Unique personnel
        var uniquePersonnel = events.Select(e => e.PersonnelCode).Distinct().ToList();

        // Callback duration
        var durations = events
            .Select(e => e.CallbackDurationMs)
            .Where(d => d > 0)
            .OrderBy(d => d)
            .ToList();

        // Five callbacks in which one punch arrived three times give 2 duplicate candidates and 3
        // unique events.
        return new PassiveResult
        {
            Environment = env,
            Events = events.OrderBy(e => e.LocalSequence).ToList(),
            Mode = "Passive",
            ObservationDurationMs = sw.ElapsedMilliseconds,
            RealtimeCallbacks = events.Count,
            UniqueEvents = events.Count - duplicateCandidates,
            UniquePersonnelCount = uniquePersonnel.Count,
            DuplicateCandidates = duplicateCandidates,
            UniqueThreadCount = threadIds.Count,
            ThreadIds = threadIds,
            AvgCallbackDurationMs = durations.Any() ? durations.Average() : 0,
            MaxCallbackDurationMs = durations.Any() ? durations.Max() : 0,
            FirstEventUtc = events.Any() ? events.Min(e => e.CallbackTimestamp) : null,
            LastEventUtc = events.Any() ? events.Max(e => e.CallbackTimestamp) : null,
            ConnectionStatus = events.Count > 0 ? "ACTIVE" : "IDLE (no events observed)"
        };
    }

    /// <summary>
    /// Prints the result; the classification depends only on whether any callback arrived.
    /// </summary>
    private void PrintPassiveSummary(PassiveResult r)
    {
        Console.WriteLine($"\n═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"TEST 1B RESULTS — PASSIVE WEEKEND OBSERVATION");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"Mode:                     Passive");
        Console.WriteLine($"ObservationDuration:      {r.ObservationDurationMs}ms ({r.ObservationDurationMs/60000.0:F1} min)");
        Console.WriteLine($"");
        Console.WriteLine($"EVENT COUNTS:");
        Console.WriteLine($"  RealtimeCallbacks:   {r.RealtimeCallbacks}");
        Console.WriteLine($"  UniqueEvents:        {r.UniqueEvents}");
        Console.WriteLine($"  UniquePersonnel:     {r.UniquePersonnelCount}");
        Console.WriteLine($"  DuplicateCandidates: {r.DuplicateCandidates}");
        Console.WriteLine($"");
        Console.WriteLine($"THREAD DISTRIBUTION:");
        Console.WriteLine($"  Unique threads:      {r.UniqueThreadCount}");
        Console.WriteLine($"  Thread IDs:          [{string.Join(", ", r.ThreadIds)}]");
        Console.WriteLine($"");
        Console.WriteLine($"CALLBACK DURATION (ms):");
        Console.WriteLine($"  Avg:                 {r.AvgCallbackDurationMs:F4}");
        Console.WriteLine($"  Max:                 {r.MaxCallbackDurationMs:F4}");
        Console.WriteLine($"");
        Console.WriteLine($"OBSERVATION WINDOW:");
        Console.WriteLine($"  FirstEventUtc:       {r.FirstEventUtc?.ToString("O") ?? "N/A"}");
        Console.WriteLine($"  LastEventUtc:        {r.LastEventUtc?.ToString("O") ?? "N/A"}");
        Console.WriteLine($"  ConnectionStatus:    {r.ConnectionStatus}");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");

        Console.WriteLine($"\nCLASSIFICATION:");
        if (r.RealtimeCallbacks > 0)
            Console.WriteLine($"OBSERVED — RUNTIME ({r.RealtimeCallbacks} natural events in observation window)");
        else
            Console.WriteLine($"NO_NATURAL_EVENTS (observation complete, zero callbacks)");

        Console.WriteLine($"═══════════════════════════════════════════════════════════════\n");
    }

    #endregion

    #region Output Writers

    /// <summary>
    /// Writes one CSV row per event, in the result's sequence order, and the whole result, events
    /// included, as indented JSON. Both file names use the run's UTC start time to the second.
    /// </summary>
    private void WriteOutput(ControlledResult r)
    {
        var ts = r.Environment.Timestamp;
        var csvPath = Path.Combine(_outputDir, $"test1a_controlled_{ts:yyyyMMdd_HHmmss}.csv");
        var jsonPath = Path.Combine(_outputDir, $"test1a_summary_{ts:yyyyMMdd_HHmmss}.json");

        // CSV
        var sb = new StringBuilder();
        sb.AppendLine("LocalSequence,CallbackTimestamp,ThreadId,ApartmentState,CallbackDurationMs,PersonnelCode,DeviceTimestamp,PunchType,VerifyMode,WorkCode,DeviceIP,DevicePort,ReceivedAfterMs");
        foreach (var e in r.Events)
            sb.AppendLine($"{e.LocalSequence},{e.CallbackTimestamp:O},{e.CallbackThreadId},{e.CallbackApartmentState},{e.CallbackDurationMs:F4},{e.PersonnelCode},{e.DeviceTimestamp:O},{e.PunchType},{e.VerifyMode},{e.WorkCode},{e.DeviceIP},{e.DevicePort},{e.CallbackReceivedAfterMs}");
        File.WriteAllText(csvPath, sb.ToString());

        // JSON
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));

        Console.WriteLine($"[OUTPUT] CSV:     {csvPath}");
        Console.WriteLine($"[OUTPUT] JSON:    {jsonPath}");
    }

    /// <summary>
    /// Same layout as WriteOutput, with passive file name prefixes and a PassiveResult as the JSON
    /// body.
    /// </summary>
    private void WriteOutputPassive(PassiveResult r)
    {
        var ts = r.Environment.Timestamp;
        var csvPath = Path.Combine(_outputDir, $"test1b_passive_{ts:yyyyMMdd_HHmmss}.csv");
        var jsonPath = Path.Combine(_outputDir, $"test1b_summary_{ts:yyyyMMdd_HHmmss}.json");

        // CSV
        var sb = new StringBuilder();
        sb.AppendLine("LocalSequence,CallbackTimestamp,ThreadId,ApartmentState,CallbackDurationMs,PersonnelCode,DeviceTimestamp,PunchType,VerifyMode,WorkCode,DeviceIP,DevicePort,ReceivedAfterMs");
        foreach (var e in r.Events)
            sb.AppendLine($"{e.LocalSequence},{e.CallbackTimestamp:O},{e.CallbackThreadId},{e.CallbackApartmentState},{e.CallbackDurationMs:F4},{e.PersonnelCode},{e.DeviceTimestamp:O},{e.PunchType},{e.VerifyMode},{e.WorkCode},{e.DeviceIP},{e.DevicePort},{e.CallbackReceivedAfterMs}");
        File.WriteAllText(csvPath, sb.ToString());

        // JSON
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }));

        Console.WriteLine($"[OUTPUT] CSV:     {csvPath}");
        Console.WriteLine($"[OUTPUT] JSON:    {jsonPath}");
    }

    /// <summary>
    /// Called at test start on the test thread; the UTC Timestamp set here also names the output
    /// files.
    /// </summary>
    private EnvironmentMetadata CreateEnvironmentMetadata(string testId, string testName)
    {
        return new EnvironmentMetadata
        {
            TestID = testId,
            TestName = testName,
            Timestamp = DateTime.UtcNow,
            MachineName = Environment.MachineName,
            OSVersion = Environment.OSVersion.ToString(),
            DotNetVersion = Environment.Version.ToString(),
            DeviceIP = _deviceIp,
            DevicePort = _devicePort,
            CommKey = _commKey,
            MachineNumber = _machineNumber,
            ProcessID = Environment.ProcessId,
            ThreadID = Thread.CurrentThread.ManagedThreadId,
            ApartmentState = Thread.CurrentThread.GetApartmentState().ToString()
        };
    }

    /// <summary>
    /// Failure path for the controlled test: it analyzes the list as it stands, then writes the
    /// status and error over the default COMPLETED before saving, so the JSON records why the run
    /// stopped.
    /// </summary>
    private void WriteAndReturn(
        EnvironmentMetadata env, 
        List<EventRecord> events, 
        Stopwatch sw, 
        string status, 
        string error,
        int expected)
    {
        Console.WriteLine($"[ERROR] {error}");
        var result = AnalyzeControlled(env, events, sw, expected);
        result.SummaryStatus = status;
        result.SummaryError = error;
        WriteOutput(result);
        PrintControlledSummary(result);
    }

    /// <summary>
    /// Passive counterpart: the status replaces the ACTIVE or IDLE value set by AnalyzePassive and
    /// is also the error line printed.
    /// </summary>
    private void WriteAndReturnPassive(
        EnvironmentMetadata env, 
        List<EventRecord> events, 
        Stopwatch sw, 
        string status)
    {
        Console.WriteLine($"[ERROR] {status}");
        var result = AnalyzePassive(env, events, sw);
        result.ConnectionStatus = status;
        WriteOutputPassive(result);
        PrintPassiveSummary(result);
    }

    #endregion
}
