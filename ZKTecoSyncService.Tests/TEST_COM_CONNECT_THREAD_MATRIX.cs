/*
 * Runs xUnit tests that create a zkemkeeper CZKEMClass COM object and call Connect_Net on a device
 * whose address, port and comm key come from environment variables, varying which thread and COM
 * apartment performs each step. Scenarios A to D go through RunScenario, which either creates and
 * connects on one new thread or uses a creator thread that stays alive until a separate connector
 * thread signals it has finished. Scenario E creates the object on the test's own thread and makes
 * the connect call on a new STA thread. Each path fills one ScenarioResult from worker threads,
 * releases the COM object in a finally block, and logs the outcome through PrintResult without
 * asserting anything.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using zkemkeeper;

namespace ZKTecoSyncService.Tests
{
    /// <summary>
    /// Case matrix: COM objekt létrehozás vs Connect_Net szálinterakció.
    ///
    /// A-D szcenáriók CSAK tesztelési célokra vannak.
    /// Production model csak E szcenáriót használhat.
    /// </summary>
    [Trait("Category", "External")]
    public class TEST_COM_CONNECT_THREAD_MATRIX
    {
        /// <summary>
        /// xUnit's per-test output sink; Log writes every line here as well as to the console.
        /// </summary>
        private readonly ITestOutputHelper _output;
        private readonly string _ip;
        private readonly int _port;
        private readonly int _commKey;

        public TEST_COM_CONNECT_THREAD_MATRIX(ITestOutputHelper output)
        {
            _output = output;
            // The fallback address is used whenever the variable is unset.
            _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.221";
            // An unset or non-integer value falls back to 4370, so "abc" yields 4370.
            _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
            // The default of 0 means SetCommPassword is skipped, because only keys above zero are
            // applied.
            _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var k) ? k : 0;
        }

        /// <summary>
        /// Writing to both targets makes the trace visible in a console run and in the xUnit test
        /// output.
        /// </summary>
        private void Log(string msg)
        {
            Console.WriteLine(msg);
            _output.WriteLine(msg);
        }

        [Fact]
        public void ScenarioA_MTA_Create_MTA_Connect()
        {
            // One new MTA thread both creates the object and connects.
            RunScenario("A", ApartmentState.MTA, sameThread: true);
        }

        [Fact]
        public void ScenarioB_STA_Create_STA_Connect()
        {
            // One new STA thread both creates the object and connects.
            RunScenario("B", ApartmentState.STA, sameThread: true);
        }

        [Fact]
        public void ScenarioC_MTA_Create_STA_Connect()
        {
            // The object is created on an MTA thread, and Connect_Net is called from a separate
            // STA thread.
            RunScenario("C", ApartmentState.MTA, sameThread: false, connectApartment: ApartmentState.STA);
        }

        [Fact]
        public void ScenarioD_STA_Create_MTA_Connect()
        {
            // The object is created on an STA thread, and Connect_Net is called from a separate
            // MTA thread.
            RunScenario("D", ApartmentState.STA, sameThread: false, connectApartment: ApartmentState.MTA);
        }

        /// <summary>
        /// Scenario E — Production model: MTA create → STA all calls in one thread.
        /// This is the only scenario the production service is allowed to use.
        /// </summary>
        [Fact]
        public void ScenarioE_ProductionModel_MTA_Create_STA_AllCalls()
        {
            // Filled by both the calling thread and the STA thread, then read here after the wait.
            var r = new ScenarioResult
            {
                Scenario = "E-PRODUCTION",
                Pid = Environment.ProcessId
            };

            Log($"\n╔══════════════════════════════════════════════════════════════╗");
            Log($"║  SCENARIO E — PRODUCTION MODEL: MTA create → STA all calls ║");
            Log($"║  Target: {_ip}:{_port}                                      ║");
            Log($"╚══════════════════════════════════════════════════════════════╝\n");

            CZKEMClass? zkem = null;
            Exception? captured = null;

            try
            {
                // Create thread (calling thread)
                r.CreateThreadId = Thread.CurrentThread.ManagedThreadId;
                // The apartment is recorded rather than set, so CreateApartment shows whatever the
                // test runner's thread uses.
                r.CreateApartment = Thread.CurrentThread.GetApartmentState();
                Log($"  [CALLING THREAD] Id={r.CreateThreadId}, Apartment={r.CreateApartment}");

                // Create COM object on calling thread
                zkem = new CZKEMClass();
                // Only a positive key is passed to SetCommPassword.
                if (_commKey > 0) zkem.SetCommPassword(_commKey);
                Log($"  [CALLING THREAD] CZKEMClass created, CommKey={_commKey}");

                // Spawn STA thread for ALL subsequent calls
                var connectDone = new ManualResetEventSlim(false);
                // The lambda captures zkem, r and captured, so its writes are visible to the test
                // thread once connectDone is set or the joins end.
                var connectThread = new Thread(() =>
                {
                    r.ConnectThreadId = Thread.CurrentThread.ManagedThreadId;
                    r.ConnectApartment = Thread.CurrentThread.GetApartmentState();
                    Log($"  [STA THREAD] Id={r.ConnectThreadId}, Apartment={r.ConnectApartment}");

                    var aptBefore = Thread.CurrentThread.GetApartmentState();
                    Log($"  [STA THREAD] Apartment before COM: {aptBefore}");

                    var sw = Stopwatch.StartNew();
                    try
                    {
                        // The object was created on the calling thread, so this call is made from
                        // a different thread and apartment than the creation.
                        r.ConnectResult = zkem.Connect_Net(_ip, _port);
                    }
                    catch (Exception ex)
                    {
                        captured = ex;
                        r.Exception = $"{ex.GetType().Name}: {ex.Message}";
                    }
                    sw.Stop();

                    r.ConnectDurationMs = sw.Elapsed.TotalMilliseconds;

                    // LastError is only queried when Connect_Net returned false without throwing,
                    // and it stays -1 if GetLastError itself throws.
                    if (!r.ConnectResult && captured == null)
                    {
                        int lastError = -1;
                        try { zkem.GetLastError(ref lastError); } catch { }
                        r.LastError = lastError;
                    }

                    // A difference between the state before and after the call is stored as
                    // ApartmentWarning.
                    var aptAfter = Thread.CurrentThread.GetApartmentState();
                    Log($"  [STA THREAD] Apartment after COM:  {aptAfter}");

                    if (aptBefore != aptAfter)
                    {
                        r.ApartmentWarning = $"Apartment changed during COM call: {aptBefore} → {aptAfter}";
                    }

                    // Releases the test thread that is waiting below.
                    connectDone.Set();
                });

                // The apartment must be set before Start, because it cannot be changed once the
                // thread runs.
                connectThread.SetApartmentState(ApartmentState.STA);
                // As a background thread, a Connect_Net that never returns does not keep the test
                // process alive after the timeouts.
                connectThread.IsBackground = true;

                try
                {
                    // A PlatformNotSupportedException from this call becomes a warning in the
                    // result instead of failing the test.
                    connectThread.SetApartmentState(ApartmentState.STA);
                }
                catch (PlatformNotSupportedException)
                {
                    r.ApartmentWarning = "SetApartmentState(STA) threw PlatformNotSupportedException";
                }

                connectThread.Start();
                // Waits at most 120 s. On a timeout the test still prints r, with ConnectResult
                // left false and the thread fields possibly unset.
                connectDone.Wait(TimeSpan.FromSeconds(120));
                connectThread.Join(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                // Catches failures on the calling thread, such as object creation; exceptions
                // inside the STA thread are recorded there.
                captured = ex;
                r.Exception = $"{ex.GetType().Name}: {ex.Message}";
            }
            finally
            {
                if (zkem != null)
                {
                    // Failures in the release are ignored so that PrintResult still runs.
                    try { Marshal.ReleaseComObject(zkem); } catch { }
                }
            }

            PrintResult(r);
        }

        /// <summary>
        /// connectApartment only matters when sameThread is false; in the same-thread path the one
        /// thread uses createApartment.
        /// </summary>
        private void RunScenario(string scenario, ApartmentState createApartment, bool sameThread,
            ApartmentState? connectApartment = null)
        {
            // Scenarios A and B pass no connect apartment, so for A both values become MTA.
            connectApartment ??= createApartment;

            var r = new ScenarioResult
            {
                Scenario = scenario,
                Pid = Environment.ProcessId
            };

            Log($"\n╔══════════════════════════════════════════════════════╗");
            // For the same-thread case the header repeats createApartment, and otherwise it shows
            // the connector's apartment.
            Log($"║  SCENARIO {scenario} — {createApartment} create → {(sameThread ? "same" : "different")} {(sameThread ? createApartment : connectApartment)} connect  ║");
            Log($"║  Target: {_ip}:{_port}                               ║");
            Log($"╚══════════════════════════════════════════════════════╝\n");

            CZKEMClass? zkem = null;
            Exception? captured = null;

            try
            {
                if (sameThread)
                {
                    var sameThd = new Thread(() =>
                    {
                        try
                        {
                            r.CreateThreadId = Thread.CurrentThread.ManagedThreadId;
                            r.CreateApartment = Thread.CurrentThread.GetApartmentState();
                            Log($"  [THREAD] Id={r.CreateThreadId}, Apartment={r.CreateApartment} (before COM)");

                            // Created on the thread whose apartment was set to createApartment, so
                            // creation and connect share both thread and apartment.
                            zkem = new CZKEMClass();
                            if (_commKey > 0) zkem.SetCommPassword(_commKey);

                            r.ConnectThreadId = Thread.CurrentThread.ManagedThreadId;
                            r.ConnectApartment = Thread.CurrentThread.GetApartmentState();

                            var sw = Stopwatch.StartNew();
                            r.ConnectResult = zkem.Connect_Net(_ip, _port);
                            sw.Stop();
                            r.ConnectDurationMs = sw.Elapsed.TotalMilliseconds;
                            if (!r.ConnectResult)
                            {
                                int lastError = -1;
                                // Unlike the other paths this call is not wrapped, so an exception
                                // from it lands in the catch below and is recorded as r.Exception.
                                zkem.GetLastError(ref lastError);
                                r.LastError = lastError;
                            }

                            var apartmentAfter = Thread.CurrentThread.GetApartmentState();
                            Log($"  [THREAD] Apartment after COM: {apartmentAfter}");
                            if (r.CreateApartment != apartmentAfter)
                            {
                                r.ApartmentWarning = $"Apartment changed: {r.CreateApartment} → {apartmentAfter}";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Recorded here, since an exception on this thread would end the test
                            // process before the outer catch could see it.
                            captured = ex;
                            r.Exception = $"{ex.GetType().Name}: {ex.Message}";
                        }
                    });
                    sameThd.SetApartmentState(createApartment);
                    sameThd.IsBackground = true;
                    sameThd.Start();
                    // Waits up to 120 s; after a timeout the partly filled result is printed.
                    sameThd.Join(TimeSpan.FromSeconds(120));
                }
                else
                {
                    // createReady holds the connector back until a creation attempt has finished,
                    // and connectDone keeps the creator thread alive until the connect call
                    // returns.
                    var createReady = new ManualResetEventSlim(false);
                    var connectDone = new ManualResetEventSlim(false);

                    var creator = new Thread(() =>
                    {
                        r.CreateThreadId = Thread.CurrentThread.ManagedThreadId;
                        r.CreateApartment = Thread.CurrentThread.GetApartmentState();
                        Log($"  [CREATOR] Id={r.CreateThreadId}, Apartment={r.CreateApartment}");

                        try
                        {
                            zkem = new CZKEMClass();
                            if (_commKey > 0) zkem.SetCommPassword(_commKey);
                            Log($"  [CREATOR] CZKEMClass created, CommKey={_commKey}");
                        }
                        catch (Exception ex)
                        {
                            // Recorded in the result rather than left to end the test process.
                            captured = ex;
                            r.Exception = $"{ex.GetType().Name}: {ex.Message}";
                        }
                        // Set even when creation failed, so the test thread does not stall; zkem
                        // is then null and the connector's call throws into its own catch.
                        createReady.Set();
                        // Keeps the creating thread, and with it its apartment, alive while the
                        // other thread calls into the object, for at most 120 s.
                        connectDone.Wait(TimeSpan.FromSeconds(120));
                    });
                    creator.SetApartmentState(createApartment);
                    creator.IsBackground = true;
                    creator.Start();

                    // Waits at most 5 s; if creation is slower, the connector starts anyway and
                    // may find zkem still null.
                    createReady.Wait(TimeSpan.FromSeconds(5));

                    var connector = new Thread(() =>
                    {
                        r.ConnectThreadId = Thread.CurrentThread.ManagedThreadId;
                        r.ConnectApartment = Thread.CurrentThread.GetApartmentState();
                        Log($"  [CONNECT] Id={r.ConnectThreadId}, Apartment={r.ConnectApartment} (before COM)");

                        var sw = Stopwatch.StartNew();
                        try
                        {
                            // Cross-thread call: the object belongs to the creator thread's
                            // apartment while this thread may be in a different one.
                            r.ConnectResult = zkem.Connect_Net(_ip, _port);
                        }
                        catch (Exception ex)
                        {
                            captured = ex;
                            // A failed creation keeps its own exception in the result.
                            r.Exception ??= $"{ex.GetType().Name}: {ex.Message}";
                        }
                        sw.Stop();

                        r.ConnectDurationMs = sw.Elapsed.TotalMilliseconds;

                        // A thrown exception, including the null-object case, skips the
                        // GetLastError query.
                        if (!r.ConnectResult && captured == null)
                        {
                            int lastError = -1;
                            try { zkem.GetLastError(ref lastError); } catch { }
                            r.LastError = lastError;
                        }

                        var apartmentAfter = Thread.CurrentThread.GetApartmentState();
                        Log($"  [CONNECT] Apartment after COM: {apartmentAfter}");
                        // Compares against this thread's own starting apartment, not the
                        // creator's.
                        if (r.ConnectApartment != apartmentAfter)
                        {
                            r.ApartmentWarning = $"Apartment changed: {r.ConnectApartment} → {apartmentAfter}";
                        }

                        // Lets the creator thread finish its wait and exit.
                        connectDone.Set();
                    });
                    connector.SetApartmentState(connectApartment.Value);
                    connector.IsBackground = true;
                    connector.Start();

                    // Each join allows 130 s, a little longer than the 120 s waits inside the
                    // threads, so a normal timeout there ends before these do.
                    creator.Join(TimeSpan.FromSeconds(130));
                    connector.Join(TimeSpan.FromSeconds(130));
                }
            }
            catch (Exception ex)
            {
                captured = ex;
                r.Exception = $"{ex.GetType().Name}: {ex.Message}";
            }
            finally
            {
                if (zkem != null)
                {
                    // Errors are ignored so that PrintResult is still reached.
                    try { Marshal.ReleaseComObject(zkem); } catch { }
                }
            }

            PrintResult(r);
        }

        /// <summary>
        /// Formats the duration to one decimal, so 1234.567 prints as 1234.6ms, prints "none" for a
        /// null Exception, and adds the warning line only when one was recorded.
        /// </summary>
        private void PrintResult(ScenarioResult r)
        {
            Log($"\n  SCENARIO {r.Scenario} RESULTS:");
            Log($"  ─────────────────────────────────────────────");
            Log($"    Process ID:              {r.Pid}");
            Log($"    COM create thread:       {r.CreateThreadId} ({r.CreateApartment})");
            Log($"    Connect_Net thread:      {r.ConnectThreadId} ({r.ConnectApartment})");
            Log($"    Connect_Net result:      {r.ConnectResult}");
            Log($"    Connect_Net duration:    {r.ConnectDurationMs:F1}ms");
            Log($"    GetLastError:            {r.LastError}");
            Log($"    Exception:               {r.Exception ?? "none"}");

            if (r.ApartmentWarning != null)
                Log($"    ⚠ APARTMENT WARNING:    {r.ApartmentWarning}");
            Log("");
        }

        /// <summary>
        /// A mutable record written by worker threads and read by the test thread after the waits;
        /// values left at 0, false or null mark steps that were never reached, and LastError stays
        /// 0 unless a failed connect queried it.
        /// </summary>
        private sealed class ScenarioResult
        {
            public string Scenario { get; set; } = "";
            public int Pid { get; set; }
            public int CreateThreadId { get; set; }
            public ApartmentState CreateApartment { get; set; }
            public int ConnectThreadId { get; set; }
            public ApartmentState ConnectApartment { get; set; }
            public bool ConnectResult { get; set; }
            public double ConnectDurationMs { get; set; }
            public int LastError { get; set; }
            public string? Exception { get; set; }
            public bool ApartmentSetOk { get; set; }
            public string? ApartmentWarning { get; set; }
        }
    }
}
