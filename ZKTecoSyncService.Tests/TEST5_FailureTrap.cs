/*
 * Connects to a networked attendance device through the zkemkeeper COM object and checks whether
 * its stored attendance log can be read back record by record. DetectAndTrap runs the whole
 * sequence: device info, log count, a bulk read on a dedicated STA thread, then the
 * record-by-record SSR pass. It classifies the session as failed or healthy and writes a JSON
 * snapshot of that state. On failure it deliberately leaves the COM instance unreleased. RecoverE1
 * and RecoverE2 then try two ways to get a working read again: reconnecting one instance, or
 * starting a fresh one.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Xunit;
using Xunit.Abstractions;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// Tagged External so test runners can filter these tests out. Every test needs a reachable device
/// and the zkemkeeper COM component registered on the machine.
/// </summary>
[Trait("Category", "External")]
public class TEST5_FailureTrap
{
    private readonly ITestOutputHelper _output;
    /// <summary>
    /// Settings come from environment variables named with colons, such as TestDevice:Ip, and each
    /// has a fallback default. For example, an unset or non-numeric TestDevice:Port makes TryParse
    /// fail, so _port becomes 4370.
    /// </summary>
    private readonly string _ip;
    private readonly int _port;
    private readonly int _commKey;
    private readonly int _machine;
    /// <summary>
    /// Snapshots go into a failure_snapshots folder beside the test assembly
    /// (AppContext.BaseDirectory), not into the working directory.
    /// </summary>
    private readonly string _snapshotDir;

    public TEST5_FailureTrap(ITestOutputHelper output)
    {
        _output = output;
        _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.220";
        _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out int p) ? p : 4370;
        _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out int k) ? k : 0;
        _machine = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out int m) ? m : 1;
        _snapshotDir = Path.Combine(AppContext.BaseDirectory, "failure_snapshots");
    }

    /// <summary>
    /// GetLastError writes through its ref argument. If it leaves the argument untouched, the -999
    /// preset is what gets returned and logged, which keeps that case distinguishable from a real
    /// code.
    /// </summary>
    private static int GetError(zkemkeeper.CZKEMClass zkem)
    {
        int e = -999; zkem.GetLastError(ref e); return e;
    }

    /// <summary>
    /// Pairs the object's own GetHashCode with RuntimeHelpers.GetHashCode. The second is the
    /// identity hash, which ignores any override, so two logs showing the same hex value refer to
    /// the same runtime object. An identity hash of 255 prints as 0x000000FF.
    /// </summary>
    private static string ComIdentity(zkemkeeper.CZKEMClass zkem)
        => $"COM_{zkem.GetHashCode()}(0x{RuntimeHelpers.GetHashCode(zkem):X8})";

    /// <summary>
    /// Writes to the console and to the xUnit output, so messages show both in a console run and in
    /// the test runner's captured output.
    /// </summary>
    private void Log(string msg) { Console.WriteLine(msg); _output.WriteLine(msg); }

    /// <summary>
    /// Runs the whole detection sequence on one connection and records the outcome in
    /// failureDetected. The finally block uses that flag to decide whether to release the COM
    /// object.
    /// </summary>
    [Fact]
    public void DetectAndTrap()
    {
        Log("╔══════════════════════════════════════════════════════╗");
        Log("║  FAILURE TRAP — Reader Enumeration Failure Detector  ║");
        Log($"║  Device: {_ip}:{_port}                                  ║");
        Log("╚══════════════════════════════════════════════════════╝\n");

        zkemkeeper.CZKEMClass? zkem = null;
        FailureSnapshot snapshot = new FailureSnapshot();
        bool failureDetected = false;

        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            // A comm key of 0 or less means no password is set before connecting.
            if (_commKey > 0) zkem.SetCommPassword(_commKey);

            bool conn = zkem.Connect_Net(_ip, _port);
            Log($"  [CONNECT] result={conn}");
            // Returning here still runs the finally block, which releases the object because
            // failureDetected is still false. The summary block after finally is skipped, though.
            if (!conn) { Log("  [ABORT] Cannot connect to device"); return; }

            string comId = ComIdentity(zkem);
            var sessionStart = DateTime.UtcNow;
            int threadId = Environment.CurrentManagedThreadId;
            string apt = Thread.CurrentThread.GetApartmentState().ToString();

            // ── Gather device info ──
            string fw = ""; string mac = ""; string plat = ""; string serial = "";
            int uc = 0;
            zkem.GetFirmwareVersion(_machine, ref fw);
            zkem.GetDeviceMAC(_machine, ref mac);
            zkem.GetPlatform(_machine, ref plat);
            zkem.GetSerialNumber(_machine, out serial);
            // Status code 2 is read into uc, which the snapshot reports as UserCount. Device-info
            // calls ignore their return values, so a failed call leaves the field at its initial
            // "" or 0.
            zkem.GetDeviceStatus(_machine, 2, ref uc);

            // ── GetDeviceStatus(6) ──
            var sw_glc = Stopwatch.StartNew();
            int logCount = 0;
            // Status code 6 is the value logged as GET_LOG_COUNT. The failure rule compares it
            // against the outcome of the SSR read.
            zkem.GetDeviceStatus(_machine, 6, ref logCount);
            sw_glc.Stop();
            Log($"  [GET_LOG_COUNT] value={logCount} duration_ms={sw_glc.ElapsedMilliseconds}");

            // ── ReadGeneralLogData (STA thread) ──
            int readThreadId = 0;
            string readApt = "";
            bool readResult = false;
            long readMs = 0;
            int readErr = -999;
            var readDone = new ManualResetEventSlim(false);

            // The bulk read runs on a new STA thread while this thread waits. The lambda writes
            // its results into captured locals and calls Set only after the last write, so they
            // are complete when Wait returns. Wait has no timeout: a read that never returns
            // blocks the test.
            var thread = new Thread(() =>
            {
                readThreadId = Thread.CurrentThread.ManagedThreadId;
                readApt = Thread.CurrentThread.GetApartmentState().ToString();
                var sw = Stopwatch.StartNew();
                readResult = zkem.ReadGeneralLogData(_machine);
                sw.Stop();
                readMs = sw.ElapsedMilliseconds;
                readErr = GetError(zkem);
                readDone.Set();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it cannot keep the test process alive if the read hangs.
            thread.IsBackground = true;
            thread.Start();
            readDone.Wait();

            Log($"  [READ_GENERAL] result={readResult} GetLastError={readErr} duration_ms={readMs} thread={readThreadId}({readApt})");

            // ── SSR_GetGeneralLogData: first call ──
            string sEnroll = ""; int sV = 0, sIo = 0, sY = 0, sMo = 0, sD = 0, sH = 0, sMi = 0, sS = 0, sWC = 0;
            bool ssrFirst = false;
            long ssrFirstMs = 0;
            int ssrFirstErr = -999;

            // The first SSR record is only requested when the bulk read succeeded. Otherwise
            // ssrFirst stays false and ssrFirstErr keeps the -999 preset.
            if (readResult)
            {
                var sw = Stopwatch.StartNew();
                ssrFirst = zkem.SSR_GetGeneralLogData(_machine, out sEnroll, out sV,
                    out sIo, out sY, out sMo, out sD, out sH, out sMi, out sS, ref sWC);
                sw.Stop();
                ssrFirstMs = sw.ElapsedMilliseconds;
                ssrFirstErr = GetError(zkem);
            }

            Log($"  [SSR_FIRST] result={ssrFirst} GetLastError={ssrFirstErr} duration_ms={ssrFirstMs}{(ssrFirst ? $" enroll={sEnroll} time={sY}-{sMo:D2}-{sD:D2}" : "")}");

            // ── SSR_GetGeneralLogData: iterate all ──
            int totalRecords = 0;
            long ssrTotalMs = 0;
            if (ssrFirst)
            {
                // The count starts at 1 to include the record already fetched by the first call.
                // The loop adds one per further true result, so a log of three records gives true,
                // true, true, false and a total of 3.
                totalRecords = 1;
                string eb = ""; int vb, iob, yb, mob, db, hb, mib, sb, wcb = 0;
                var sw = Stopwatch.StartNew();
                while (zkem.SSR_GetGeneralLogData(_machine, out eb, out vb, out iob, out yb, out mob, out db, out hb, out mib, out sb, ref wcb))
                    totalRecords++;
                sw.Stop();
                ssrTotalMs = sw.ElapsedMilliseconds;
            }

            // Read after enumeration ends, so the code reflects the call that stopped it: the
            // final false in the loop, or the failed first call if the loop never ran.
            int ssrCompleteErr = GetError(zkem);
            Log($"  [SSR_COMPLETE] total={totalRecords} final_GetLastError={ssrCompleteErr} duration_ms={ssrTotalMs}");

            // ── DETERMINE FAILURE ──
            bool isFailure = readResult && !ssrFirst && logCount > 0;
            // Copied into the outer variable so the finally block can see the verdict even though
            // isFailure is scoped to the try block.
            failureDetected = isFailure;

            if (isFailure)
            {
                Log("\n  ⚠️  READER_ENUMERATION_FAILURE DETECTED  ⚠️");
                Log($"  GetLogCount={logCount} ReadGeneralLogData=TRUE SSR_FIRST=FALSE");
            }
            else
            {
                Log($"\n  ✅ HEALTHY — No failure detected (GetLogCount={logCount} SSR={totalRecords})");
            }

            // ── BUILD SNAPSHOT ──
            string trapId = $"TRAP_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{_ip.Replace(".", "")}";
            // Built from the first SSR record only; it is N/A when that call returned false.
            string lastPt = ssrFirst ? $"{sY}-{sMo:D2}-{sD:D2} {sH:D2}:{sMi:D2}:{sS:D2}" : "N/A";

            // Describes a single run, so counters come from one attempt: ReadSuccessCount is 1 or
            // 0, ConnectionAttempts is 1. Live-event, queue and retry fields hold fixed zero,
            // false or null values because this test starts no listener or retry loop. The
            // device's date parts are stamped as UTC in LastReadPunchTime.
            snapshot = new FailureSnapshot
            {
                SchemaVersion = "1.0",
                TrapId = trapId,
                Device = new DeviceInfo
                {
                    Ip = _ip, Port = _port, Firmware = fw, Platform = plat,
                    Serial = serial, Mac = mac, UserCount = uc,
                    DeviceState = isFailure ? "BROKEN" : "HEALTHY"
                },
                Failure = new FailureInfo
                {
                    Signature = isFailure ? "GetLogCount>0 AND ReadGeneralLogData=TRUE AND SSR_FIRST=FALSE" : "NONE",
                    DetectedAtUtc = DateTime.UtcNow,
                    GetLogCount = logCount,
                    ReadGeneralResult = readResult,
                    ReadGeneralGetLastError = readErr,
                    SsrFirstResult = ssrFirst,
                    SsrFirstGetLastError = ssrFirstErr,
                    IsEnumerationFailure = isFailure
                },
                ComSession = new ComSessionInfo
                {
                    ComInstanceId = comId,
                    ComHashCode = RuntimeHelpers.GetHashCode(zkem),
                    ThreadId = threadId,
                    ApartmentState = apt,
                    SessionAgeMs = (long)(DateTime.UtcNow - sessionStart).TotalMilliseconds,
                    ConnectionState = conn ? "CONNECTED" : "DISCONNECTED",
                    IsConnected = conn,
                    EventListenerRunning = false
                },
                ReadDiagnostics = new ReadDiagnostics
                {
                    ReadDurationMs = readMs,
                    SsrFirstDurationMs = ssrFirstMs,
                    SsrTotalDurationMs = ssrTotalMs,
                    SsrTotalRecords = totalRecords,
                    LastReadSuccessAtUtc = readResult ? DateTime.UtcNow : null,
                    LastReadPunchTime = ssrFirst ? new DateTime(sY, sMo, sD, sH, sMi, sS, DateTimeKind.Utc) : null,
                    ReadSuccessCount = readResult ? 1 : 0,
                    ReadFailureCount = readResult ? 0 : 1,
                    ConsecutiveReadFailures = readResult ? 0 : 1,
                    LastReadError = readResult ? "" : $"ReadGeneralLogData failed, GetLastError={readErr}",
                    LastReadErrorAt = readResult ? null : DateTime.UtcNow,
                    ParseFailureCount = 0
                },
                LiveCorrelation = new LiveCorrelation
                {
                    LiveCallbackTotal = 0,
                    LiveCallbackLastTimestamp = null,
                    LastEnrollNumber = "",
                    LastEventDeviceTime = lastPt,
                    LiveQueueAccepted = 0,
                    LiveQueueRejected = 0,
                    LiveQueueDepth = 0,
                    EventsActive = false,
                    ConsecutiveEventFailures = 0,
                    TotalDroppedCapacityFull = 0,
                    LastEventReceivedAt = null
                },
                ProductionState = new ProductionState
                {
                    IsOnline = conn,
                    RetryCount = 0,
                    ConnectionAttempts = 1,
                    SuccessfulConnections = conn ? 1 : 0,
                    FailedConnections = conn ? 0 : 1,
                    ReconnectCount = 0,
                    LastSuccessfulConnection = conn ? DateTime.UtcNow : null,
                    LastConnectionFailure = conn ? null : DateTime.UtcNow,
                    LastSuccessfulSync = null,
                    LastPunchTime = "",
                    LastWatchdogCheckUtc = DateTime.MinValue,
                    InitialReadPending = true,
                    StateMachine = isFailure ? "Faulted" : "Live",
                    StateMachineLastTransitionUtc = DateTime.UtcNow
                },
                Environment = new EnvironmentInfo
                {
                    TimestampUtc = DateTime.UtcNow,
                    OsVersion = Environment.OSVersion.ToString(),
                    DotnetVersion = Environment.Version.ToString(),
                    ProcessId = Environment.ProcessId,
                    MachineName = Environment.MachineName
                }
            };

            // ── SAVE SNAPSHOT TO FILE ──
            if (!Directory.Exists(_snapshotDir)) Directory.CreateDirectory(_snapshotDir);
            // The timestamp has one-second resolution. Two runs against the same IP within one
            // second produce the same name, and WriteAllText replaces the earlier file.
            string filename = $"reader_failure_snapshot_{_ip.Replace(".", "_")}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json";
            string snapPath = Path.Combine(_snapshotDir, filename);
            // JsonIgnoreCondition.Never writes null-valued properties as explicit nulls, so every
            // snapshot has the same set of keys.
            var jsonOpts = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };
            string json = JsonSerializer.Serialize(snapshot, jsonOpts);
            File.WriteAllText(snapPath, json);
            Log($"\n  [SNAPSHOT] saved={snapPath}");
            Log($"  [SNAPSHOT] trap_id={trapId}");
            Log($"  [SNAPSHOT] failure={isFailure}");

            // ── KEEP SESSION BROKEN (DO NOT RECONNECT) ──
            if (isFailure)
            {
                Log("\n  ═══════════════════════════════════════════════");
                Log("  SESSION KEPT BROKEN — No reconnect/retry/restart");
                Log("  Use RecoverE1 or RecoverE2 to manually recover");
                Log("  ═══════════════════════════════════════════════");
            }
        }
        finally
        {
            // On a detected failure the object is left alive so the broken session stays as it is.
            // On a healthy run it is released, and any exception from the release is swallowed so
            // cleanup cannot fail the test.
            if (zkem != null)
            {
                if (failureDetected)
                {
                    Log("  [SESSION] COM instance NOT released (kept for manual recovery)");
                    Log("  [SESSION] COM identity: " + ComIdentity(zkem));
                }
                else
                {
                    try { Marshal.ReleaseComObject(zkem); } catch { }
                    Log("  [SESSION] COM released (healthy — no need to keep)");
                }
            }
        }

        // This summary prints only when the try block ran to its end. The early returns on connect
        // failure exit the method right after finally.
        Log("\n═══════════════════════════════════════════════════════");
        Log("  FAILURE_TRAP=READY");
        Log($"  FAILURE_DETECTED={failureDetected}");
        Log("  SNAPSHOT_PATH=" + _snapshotDir);
        Log("  RECOVER_E1=READY");
        Log("  RECOVER_E2=READY");
        Log("  PRODUCTION_BEHAVIOR_CHANGED=NO");
        Log("═══════════════════════════════════════════════════════");
    }

    /// <summary>
    /// First recovery path: one instance connects, disconnects, waits a second, then reconnects and
    /// repeats the read and SSR checks. This instance is new, separate from any object
    /// DetectAndTrap kept, and it is always released at the end.
    /// </summary>
    [Fact]
    public void RecoverE1()
    {
        Log("╔══════════════════════════════════════════════════════╗");
        Log("║  RECOVER_E1 — Same Instance Disconnect/Connect       ║");
        Log($"║  Device: {_ip}:{_port}                                  ║");
        Log("╚══════════════════════════════════════════════════════╝\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);

            bool conn = zkem.Connect_Net(_ip, _port);
            Log($"  [CONNECT] result={conn}");
            if (!conn) { Log("  [ABORT] Cannot connect"); return; }

            // Captured before the disconnect so the result line shows which object identity went
            // through the reconnect.
            string origCom = ComIdentity(zkem);

            // Disconnect
            Log("  [DISCONNECT] calling Disconnect...");
            zkem.Disconnect();
            // A one-second pause between Disconnect and the second Connect_Net.
            Thread.Sleep(1000);

            // Reconnect on SAME instance
            Log("  [RECONNECT] calling Connect_Net...");
            var sw = Stopwatch.StartNew();
            conn = zkem.Connect_Net(_ip, _port);
            sw.Stop();
            Log($"  [RECONNECT] result={conn} duration_ms={sw.ElapsedMilliseconds}");

            if (!conn) { Log("  [FAIL] Reconnect failed"); return; }

            // Verify read works after reconnect
            int lc = 0;
            zkem.GetDeviceStatus(_machine, 6, ref lc);
            bool rr = zkem.ReadGeneralLogData(_machine);
            int re = GetError(zkem);
            Log($"  [READ] result={rr} GetLastError={re} logCount={lc}");

            // Check SSR
            string e = ""; int v = 0, io = 0, y = 0, mo = 0, d = 0, h = 0, mi = 0, s = 0, wc = 0;
            // The && short-circuits, so SSR is never called when the bulk read failed. In that
            // case se then reports the error left by ReadGeneralLogData.
            bool ssr = rr && zkem.SSR_GetGeneralLogData(_machine, out e, out v, out io, out y, out mo, out d, out h, out mi, out s, ref wc);
            int se = GetError(zkem);
            int total = ssr ? 1 : 0;
            if (ssr) while (zkem.SSR_GetGeneralLogData(_machine, out e, out v, out io, out y, out mo, out d, out h, out mi, out s, ref wc)) total++;
            Log($"  [SSR] first={ssr} GetLastError={se} total={total}");

            // PASS needs a successful read and at least one record, so a device whose log is empty
            // reports FAIL even if the reconnect itself worked.
            bool pass = rr && ssr && total > 0;
            Log($"\n  RECOVER_E1_RESULT: {(pass ? "PASS" : "FAIL")}");
            Log($"  COM={origCom}");
        }
        finally
        {
            if (zkem != null) { try { Marshal.ReleaseComObject(zkem); } catch { } }
        }
    }

    /// <summary>
    /// Second recovery path: a brand-new COM instance connects once and runs the same read and SSR
    /// checks, with no disconnect step. Its identity is logged at connect time, which lets it be
    /// compared with the identity DetectAndTrap printed for the kept instance.
    /// </summary>
    [Fact]
    public void RecoverE2()
    {
        Log("╔══════════════════════════════════════════════════════╗");
        Log("║  RECOVER_E2 — Dispose/Recreate COM Instance          ║");
        Log($"║  Device: {_ip}:{_port}                                  ║");
        Log("╚══════════════════════════════════════════════════════╝\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            // Create fresh instance
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);

            var sw = Stopwatch.StartNew();
            bool conn = zkem.Connect_Net(_ip, _port);
            sw.Stop();
            Log($"  [CONNECT] result={conn} duration_ms={sw.ElapsedMilliseconds} com={ComIdentity(zkem)}");

            if (!conn) { Log("  [ABORT] Cannot connect"); return; }

            // Verify read works
            int lc = 0;
            zkem.GetDeviceStatus(_machine, 6, ref lc);
            bool rr = zkem.ReadGeneralLogData(_machine);
            int re = GetError(zkem);
            Log($"  [READ] result={rr} GetLastError={re} logCount={lc}");

            // Check SSR
            string e = ""; int v = 0, io = 0, y = 0, mo = 0, d = 0, h = 0, mi = 0, s = 0, wc = 0;
            // Same short-circuit as in RecoverE1: without a successful bulk read, no SSR call is
            // made and total stays 0.
            bool ssr = rr && zkem.SSR_GetGeneralLogData(_machine, out e, out v, out io, out y, out mo, out d, out h, out mi, out s, ref wc);
            int se = GetError(zkem);
            int total = ssr ? 1 : 0;
            if (ssr) while (zkem.SSR_GetGeneralLogData(_machine, out e, out v, out io, out y, out mo, out d, out h, out mi, out s, ref wc)) total++;
            Log($"  [SSR] first={ssr} GetLastError={se} total={total}");

            // The same pass rule as RecoverE1, so the two recovery paths are judged by identical
            // criteria.
            bool pass = rr && ssr && total > 0;
            Log($"\n  RECOVER_E2_RESULT: {(pass ? "PASS" : "FAIL")}");
        }
        finally
        {
            if (zkem != null) { try { Marshal.ReleaseComObject(zkem); } catch { } }
        }
    }

    /// <summary>
    /// Runs DetectAndTrap in-process and then prints guidance. Neither recovery path is invoked
    /// automatically, so any kept COM object stays unreleased until a separate RecoverE1 or
    /// RecoverE2 run.
    /// </summary>
    [Fact]
    public void RunTrap()
    {
        Log("═══════════════════════════════════════════════════════");
        Log("  FAILURE TRAP — FULL SUITE");
        Log($"  Device: {_ip}:{_port}");
        Log("═══════════════════════════════════════════════════════\n");

        // Trap phase
        DetectAndTrap();

        Log("\n═══════════════════════════════════════════════════════");
        Log("  If failure was detected, run RecoverE1 or RecoverE2");
        Log("  to manually recover the session.");
        Log("═══════════════════════════════════════════════════════");
    }
}
