/*
 * Runs a long live session against one device through the SDK's COM object and reports on it. A
 * dedicated thread connects, registers for events and hooks the attendance callback. A pooled task
 * then probes ReadRTLog and GetRTLog at a fixed interval. The test method only sleeps for the
 * configured duration, or until Ctrl+C. It then cancels the shared token, which ends the probe
 * loop, so the dedicated thread unhooks the callback, prints and saves the report, and
 * disconnects. All counters live in one Metrics instance written from the callback thread, the
 * probe task and the dedicated thread, so most updates go through Interlocked.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;
using Xunit.Abstractions;
using zkemkeeper;

namespace ZKTecoSyncService.Tests
{
    /// <summary>
    /// TEST-LIVE24H-RT-HEALTH: Verify whether the SDK's internal RT client remains alive over time
    /// using strict validation: Connect_Net, RegEvent, then periodic ReadRTLog/GetRTLog probes.
    /// </summary>
    [Trait("Category", "External")]
    public class TEST_LIVE24H_RT_HEALTH
    {
        private readonly ITestOutputHelper _output;
        private readonly string _ip;
        private readonly int _port;
        private readonly int _commKey;
        private readonly int _machine;
        /// <summary>
        /// A fractional value is allowed, e.g. 0.5 gives a 30-minute run through
        /// TimeSpan.FromHours.
        /// </summary>
        private readonly double _durationHours;
        private readonly int _rtProbeIntervalSec;

        /// <summary>
        /// Every setting comes from an environment variable, and a missing or unparsable value
        /// silently falls back to its default, so a port of "abc" becomes 4370.
        /// </summary>
        public TEST_LIVE24H_RT_HEALTH(ITestOutputHelper output)
        {
            _output = output;
            _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.221";
            _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
            _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var ck) ? ck : 0;
            _machine = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var m) ? m : 1;
            _durationHours = double.TryParse(Environment.GetEnvironmentVariable("TEST_DURATION_HOURS"), out var h) ? h : 24;
            _rtProbeIntervalSec = int.TryParse(Environment.GetEnvironmentVariable("RT_PROBE_INTERVAL_SEC"), out var rp) ? rp : 30;
        }

        /// <summary>
        /// Each message goes both to the console, for watching a live run, and to the xUnit output
        /// helper, which attaches it to the test result.
        /// </summary>
        private void Log(string msg)
        {
            Console.WriteLine(msg);
            _output.WriteLine(msg);
        }

        /// <summary>
        /// Nothing is asserted here; the outcome is the classification that PrintReport writes at
        /// the end of the session.
        /// </summary>
        [Fact]
        [Trait("Category", "Live")]
        public async Task TEST_LIVE24H_RT_HEALTH_VerifyInternalRTClientAlive()
        {
            Log("╔══════════════════════════════════════════════════════════╗");
            Log("║  TEST_LIVE24H_RT_HEALTH                                    ║");
            Log("║  Verifying if SDK's internal RT client remains alive       ║");
            Log($"║  Target: {_ip}:{_port}                                       ║");
            Log($"║  Duration: {_durationHours}h | Probe interval: {_rtProbeIntervalSec}s                      ║");
            Log("╚══════════════════════════════════════════════════════════╝");

            var startTime = DateTime.UtcNow;
            var duration = TimeSpan.FromHours(_durationHours);
            // Keys are enroll numbers and the byte values are unused, so this acts as a concurrent
            // set shared by the callback and the report.
            var personnelSet = new ConcurrentDictionary<string, byte>();

            var metrics = new Metrics();
            metrics.SessionStart = startTime;
            metrics.SessionEnd = startTime + duration;

            // Only the test method cancels this token, after the wait ends; it stops the probe
            // loop, while the Ctrl+C source below only shortens the wait.
            var cts = new CancellationTokenSource();

            // This thread owns the COM object from creation to release. No apartment state is set
            // before Start, so the first log line records whatever the runtime reports.
            var dispatcherThread = new Thread(() =>
            {
                Log($"  [DEDICATED THREAD] Id={Environment.CurrentManagedThreadId}, Apartment={Thread.CurrentThread.GetApartmentState()}");

                var zkem = new CZKEMClass();
                try
                {
                    // A password is set only for a positive key; zero or a negative value leaves
                    // none.
                    if (_commKey > 0) zkem.SetCommPassword(_commKey);

                    // 1. Connect_Net
                    Log("  [SESSION] Step 1: Connect_Net...");
                    var sw = Stopwatch.StartNew();
                    bool connected = zkem.Connect_Net(_ip, _port);
                    sw.Stop();
                    // One connect attempt is made per session, so this count is only ever 0 or 1.
                    metrics.ConnectNetCount = connected ? 1 : 0;

                    if (!connected)
                    {
                        // Starting at -1 means the log shows -1 if GetLastError throws, rather
                        // than a value that was never read.
                        int err = -1;
                        try { zkem.GetLastError(ref err); } catch { }
                        metrics.LastError = $"Connect_Net failed, error={err}, elapsed={sw.ElapsedMilliseconds}ms";
                        Log($"  ✗ Connect_Net FAILED: native error={err}, elapsed={sw.ElapsedMilliseconds}ms");
                        metrics.SessionAlive = false;
                        metrics.SessionEnd = DateTime.UtcNow;
                        // The finally block still runs after this return, so the report is printed
                        // and the object is disconnected and released.
                        return;
                    }
                    Log($"  ✓ Connect_Net SUCCESS ({sw.ElapsedMilliseconds}ms)");

                    // 2. RegEvent with all daily-used event types
                    Log("  [SESSION] Step 2: RegEvent(machine=1, 0xFFFF)...");
                    sw.Restart();
                    // 65535 sets all sixteen low bits of the event mask for the configured machine
                    // number.
                    bool regOk = zkem.RegEvent(_machine, 65535);
                    sw.Stop();
                    metrics.RegEventCount = regOk ? 1 : 0;

                    // A failed registration marks the session as not alive but does not stop it;
                    // the callback is still attached and the probes still run.
                    if (!regOk)
                    {
                        int err = -1;
                        try { zkem.GetLastError(ref err); } catch { }
                        metrics.LastError = $"RegEvent failed, error={err}, elapsed={sw.ElapsedMilliseconds}ms";
                        Log($"  ✗ RegEvent FAILED: machine={_machine}, error={err}");
                        metrics.SessionAlive = false;
                    }
                    else
                    {
                        Log($"  ✓ RegEvent SUCCESS ({sw.ElapsedMilliseconds}ms)");
                    }

                    // 3. Callback handler
                    _IZKEMEvents_OnAttTransactionExEventHandler callbackHandler = (enrollNumber, isInValid, attState, verifyMethod, year, month, day, hour, minute, second, workCode) =>
                    {
                        var sw2 = Stopwatch.StartNew();
                        var cbTime = DateTime.UtcNow;

                        // Increment returns the new value, so exactly one invocation sees 1 and
                        // records the first thread, apartment and time.
                        long total = Interlocked.Increment(ref metrics.CallbackTotal);
                        if (total == 1)
                        {
                            metrics.CallbackThreadId = Environment.CurrentManagedThreadId;
                            metrics.CallbackApartment = Thread.CurrentThread.GetApartmentState();
                            metrics.FirstCallbackAt = cbTime;
                        }
                        // This is a plain overwrite; if callbacks overlap, the last writer wins.
                        metrics.LastCallbackAt = cbTime;

                        // An enroll number already in the set is a repeat; e.g. events A, B, A, C
                        // count one duplicate.
                        bool repeated = !personnelSet.TryAdd(enrollNumber, 0);
                        metrics.CallbackUniquePersonnel = personnelSet.Count;

                        if (repeated)
                            Interlocked.Increment(ref metrics.CallbackDuplicateCount);

                        sw2.Stop();
                        // These are Stopwatch ticks, not TimeSpan ticks; PrintReport converts them
                        // with Stopwatch.Frequency.
                        long dur = sw2.ElapsedTicks;
                        // Lock-free minimum: it retries until the stored value is already no
                        // larger than dur or the swap succeeds. E.g. from the sentinel
                        // long.MaxValue, a 500-tick callback stores 500, and a later 800-tick one
                        // leaves it unchanged.
                        long prevMin;
                        do { prevMin = Interlocked.Read(ref metrics.CallbackMinDurationTicks); }
                        while (dur < prevMin && Interlocked.CompareExchange(ref metrics.CallbackMinDurationTicks, dur, prevMin) != prevMin);

                        // Same pattern for the maximum, starting from the long.MinValue sentinel,
                        // so the first callback always replaces it.
                        long prevMax;
                        do { prevMax = Interlocked.Read(ref metrics.CallbackMaxDurationTicks); }
                        while (dur > prevMax && Interlocked.CompareExchange(ref metrics.CallbackMaxDurationTicks, dur, prevMax) != prevMax);

                        Interlocked.Add(ref metrics.CallbackTotalDurationTicks, dur);

                        Log($"  [CALLBACK #{total}] {enrollNumber} | {year}-{month:D2}-{day:D2} {hour:D2}:{minute:D2}:{second:D2} | " +
                            $"Thread {Environment.CurrentManagedThreadId} ({Thread.CurrentThread.GetApartmentState()}) | {sw2.Elapsed.TotalMilliseconds:F3}ms");
                    };

                    // The handler is attached only after RegEvent, so any event raised before this
                    // point has no handler to reach.
                    zkem.OnAttTransactionEx += callbackHandler;

                    // 4. RT Monitor loop with periodic Read/GetRTLog probes
                    Log("  [SESSION] Step 3: RT monitor loop (Read/GetRTLog every " + _rtProbeIntervalSec + "s)...");

                    // The probes run on a thread-pool task, not on the thread that created the COM
                    // object. Each round waits one full interval first, so a run shorter than the
                    // interval makes no probe at all.
                    var monitorTask = Task.Run(async () =>
                    {
                        // The session never reconnects itself, so a failing ReadRTLog after a
                        // passing one is an unexpected disconnect, and a passing one after that a
                        // reconnect the SDK made on its own.
                        bool readRtAlive = true;
                        while (!cts.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // Cancellation during the delay throws and ends the loop.
                                // Cancellation during a probe is only noticed at the next loop
                                // check.
                                await Task.Delay(TimeSpan.FromSeconds(_rtProbeIntervalSec), cts.Token);
                            }
                            catch (OperationCanceledException) { break; }

                            // Probe ReadRTLog
                            var probeSw = Stopwatch.StartNew();
                            try
                            {
                                bool ok = zkem.ReadRTLog(_machine);
                                probeSw.Stop();
                                Interlocked.Increment(ref metrics.ReadRTLogTotal);
                                if (ok) Interlocked.Increment(ref metrics.ReadRTLogSuccess);
                                else Interlocked.Increment(ref metrics.ReadRTLogFailure);
                                // Transition counting: with readRtAlive starting true, the results
                                // true, false, false, true give one unexpected disconnect and one
                                // spontaneous reconnect. The conditional ref picks which counter
                                // to bump.
                                if (ok != readRtAlive)
                                    Interlocked.Increment(ref ok ? ref metrics.SpontaneousReconnects : ref metrics.UnexpectedDisconnects);
                                readRtAlive = ok;
                                Log($"  [RT_PROBE] ReadRTLog={ok} ({probeSw.ElapsedMilliseconds}ms)");
                            }
                            catch (Exception ex)
                            {
                                // An exception leaves readRtAlive unchanged, so it neither counts
                                // as a transition nor resets the tracked state.
                                probeSw.Stop();
                                Interlocked.Increment(ref metrics.ReadRTLogTotal);
                                Interlocked.Increment(ref metrics.ReadRTLogFailure);
                                Interlocked.Increment(ref metrics.Exceptions);
                                Log($"  [RT_PROBE] ReadRTLog EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                            }

                            // Probe GetRTLog
                            var getProbeSw = Stopwatch.StartNew();
                            try
                            {
                                // GetRTLog results are counted but do not feed the disconnect and
                                // reconnect tracking.
                                bool ok = zkem.GetRTLog(_machine);
                                getProbeSw.Stop();
                                Interlocked.Increment(ref metrics.GetRTLogTotal);
                                if (ok) Interlocked.Increment(ref metrics.GetRTLogSuccess);
                                else Interlocked.Increment(ref metrics.GetRTLogFailure);
                                Log($"  [RT_PROBE] GetRTLog={ok} ({getProbeSw.ElapsedMilliseconds}ms)");
                            }
                            catch (Exception ex)
                            {
                                getProbeSw.Stop();
                                Interlocked.Increment(ref metrics.GetRTLogTotal);
                                Interlocked.Increment(ref metrics.GetRTLogFailure);
                                Interlocked.Increment(ref metrics.Exceptions);
                                // Only GetRTLog exceptions overwrite LastError in this loop;
                                // ReadRTLog exceptions are only counted and logged.
                                metrics.LastError = $"GetRTLog: {ex.GetType().Name}: {ex.Message}";
                                Log($"  [RT_PROBE] GetRTLog EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                            }

                            metrics.SessionAlive = true;
                        }
                    });

                    // Wait for monitor to complete after cancellation
                    monitorTask.Wait();

                    // Cleanup
                    zkem.OnAttTransactionEx -= callbackHandler;
                }
                catch (Exception ex)
                {
                    // An exception thrown by the SDK calls, the subscription or the wait on the
                    // probe task lands here and ends the session early.
                    metrics.LastError = ex.GetType().Name + ": " + ex.Message;
                    Log("  ✗ EXCEPTION: " + metrics.LastError);
                    Interlocked.Increment(ref metrics.Exceptions);
                    metrics.SessionAlive = false;
                }
                finally
                {
                    // This runs on every exit, including the early return after a failed connect.
                    // The report is built before Disconnect, and release comes last because the
                    // object cannot be used after ReleaseComObject. Each cleanup call is wrapped
                    // so that one failing does not skip the other.
                    metrics.SessionEnd = DateTime.UtcNow;
                    PrintReport(metrics, personnelSet);

                    try { zkem.Disconnect(); } catch { }
                    try { Marshal.ReleaseComObject(zkem); } catch { }
                }
            });

            // As a background thread it cannot keep the process alive if the Join below times out.
            dispatcherThread.IsBackground = true;

            // Ctrl+C handler
            var ctrlCcts = new CancellationTokenSource();
            // Setting e.Cancel stops Ctrl+C from killing the process. It only cuts the wait short,
            // so the normal shutdown path still runs and the report is still written.
            var consoleCancel = new ConsoleCancelEventHandler((s, e) =>
            {
                e.Cancel = true;
                Log("\n  [CTRL+C] Early termination requested...");
                ctrlCcts.Cancel();
            });
            Console.CancelKeyPress += consoleCancel;

            dispatcherThread.Start();

            Log($"\n  [LIVE SESSION MODE] Running for {_durationHours}h. Press Ctrl+C for early termination.\n");

            try
            {
                // Both the full duration and a Ctrl+C reach the same cancel-and-join sequence; the
                // cancellation exception is swallowed.
                await Task.Delay(duration, ctrlCcts.Token);
            }
            catch (OperationCanceledException) { }

            Log("\n  [DURATION COMPLETE] Requesting session termination...");
            cts.Cancel();

            // The join waits at most two minutes, covering an in-flight probe plus the report. If
            // the thread is still running after that, the test returns anyway.
            try { dispatcherThread.Join(TimeSpan.FromMinutes(2)); } catch { }

            // The handler is removed so it does not outlive this test in the process.
            Console.CancelKeyPress -= consoleCancel;
            await Task.Delay(500);
        }

        /// <summary>
        /// This is called once, from the dedicated thread's finally block. It builds the text
        /// report, logs it and writes it to a timestamped file in the test binaries' directory.
        /// </summary>
        private void PrintReport(Metrics m, ConcurrentDictionary<string, byte> personnel)
        {
            var duration = m.SessionEnd - m.SessionStart;
            // The sentinels mean no callback was seen, which is reported as 0. Otherwise ticks
            // divided by Frequency, times 1000, gives milliseconds: 5000 ticks at a frequency of
            // 10,000,000 is 0.5 ms.
            double minMs = m.CallbackMinDurationTicks == long.MaxValue ? 0 :
                (double)m.CallbackMinDurationTicks / Stopwatch.Frequency * 1000;
            double maxMs = m.CallbackMaxDurationTicks == long.MinValue ? 0 :
                (double)m.CallbackMaxDurationTicks / Stopwatch.Frequency * 1000;
            // Average is total ticks over callback count, guarded against division by zero when no
            // callback arrived.
            double avgMs = m.CallbackTotal > 0 ?
                (double)m.CallbackTotalDurationTicks / m.CallbackTotal / Stopwatch.Frequency * 1000 : 0;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");
            sb.AppendLine("  TEST_LIVE24H_RT_HEALTH — FINAL REPORT");
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");
            sb.AppendLine();
            sb.AppendLine("  SESSION");
            sb.AppendLine("  ─────────────────────────────────────────────");
            sb.AppendLine($"    Start:             {m.SessionStart:yyyy-MM-dd HH:mm:ss.fff} UTC");
            sb.AppendLine($"    End:               {m.SessionEnd:yyyy-MM-dd HH:mm:ss.fff} UTC");
            sb.AppendLine($"    Duration:          {duration.TotalHours:F2}h ({duration.TotalMinutes:F0} min)");
            sb.AppendLine($"    Alive at end:      {m.SessionAlive}");
            sb.AppendLine();
            sb.AppendLine("  CONNECTION");
            sb.AppendLine("  ─────────────────────────────────────────────");
            sb.AppendLine($"    Connect_Net count: {m.ConnectNetCount}");
            sb.AppendLine($"    RegEvent count:    {m.RegEventCount}");
            sb.AppendLine();
            sb.AppendLine("  READRTLOG");
            sb.AppendLine("  ─────────────────────────────────────────────");
            sb.AppendLine($"    Total:             {Interlocked.Read(ref m.ReadRTLogTotal)}");
            sb.AppendLine($"    Success:           {Interlocked.Read(ref m.ReadRTLogSuccess)}");
            sb.AppendLine($"    Failure:           {Interlocked.Read(ref m.ReadRTLogFailure)}");
            sb.AppendLine();
            sb.AppendLine("  GETRTLOG");
            sb.AppendLine("  ─────────────────────────────────────────────");
            sb.AppendLine($"    Total:             {Interlocked.Read(ref m.GetRTLogTotal)}");
            sb.AppendLine($"    Success:           {Interlocked.Read(ref m.GetRTLogSuccess)}");
            sb.AppendLine($"    Failure:           {Interlocked.Read(ref m.GetRTLogFailure)}");
            sb.AppendLine();
            sb.AppendLine("  LIVE CALLBACK (OnAttTransactionEx)");
            sb.AppendLine("  ─────────────────────────────────────────────");
            sb.AppendLine($"    Total:             {Interlocked.Read(ref m.CallbackTotal)}");
            sb.AppendLine($"    Unique personnel:  {m.CallbackUniquePersonnel}");
            sb.AppendLine($"    Duplicate count:   {Interlocked.Read(ref m.CallbackDuplicateCount)}");
            // A default DateTime means no callback ever set the field.
            sb.AppendLine($"    First callback:    {(m.FirstCallbackAt == default ? "N/A" : m.FirstCallbackAt.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC")}");
            sb.AppendLine($"    Last callback:     {(m.LastCallbackAt == default ? "N/A" : m.LastCallbackAt.ToString("yyyy-MM-dd HH:mm:ss.fff") + " UTC")}");
            sb.AppendLine($"    Thread ID:         {m.CallbackThreadId}");
            sb.AppendLine($"    Apartment:         {m.CallbackApartment}");
            sb.AppendLine($"    Min duration:      {minMs:F3}ms");
            sb.AppendLine($"    Max duration:      {maxMs:F3}ms");
            sb.AppendLine($"    Avg duration:      {avgMs:F3}ms");
            sb.AppendLine();
            sb.AppendLine("  PERSONNEL");
            sb.AppendLine("  ─────────────────────────────────────────────");
            // Every distinct enroll number seen is listed, in the dictionary's unspecified order.
            foreach (var p in personnel.Keys)
                sb.AppendLine($"    {p}");
            sb.AppendLine();
            sb.AppendLine("  ERRORS");
            sb.AppendLine("  ─────────────────────────────────────────────");
            sb.AppendLine($"    Exceptions:             {Interlocked.Read(ref m.Exceptions)}");
            sb.AppendLine($"    Unexpected disconnects: {Interlocked.Read(ref m.UnexpectedDisconnects)}");
            sb.AppendLine($"    Spontaneous reconnects: {Interlocked.Read(ref m.SpontaneousReconnects)}");
            sb.AppendLine($"    Last error:             {m.LastError}");
            sb.AppendLine();
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");
            sb.AppendLine("  CLASSIFICATION");
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");

            // PROVEN needs at least one callback and no exceptions, disconnects or reconnects.
            // PARTIALLY_PROVEN tolerates exceptions and disconnects but still needs a callback and
            // no reconnect. E.g. 10 callbacks, 2 exceptions, 1 disconnect and 0 reconnects give
            // PARTIALLY_PROVEN. Probe failure counts do not enter the classification.
            long cbTotal = Interlocked.Read(ref m.CallbackTotal);
            long exceptions = Interlocked.Read(ref m.Exceptions);
            long unexpectedDisc = Interlocked.Read(ref m.UnexpectedDisconnects);
            long spontaneousReconn = Interlocked.Read(ref m.SpontaneousReconnects);

            string essiClass;
            if (exceptions == 0 && unexpectedDisc == 0 && spontaneousReconn == 0 && cbTotal > 0)
                essiClass = "LIVE_SESSION_STABILITY_PROVEN";
            else if (cbTotal > 0 && spontaneousReconn == 0)
                essiClass = "LIVE_SESSION_STABILITY_PARTIALLY_PROVEN";
            else
                essiClass = "LIVE_SESSION_STABILITY_NOT_PROVEN";

            sb.AppendLine($"    {essiClass}");
            sb.AppendLine();
            // This line is fixed text, since this test never calls the bulk log-reading methods.
            sb.AppendLine("  FULL_READ_INTERACTION_STABILITY: NOT_TESTED");
            sb.AppendLine("  (ReadGeneralLogData / SSR_GetGeneralLogData not exercised)");
            sb.AppendLine("═══════════════════════════════════════════════════════════════════");

            Log(sb.ToString());

            // The name carries the UTC time to the second, so two reports written in the same
            // second share a path and the later one replaces the earlier.
            var reportPath = Path.Combine(AppContext.BaseDirectory,
                $"TEST_LIVE24H_RT_HEALTH_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(reportPath, sb.ToString());
            Log($"\n  Report saved: {reportPath}");
        }

        /// <summary>
        /// The counters are public fields so they can be passed by ref to Interlocked. The rest are
        /// properties with plain reads and writes. The minimum and maximum start at sentinels that
        /// PrintReport checks for.
        /// </summary>
        private sealed class Metrics
        {
            public long ReadRTLogTotal;
            public long ReadRTLogSuccess;
            public long ReadRTLogFailure;
            public long GetRTLogTotal;
            public long GetRTLogSuccess;
            public long GetRTLogFailure;
            public long CallbackTotal;
            /// <summary>
            /// This is a plain write of the set's current count, taken after each TryAdd.
            /// </summary>
            public long CallbackUniquePersonnel;
            public long CallbackDuplicateCount;
            public long CallbackTotalDurationTicks;
            public long CallbackMinDurationTicks = long.MaxValue;
            public long CallbackMaxDurationTicks = long.MinValue;
            public long Exceptions;
            public long UnexpectedDisconnects;
            public long SpontaneousReconnects;
            public DateTime SessionStart { get; set; }
            public DateTime SessionEnd { get; set; }
            public int ConnectNetCount { get; set; }
            public int RegEventCount { get; set; }
            public DateTime FirstCallbackAt { get; set; }
            public DateTime LastCallbackAt { get; set; }
            public int CallbackThreadId { get; set; }
            public ApartmentState CallbackApartment { get; set; }
            public bool SessionAlive { get; set; }
            public string LastError { get; set; } = "";
        }
    }
}
