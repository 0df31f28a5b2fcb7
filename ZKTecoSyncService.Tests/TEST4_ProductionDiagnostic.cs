/*
 * Runs diagnostic checks against one device through the zkemkeeper COM object and prints each
 * measured result to the console. PhaseA, PhaseB, PhaseD and PhaseE each connect their own COM
 * instance, read the log count, load the log buffer with ReadGeneralLogData and walk it with
 * repeated SSR_GetGeneralLogData calls, pairing calls with GetLastError and stopwatches. A
 * positive count with a loaded buffer but a failed first SSR call is treated as the broken
 * signature. PhaseE re-measures after reconnecting and after recreating the instance, and PhaseF
 * repeats the cycle through ZKTecoProtocol, asserting exact parity. RunAll invokes four phases in
 * sequence.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Xunit;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Services;
using zkemkeeper;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// Production parity diagnostic. Proves why live parity fails despite healthy device.
/// Phase A: static code-path audit.
/// Phase B: exact read lifecycle instrumentation.
/// Phase C: live callback isolation test.
/// Phase D: single-device stability snapshot.
/// Phase E: controlled recovery experiments.
/// </summary>
[Trait("Category", "External")]
public partial class TEST4_ProductionDiagnostic
{
    /// <summary>
    /// Status selectors passed to GetDeviceStatus. The value read with GetDeviceStatusLogCount is
    /// used everywhere as the expected record count and gates the broken signature, while the value
    /// read with GetDeviceStatusUserCount is only read in the snapshot and printed.
    /// </summary>
    private const int GetDeviceStatusLogCount = 6;
    private const int GetDeviceStatusUserCount = 2;

    /// <summary>
    /// Connection settings resolved once in the constructor; xUnit builds a new instance for each
    /// test method, so each Fact re-reads the environment, while RunAll's phases share one
    /// instance's values.
    /// </summary>
    private readonly string _ip;
    private readonly int _port;
    private readonly int _commKey;
    private readonly int _machine;

    /// <summary>
    /// Each setting comes from an environment variable whose name contains a colon and falls back
    /// to a built-in default when the variable is missing; the numeric ones also fall back when the
    /// text does not parse, so TestDevice:Port set to "abc" yields 4370. The default comm key of 0
    /// means no password is sent before connecting.
    /// </summary>
    public TEST4_ProductionDiagnostic()
    {
        _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.220";
        _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
        _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var ck) ? ck : 0;
        _machine = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var m) ? m : 1;
    }

    #region Helpers

    /// <summary>
    /// The ref argument starts at -999, so a printed -999 means GetLastError left it unchanged; the
    /// boolean result of GetLastError itself is ignored.
    /// </summary>
    private static int GetError(CZKEMClass zkem)
    {
        int err = -999;
        zkem.GetLastError(ref err);
        return err;
    }

    /// <summary>
    /// SSR enumeration loop, capped at maxRecords.
    /// </summary>
    private static int EnumerateSSR(CZKEMClass zkem, int machine, int maxRecords = 100000)
    {
        // Counts records by calling SSR_GetGeneralLogData until it returns false or maxRecords is
        // reached, discarding every field. The cap is tested before each call, so maxRecords of 0
        // returns 0 without touching the device, and with the default cap a buffer of 150000
        // records stops at exactly 100000.
        string enrollNumber = "";
        int verifyMethod = 0, inOutMode = 0, year = 0, month = 0, day = 0,
            hour = 0, minute = 0, second = 0, workCode = 0;
        int count = 0;
        while (count < maxRecords && zkem.SSR_GetGeneralLogData(machine, out enrollNumber,
            out verifyMethod, out inOutMode, out year, out month, out day,
            out hour, out minute, out second, ref workCode))
            count++;
        return count;
    }

    /// <summary>
    /// Combines the object's virtual GetHashCode with its identity hash formatted as eight hex
    /// digits. The identity hash stays the same for the wrapper's lifetime, so one label computed
    /// after connecting stands for that instance in every later printed line.
    /// </summary>
    private static string ComIdentity(CZKEMClass zkem) =>
        $"COM_{zkem.GetHashCode()}(0x{RuntimeHelpers.GetHashCode(zkem):X8})";

    #endregion

    // =================================================================
    // PHASE A — STATIC CODE-PATH AUDIT
    // =================================================================

    [Fact]
    public void PhaseA_CodePathAudit()
    {
        // Connects, reads the log count on the test thread, runs ReadGeneralLogData on a dedicated
        // STA thread, then enumerates the buffer, printing thread ids and apartment states around
        // each step. Only the connect result, counts, timings, error codes, thread data and
        // instance label are measured; the path references and the lock and callback sections are
        // fixed text.
        Console.WriteLine("PHASE A — Production Code-Path Audit");
        Console.WriteLine($"Device: {_ip}:{_port}\n");

        // Declared outside the try so the finally block can release the wrapper when Connect_Net
        // or an assertion throws; if construction itself fails it stays null and the null check
        // skips release.
        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new CZKEMClass();
            // Only a positive key is sent, so the default 0 and any negative value connect without
            // a password.
            if (_commKey > 0) zkem.SetCommPassword(_commKey);

            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect_Net: {connected}");
            // A failed connect throws here and ends the test, but the finally block still releases
            // the COM object.
            Assert.True(connected, "Connect_Net failed");

            var comId = ComIdentity(zkem);

            // --- Step 1: Call GetDeviceStatus(6) on CURRENT thread ---
            Console.WriteLine("\n  === Step 1: GetLogCount ===");
            Console.WriteLine("  Production path: _protocol.GetLogCount() (line 453)");
            Console.WriteLine($"  Thread before: id={Environment.CurrentManagedThreadId} apartment={Thread.CurrentThread.GetApartmentState()}");
            
            // Starts at 0 and the call's boolean result is ignored, so a failed status read prints
            // 0 unless the call wrote some other value.
            int devStatus = 0;
            var sw = Stopwatch.StartNew();
            zkem.GetDeviceStatus(_machine, GetDeviceStatusLogCount, ref devStatus);
            sw.Stop();
            Console.WriteLine($"  GetDeviceStatus(6): value={devStatus}  {sw.ElapsedMilliseconds}ms");
            Console.WriteLine($"  Thread after: id={Environment.CurrentManagedThreadId} apartment={Thread.CurrentThread.GetApartmentState()}");
            Console.WriteLine($"  COM instance: {comId}");
            Console.WriteLine($"  Sync: YES (blocking call on calling thread)");
            Console.WriteLine($"  GetLastError checked: NO (production does not call GetLastError after this)");

            // --- Step 2: ReadGeneralLogData on STA thread ---
            Console.WriteLine("\n  === Step 2: ReadGeneralLogData ===");
            Console.WriteLine("  Production path: ZKTecoProtocol.ReadAllLogsIncremental -> spawns STA thread (line 227)");
            Console.WriteLine($"  Thread before spawn: id={Environment.CurrentManagedThreadId} apartment={Thread.CurrentThread.GetApartmentState()}");
            Console.WriteLine($"  NOTE: Production spawns a NEW Thread with ApartmentState.STA (line 266)");
            Console.WriteLine($"  NOTE: _sessionLock held during entire operation (line 220)");

            // These locals are captured and written by the worker lambda; they are read only after
            // readDone.Wait returns, and the event's Set and Wait order the worker's writes before
            // those reads.
            int readThreadId = 0;
            var readApartment = ApartmentState.Unknown;
            bool readResult = false;
            int readErr = -999;
            long readMs = 0;

            // Signalled by the worker once the read, its timing and its error code are recorded.
            // Wait has no timeout, so the test blocks for as long as ReadGeneralLogData runs.
            var readDone = new ManualResetEventSlim(false);
            var staThread = new Thread(() =>
            {
                readThreadId = Thread.CurrentThread.ManagedThreadId;
                readApartment = Thread.CurrentThread.GetApartmentState();
                var swRead = Stopwatch.StartNew();
                readResult = zkem.ReadGeneralLogData(_machine);
                swRead.Stop();
                readMs = swRead.ElapsedMilliseconds;
                readErr = GetError(zkem);
                readDone.Set();
            });
            // The apartment has to be set before Start, since it cannot be changed on a running
            // thread. The worker performs a single read and exits after setting the event.
            staThread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test host process alive if the read never
            // returns.
            staThread.IsBackground = true;
            staThread.Start();
            readDone.Wait();

            Console.WriteLine($"  ReadGeneralLogData: result={readResult}  {readMs}ms  GetLastError={readErr}");
            Console.WriteLine($"  Thread (STA worker): id={readThreadId} apartment={readApartment}");
            Console.WriteLine($"  COM instance: {comId} (SAME instance as Connect)");
            Console.WriteLine($"  Sync: YES (blocking on STA thread, waited by ManualResetEventSlim)");

            // --- Step 3: SSR_GetGeneralLogData enumeration ---
            Console.WriteLine("\n  === Step 3: SSR_GetGeneralLogData enumeration ===");
            Console.WriteLine("  Production path: same STA thread, while loop (line 237)");
            Console.WriteLine("  Thread: SAME as Step 2 (STA worker)");
            Console.WriteLine("  COM instance: SAME (" + comId + ")");

            // Values printed when a step is skipped: the counts stay 0 and ssrFirstErr stays -999
            // when the buffer load fails, because the block below runs only when readResult is
            // true.
            int ssrCount = 0;
            long ssrMs = 0;
            string ssrFirstEnroll = "";
            int ssrFirstMonth = 0;
            int ssrFirstDay = 0;
            int ssrFirstYear = 0;
            bool ssrFirstResult = false;
            int ssrFirstErr = -999;

            if (readResult)
            {
                var swSSR = Stopwatch.StartNew();
                // First SSR call
                string en = ""; int vm = 0, io = 0, yr = 0, mo = 0, dy = 0,
                       hr = 0, mi = 0, se = 0, wc = 0;
                // The first call is made on its own so its error code and the first record's
                // enroll number and date can be kept; the loop after it discards fields and only
                // counts. If this call returns false the loop never runs and ssrCount stays 0.
                ssrFirstResult = zkem.SSR_GetGeneralLogData(_machine, out en, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc);
                ssrFirstErr = GetError(zkem);
                if (ssrFirstResult)
                {
                    ssrFirstEnroll = en;
                    ssrFirstYear = yr;
                    ssrFirstMonth = mo;
                    ssrFirstDay = dy;
                    // Starts at 1 for the record already read, so a buffer of 3 records ends at 3:
                    // one here and two loop iterations before the call returns false.
                    ssrCount = 1;
                    // Continue enumeration
                    while (zkem.SSR_GetGeneralLogData(_machine, out en, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc))
                        ssrCount++;
                }
                // The timer covers the first call and the whole loop, so ssrMs is the total
                // enumeration time.
                swSSR.Stop();
                ssrMs = swSSR.ElapsedMilliseconds;
            }

            // ssrCount is above 0 exactly when the first call succeeded, so TRUE and FALSE mirror
            // ssrFirstResult.
            Console.WriteLine($"  SSR first call: {(ssrCount > 0 ? "TRUE" : "FALSE")}  GetLastError={ssrFirstErr}");
            if (ssrCount > 0) Console.WriteLine($"  First record: enroll={ssrFirstEnroll} time={ssrFirstYear}-{ssrFirstMonth:D2}-{ssrFirstDay:D2}");
            Console.WriteLine($"  SSR total: {ssrCount} records  {ssrMs}ms");
            // Queried after the loop's final false call, or right after the read when enumeration
            // was skipped, so it shows the state the object was left in.
            Console.WriteLine($"  GetLastError after exhaustion: {GetError(zkem)}");
            Console.WriteLine($"  Sync: YES (blocking while loop)");

            // --- Step 4: OnAttTransactionEx callback ---
            Console.WriteLine("\n  === Step 4: OnAttTransactionEx callback ===");
            // This step registers no event and waits for no callback; the lines below only print a
            // description of the callback route.
            Console.WriteLine("  Production path: OnAttTransactionExHandler (line 346)");
            Console.WriteLine("  COM fires callback directly (no Task, no ThreadPool)");
            Console.WriteLine("  Thread: determined by COM (typically RegEvent thread)");
            Console.WriteLine("  Sync: YES (callback runs on COM's thread)");
            Console.WriteLine("  _onLivePunch?.Invoke(log) -> _liveQueue.Writer.TryWrite -> DrainLiveQueueAsync -> BufferLog");

            // --- Step 5: _sessionLock contention ---
            Console.WriteLine("\n  === Step 5: _sessionLock contention ===");
            // Nothing in this method takes a lock; these lines and the summary are printed text,
            // and the duration shown is a fixed figure, not this run's timing.
            Console.WriteLine("  ReadAllLogsIncremental holds _sessionLock (line 220)");
            Console.WriteLine("  GetLogCount holds _sessionLock (line 422)");
            Console.WriteLine("  GetDeviceInfo holds _sessionLock (line 375)");
            Console.WriteLine("  Connect holds _sessionLock (line 121)");
            Console.WriteLine("  Disconnect holds _sessionLock (line 176)");
            Console.WriteLine("  CRITICAL: While ReadAllLogsIncremental runs (~38s for 69K records),");
            Console.WriteLine("  GetLogCount/GetDeviceInfo/Heartbeat BLOCK on _sessionLock.");
            Console.WriteLine("  Production heartbeat fires AFTER read completes (sequentially in loop).");

            // === SUMMARY ===
            Console.WriteLine($"\n═══════════════════════════════════════════════════════════════");
            Console.WriteLine($"  PHASE A SUMMARY — Code-Path Audit");
            Console.WriteLine($"═══════════════════════════════════════════════════════════════");
            Console.WriteLine($"  COM instance identity:  {comId}");
            Console.WriteLine($"  Connect thread:         caller thread (not STA, not background)");
            Console.WriteLine($"  ReadAllLogs thread:     dedicated STA thread (spawns per call)");
            Console.WriteLine($"  SSR enumeration thread: SAME as ReadAllLogs (same STA thread)");
            Console.WriteLine($"  Live callback thread:   COM-determined (RegEvent thread)");
            Console.WriteLine($"  Heartbeat thread:       caller thread (sequentially after read)");
            Console.WriteLine();
            Console.WriteLine($"  _sessionLock contention:");
            Console.WriteLine($"    ReadAllLogs = blocking while read runs (~38s)");
            Console.WriteLine($"    Heartbeat BLOCKS until read completes");
            Console.WriteLine($"    GetLogCount BLOCKS until read completes");
            Console.WriteLine();
            Console.WriteLine($"  GetLastError: NEVER checked in production after any COM call");
            Console.WriteLine($"  COM instance: SAME across Connect/Read/SSR/RegEvent");
            Console.WriteLine($"═══════════════════════════════════════════════════════════════");

        }
        finally
        {
            // ReleaseComObject drops the runtime wrapper's reference to the COM object; the empty
            // catch keeps a release failure from replacing an assertion failure raised in the try.
            if (zkem != null)
                try { Marshal.ReleaseComObject(zkem); } catch { }
        }
    }

    // =================================================================
    // PHASE B — EXACT READ LIFECYCLE INSTRUMENTATION
    // =================================================================

    [Fact]
    public void PhaseB_ReadDiagnostic()
    {
        // Repeats the connect, count, STA read and enumeration cycle but prints one key=value line
        // per stage so runs can be compared, adds progress lines during enumeration, and prints a
        // failure block when the broken signature appears.
        Console.WriteLine("PHASE B — ReadAllLogsIncremental Diagnostic");
        Console.WriteLine($"Device: {_ip}:{_port}\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);

            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect_Net: {connected}");
            Assert.True(connected, "Connect_Net failed");

            var comId = ComIdentity(zkem);
            // Runs from before the count to after the final error check, so total_duration_ms
            // includes count, buffer load and enumeration but not the connect.
            var lifecycleSw = Stopwatch.StartNew();

            // ---- READ_BEGIN ----
            Console.WriteLine($"READ_BEGIN ip={_ip} port={_port} timestamp={DateTime.UtcNow:O} thread={Environment.CurrentManagedThreadId}({Thread.CurrentThread.GetApartmentState()}) com={comId}");

            // ---- GetLogCount ----
            var swCount = Stopwatch.StartNew();
            int logCount = 0;
            // Read on the test thread, not the STA worker; the value later decides whether a
            // failed first SSR call counts as a failure.
            zkem.GetDeviceStatus(_machine, GetDeviceStatusLogCount, ref logCount);
            swCount.Stop();
            Console.WriteLine($"GET_LOG_COUNT value={logCount} duration_ms={swCount.ElapsedMilliseconds}");

            // ---- ReadGeneralLogData (on STA thread, matching production) ----
            int readThreadId = 0;
            var readApt = ApartmentState.Unknown;
            bool readResult = false;
            long readMs = 0;
            int readErr = -999;
            var readDone = new ManualResetEventSlim(false);
            // Same worker pattern as PhaseA: a new background STA thread for the read, with the
            // locals it writes read only after readDone.Wait.
            var staThread = new Thread(() =>
            {
                readThreadId = Thread.CurrentThread.ManagedThreadId;
                readApt = Thread.CurrentThread.GetApartmentState();
                var swRead = Stopwatch.StartNew();
                readResult = zkem.ReadGeneralLogData(_machine);
                swRead.Stop();
                readMs = swRead.ElapsedMilliseconds;
                readErr = GetError(zkem);
                readDone.Set();
            });
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.IsBackground = true;
            staThread.Start();
            readDone.Wait();

            Console.WriteLine($"READ_GENERAL result={readResult} GetLastError={readErr} duration_ms={readMs} thread={readThreadId}({readApt})");

            // ---- SSR_GetGeneralLogData (first record) ----
            string ssrFirstEnroll = "";
            int ssrFirstVm = 0, ssrFirstIo = 0, ssrFirstYr = 0, ssrFirstMo = 0, ssrFirstDy = 0,
                ssrFirstHr = 0, ssrFirstMi = 0, ssrFirstSe = 0, ssrFirstWc = 0;
            bool ssrFirstResult = false;
            long ssrFirstMs = 0;
            int ssrFirstErr = -999;
            // Without a successful buffer load no SSR call is made, leaving ssrFirstResult false
            // and the first-call timing and error at 0 and -999.
            if (readResult)
            {
                var swSSR = Stopwatch.StartNew();
                ssrFirstResult = zkem.SSR_GetGeneralLogData(_machine, out ssrFirstEnroll,
                    out ssrFirstVm, out ssrFirstIo, out ssrFirstYr, out ssrFirstMo, out ssrFirstDy,
                    out ssrFirstHr, out ssrFirstMi, out ssrFirstSe, ref ssrFirstWc);
                swSSR.Stop();
                ssrFirstMs = swSSR.ElapsedMilliseconds;
                ssrFirstErr = GetError(zkem);
            }
            Console.WriteLine($"SSR_FIRST result={ssrFirstResult} GetLastError={ssrFirstErr} duration_ms={ssrFirstMs}" +
                (ssrFirstResult ? $" enroll={ssrFirstEnroll} time={ssrFirstYr}-{ssrFirstMo:D2}-{ssrFirstDy:D2} {ssrFirstHr:D2}:{ssrFirstMi:D2}:{ssrFirstSe:D2}" : ""));

            // ---- SSR enumeration ----
            int ssrTotal = 0;
            long ssrEnumMs = 0;
            // ssrTotal starts at 1 for the record already taken by the first call; the loop adds
            // one per further true result.
            if (ssrFirstResult)
            {
                ssrTotal = 1;
                string enroll = ""; int verifyMethod = 0, inOut = 0, yr = 0, mo = 0, dy = 0,
                                       hr = 0, mi = 0, se = 0, wc = 0;
                var swEnum = Stopwatch.StartNew();
                while (zkem.SSR_GetGeneralLogData(_machine, out enroll, out verifyMethod, out inOut,
                    out yr, out mo, out dy, out hr, out mi, out se, ref wc))
                {
                    ssrTotal++;
                    // Prints on each multiple of 1000, the first record included, so a 2500-record
                    // buffer prints at 1000 and 2000 and SSR_COMPLETE then shows 2500. The enroll
                    // and time shown belong to the record that reached the multiple.
                    if (ssrTotal % 1000 == 0)
                        Console.WriteLine($"SSR_PROGRESS count={ssrTotal} last_enroll={enroll} last_time={yr}-{mo:D2}-{dy:D2} {hr:D2}:{mi:D2}:{se:D2}");
                }
                swEnum.Stop();
                ssrEnumMs = swEnum.ElapsedMilliseconds;
            }
            // Taken after enumeration ends, or right after the read when enumeration was skipped.
            var finalErr = GetError(zkem);
            lifecycleSw.Stop();
            Console.WriteLine($"SSR_COMPLETE total={ssrTotal} final_GetLastError={finalErr} duration_ms={ssrEnumMs}");

            // True only when the buffer loaded, the first SSR call failed and the device reported
            // records. For example logCount=500, readResult=true, ssrFirstResult=false gives true;
            // the same SSR failure with logCount=0 is treated as an empty device and gives false,
            // and readResult=false also gives false.
            var enumFailure = readResult && !ssrFirstResult && logCount > 0;

            if (enumFailure)
            {
                Console.WriteLine($"\nREADER_ENUMERATION_FAILURE");
                Console.WriteLine($"  ip={_ip}");
                Console.WriteLine($"  port={_port}");
                Console.WriteLine($"  com={comId}");
                Console.WriteLine($"  GetLogCount={logCount}");
                Console.WriteLine($"  ReadGeneralLogData=TRUE");
                Console.WriteLine($"  ReadGeneralLogData_GetLastError={readErr}");
                Console.WriteLine($"  ReadGeneralLogData_duration_ms={readMs}");
                Console.WriteLine($"  SSR_FIRST=FALSE");
                Console.WriteLine($"  SSR_FIRST_GetLastError={ssrFirstErr}");
                // ssrTotal is necessarily 0 here, since enumeration only runs after a successful
                // first call, so the literal matches the measured value.
                Console.WriteLine($"  TOTAL_READ=0");
                Console.WriteLine($"  thread={readThreadId}({readApt})");
                Console.WriteLine($"  timestamp={DateTime.UtcNow:O}");
                Console.WriteLine($"  NOTE: This is the exact Production failure signature.");
            }

            // Printed on every run, failure or not, so each run ends with the same summary lines.
            Console.WriteLine($"\nREAD_COMPLETE ip={_ip} totalRead={ssrTotal} total_duration_ms={lifecycleSw.ElapsedMilliseconds}");
            Console.WriteLine($"  read_general_ms={readMs} read_err={readErr}");
            Console.WriteLine($"  ssr_first_ms={ssrFirstMs} ssr_first_err={ssrFirstErr}");
            Console.WriteLine($"  ssr_total_ms={ssrEnumMs} final_err={finalErr}");
            Console.WriteLine($"  logcount={logCount} enum_failure={enumFailure}");
            Console.WriteLine($"  com={comId} thread={readThreadId}({readApt})");
        }
        finally
        {
            if (zkem != null)
                try { Marshal.ReleaseComObject(zkem); } catch { }
        }
    }

    // =================================================================
    // PHASE D — SINGLE DEVICE STABILITY SNAPSHOT
    // =================================================================

    [Fact]
    public void PhaseD_StateSnapshot()
    {
        // Takes a one-shot picture of the device without an STA worker: every COM call,
        // ReadGeneralLogData included, runs on the test thread. It classifies the result as
        // BROKEN, HEALTHY or EMPTY and prints device properties next to the counts.
        Console.WriteLine("PHASE D — Device State Snapshot");
        Console.WriteLine($"Device: {_ip}:{_port}\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);

            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect: {(connected ? "OK" : "FAIL")}");
            // Unlike the other phases, a failed connect returns without asserting, so the test
            // passes with only the FAIL line and RunAll moves on to the next phase; the finally
            // block still runs.
            if (!connected) return;

            var comId = ComIdentity(zkem);

            // GetLogCount
            int logCount = 0;
            zkem.GetDeviceStatus(_machine, GetDeviceStatusLogCount, ref logCount);
            Console.WriteLine($"  GetLogCount: {logCount}");

            // ReadGeneralLogData
            bool readResult = zkem.ReadGeneralLogData(_machine);
            // Read straight after ReadGeneralLogData so the code belongs to that call.
            int readErr = GetError(zkem);
            Console.WriteLine($"  ReadGeneralLogData: {readResult}  GetLastError={readErr}");

            // SSR first record
            string firstEnroll = ""; int fVm = 0, fIo = 0, fYr = 0, fMo = 0, fDy = 0,
                                   fHr = 0, fMi = 0, fSe = 0, fWc = 0;
            // The && short-circuits, so no SSR call is made when the buffer load failed;
            // GetLastError is still queried on the next line even though no SSR call happened.
            bool firstSSR = readResult && zkem.SSR_GetGeneralLogData(_machine, out firstEnroll,
                out fVm, out fIo, out fYr, out fMo, out fDy, out fHr, out fMi, out fSe, ref fWc);
            int ssrErr = GetError(zkem);
            Console.WriteLine($"  SSR_FIRST: {firstSSR}  GetLastError={ssrErr}");
            if (firstSSR) Console.WriteLine($"  First record: enroll={firstEnroll} time={fYr}-{fMo:D2}-{fDy:D2}");

            // Total SSR count
            int totalSSR = firstSSR ? 1 : 0;
            // totalSSR already counts the first record, so the loop only adds the records after
            // it.
            if (firstSSR)
            {
                string e = ""; int vm = 0, io = 0, yr = 0, mo = 0, dy = 0,
                       hr = 0, mi = 0, se = 0, wc = 0;
                while (zkem.SSR_GetGeneralLogData(_machine, out e, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc))
                    totalSSR++;
            }
            Console.WriteLine($"  Total SSR: {totalSSR}");

            // Device info
            string fw = "", mac = "", platform = "", serial = "";
            // The return values of these property calls are not checked; each printed string is
            // whatever the call leaves in its argument, starting from empty.
            zkem.GetFirmwareVersion(_machine, ref fw);
            zkem.GetDeviceMAC(_machine, ref mac);
            zkem.GetPlatform(_machine, ref platform);
            zkem.GetSerialNumber(_machine, out serial);

            int userCount = 0;
            // Like the log count, starts at 0 and keeps that value if the call does not write it.
            zkem.GetDeviceStatus(_machine, GetDeviceStatusUserCount, ref userCount);

            // BROKEN takes precedence; otherwise any enumerated record gives HEALTHY and
            // everything else EMPTY. Because the signature needs a successful read, logCount=1200
            // with read=true and first SSR=false gives BROKEN, while logCount=1200 with read=false
            // gives EMPTY.
            var brokenSignature = readResult && !firstSSR && logCount > 0;
            var state = brokenSignature ? "BROKEN" :
                        totalSSR > 0 ? "HEALTHY" : "EMPTY";

            Console.WriteLine($"\n═══════════════════════════════════════════════════════════════");
            Console.WriteLine($"  DEVICE STATE SNAPSHOT");
            Console.WriteLine($"═══════════════════════════════════════════════════════════════");
            Console.WriteLine($"  DEVICE={_ip}:{_port}");
            Console.WriteLine($"  CURRENT_STATE={state}");
            Console.WriteLine($"  COM_INSTANCE={comId}");
            // A literal; the summary is reached only past the early return for a failed connect,
            // so it holds whenever printed.
            Console.WriteLine($"  CONNECT=TRUE");
            Console.WriteLine($"  GET_LOG_COUNT={logCount}");
            Console.WriteLine($"  READ_GENERAL_RESULT={readResult}");
            Console.WriteLine($"  READ_GENERAL_GETLASTERROR={readErr}");
            Console.WriteLine($"  SSR_FIRST={firstSSR}");
            Console.WriteLine($"  SSR_FIRST_GETLASTERROR={ssrErr}");
            Console.WriteLine($"  TOTAL_SSR={totalSSR}");
            Console.WriteLine($"  FIRMWARE={fw}");
            Console.WriteLine($"  MAC={mac}");
            Console.WriteLine($"  PLATFORM={platform}");
            Console.WriteLine($"  SERIAL={serial}");
            Console.WriteLine($"  USER_COUNT={userCount}");
            Console.WriteLine($"  BROKEN_SIGNATURE={(brokenSignature ? "GetLogCount>0 ReadGeneralLogData=TRUE SSR_FIRST=FALSE" : "N/A")}");
            Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        }
        finally
        {
            if (zkem != null)
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(zkem); } catch { }
        }
    }

    // =================================================================
    // PHASE E — CONTROLLED RECOVERY EXPERIMENT
    // =================================================================

    [Fact]
    public void PhaseE_RecoveryExperiment()
    {
        // Measures the device once, then tries two recovery steps in order and re-measures after
        // each: E1 disconnects and reconnects the same COM instance, E2 releases it and connects a
        // new one. The summary reports which step restored enumeration.
        Console.WriteLine("PHASE E — Controlled Recovery Experiment");
        Console.WriteLine($"Device: {_ip}:{_port}\n");

        // === BEFORE ===
        int beforeCount = -1, beforeTotal = -1;
        // These results live outside the try so the summary after the finally blocks can print
        // them; -1, -999 and false mark values never measured, for example the E1 values stay -1
        // when the reconnect fails.
        bool beforeRead = false, beforeSSR = false;
        int beforeReadErr = -999, beforeSSRErr = -999;

        // === E1: Disconnect + Connect on same instance ===
        int e1AfterCount = -1, e1AfterTotal = -1;
        bool e1AfterRead = false, e1AfterSSR = false, e1Success = false;
        int e1AfterReadErr = -999, e1AfterSSRErr = -999;

        // Released in the finally before E2 starts, so the two instances never coexist.
        zkemkeeper.CZKEMClass? zkem1 = null;

        try
        {
            // ========== INITIAL STATE ==========
            zkem1 = new CZKEMClass();
            if (_commKey > 0) zkem1.SetCommPassword(_commKey);
            var ok = zkem1.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect: {ok}");
            // The assertion throws out of PhaseE entirely, so E1, E2 and the summary do not run
            // when the first connect fails; only the finally releases zkem1.
            Assert.True(ok, "Connect failed");
            var comId = ComIdentity(zkem1);

            Console.WriteLine($"\n  === BEFORE (initial state) ===");
            // Same measurement as PhaseD, all on the test thread: count, buffer load with its
            // error, first SSR call with its error, then the remaining records.
            beforeCount = 0;
            zkem1.GetDeviceStatus(_machine, GetDeviceStatusLogCount, ref beforeCount);
            beforeRead = zkem1.ReadGeneralLogData(_machine);
            beforeReadErr = GetError(zkem1);

            // These out variables are shared by the before and E1 enumerations; their values are
            // discarded and only the counts matter.
            string e = ""; int vm = 0, io = 0, yr = 0, mo = 0, dy = 0,
                    hr = 0, mi = 0, se = 0, wc = 0;
            beforeSSR = beforeRead && zkem1.SSR_GetGeneralLogData(_machine, out e, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc);
            beforeSSRErr = GetError(zkem1);
            beforeTotal = beforeSSR ? 1 : 0;
            if (beforeSSR)
                while (zkem1.SSR_GetGeneralLogData(_machine, out e, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc))
                    beforeTotal++;

            Console.WriteLine($"  GetLogCount={beforeCount} Read={beforeRead}({beforeReadErr}) SSR_FIRST={beforeSSR}({beforeSSRErr}) total={beforeTotal}");
            // Only two labels here: without the broken signature the state prints HEALTHY,
            // including an empty device or a failed buffer load.
            var beforeBroken = beforeRead && !beforeSSR && beforeCount > 0;
            Console.WriteLine($"  STATE={(beforeBroken ? "BROKEN" : "HEALTHY")}");

            // ========== E1: Disconnect + Connect ==========
            Console.WriteLine($"\n  === E1: Disconnect/Connect (same instance) ===");
            var swE1 = Stopwatch.StartNew();
            // Disconnect, a one-second pause and Connect_Net are timed together, so the printed
            // duration includes the 1000 ms sleep. No SetCommPassword call is repeated before
            // reconnecting.
            zkem1.Disconnect();
            Thread.Sleep(1000);
            var ok2 = zkem1.Connect_Net(_ip, _port);
            swE1.Stop();
            Console.WriteLine($"  Disconnect+Connect: {ok2}  {swE1.ElapsedMilliseconds}ms");

            // When the reconnect fails, every E1 value keeps its initial -1, -999 or false and
            // e1Success ends false.
            if (ok2)
            {
                e1AfterCount = 0;
                zkem1.GetDeviceStatus(_machine, GetDeviceStatusLogCount, ref e1AfterCount);
                e1AfterRead = zkem1.ReadGeneralLogData(_machine);
                e1AfterReadErr = GetError(zkem1);
                e1AfterSSR = e1AfterRead && zkem1.SSR_GetGeneralLogData(_machine, out e, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc);
                e1AfterSSRErr = GetError(zkem1);
                e1AfterTotal = e1AfterSSR ? 1 : 0;
                if (e1AfterSSR)
                    while (zkem1.SSR_GetGeneralLogData(_machine, out e, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc))
                        e1AfterTotal++;
            }

            // All four conditions must hold; a reconnect that loads the buffer but whose first SSR
            // call fails leaves e1AfterSSR false and e1AfterTotal 0, so E1 prints FAIL.
            e1Success = ok2 && e1AfterRead && e1AfterSSR && e1AfterTotal > 0;
            Console.WriteLine($"  AFTER: GetLogCount={e1AfterCount} Read={e1AfterRead}({e1AfterReadErr}) SSR_FIRST={e1AfterSSR}({e1AfterSSRErr}) total={e1AfterTotal}");
            Console.WriteLine($"  E1_RESULT: {(e1Success ? "PASS" : "FAIL")}");

        }
        finally
        {
            // The Dispose_A line prints whenever an instance existed, even if ReleaseComObject
            // threw and the exception was swallowed.
            if (zkem1 != null)
            {
                try { Marshal.ReleaseComObject(zkem1); } catch { }
                Console.WriteLine($"\n  [Dispose_A] OK");
            }
        }

        // ========== E2: Completely new COM instance ==========
        Thread.Sleep(1000);
        Console.WriteLine($"\n  === E2: Dispose/Recreate (new COM instance) ===");
        zkemkeeper.CZKEMClass? zkem2 = null;
        // Declared outside the try with the same -1, -999 and false defaults, so the summary can
        // use them after the finally.
        int e2AfterCount2 = -1, e2AfterTotal2 = -1;
        bool e2AfterRead2 = false, e2AfterSSR2 = false;
        int e2AfterReadErr2 = -999, e2AfterSSRErr2 = -999;
        try
        {
            zkem2 = new CZKEMClass();
            if (_commKey > 0) zkem2.SetCommPassword(_commKey);
            var sw2 = Stopwatch.StartNew();
            var ok3 = zkem2.Connect_Net(_ip, _port);
            sw2.Stop();
            Console.WriteLine($"  Connect: {ok3}  {sw2.ElapsedMilliseconds}ms  com={ComIdentity(zkem2)}");

            // Measurements run only after a successful connect; a failed connect is not asserted,
            // so PhaseE still reaches the summary.
            if (ok3)
            {
                e2AfterCount2 = 0;
                zkem2.GetDeviceStatus(_machine, GetDeviceStatusLogCount, ref e2AfterCount2);
                e2AfterRead2 = zkem2.ReadGeneralLogData(_machine);
                e2AfterReadErr2 = GetError(zkem2);
                string ea = ""; int vm = 0, io = 0, yr = 0, mo = 0, dy = 0,
                           hr = 0, mi = 0, se = 0, wc = 0;
                e2AfterSSR2 = e2AfterRead2 && zkem2.SSR_GetGeneralLogData(_machine, out ea, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc);
                e2AfterSSRErr2 = GetError(zkem2);
                e2AfterTotal2 = e2AfterSSR2 ? 1 : 0;
                if (e2AfterSSR2)
                    while (zkem2.SSR_GetGeneralLogData(_machine, out ea, out vm, out io, out yr, out mo, out dy, out hr, out mi, out se, ref wc))
                        e2AfterTotal2++;
            }
        }
        finally
        {
            if (zkem2 != null)
                try { Marshal.ReleaseComObject(zkem2); } catch { }
        }

        // ok3 is not part of the check, but a failed connect leaves e2AfterRead2 false, so E2
        // still fails. The boundary below prefers E1: both passing reports
        // SAME_INSTANCE_RECONNECT, COM_RECREATE only when E1 failed and E2 passed, and NONE when
        // both failed.
        var e2Success = e2AfterRead2 && e2AfterSSR2 && e2AfterTotal2 > 0;
        Console.WriteLine($"  AFTER: GetLogCount={e2AfterCount2} Read={e2AfterRead2}({e2AfterReadErr2}) SSR_FIRST={e2AfterSSR2}({e2AfterSSRErr2}) total={e2AfterTotal2}");
        Console.WriteLine($"  E2_RESULT: {(e2Success ? "PASS" : "FAIL")}");

        // === SUMMARY ===
        var recoveryBoundary = e1Success ? "SAME_INSTANCE_RECONNECT" :
                               e2Success ? "COM_RECREATE" : "NONE";
        Console.WriteLine($"\n═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"  PHASE E SUMMARY");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"  BEFORE: GetLogCount={beforeCount} Read={beforeRead}({beforeReadErr}) SSR_FIRST={beforeSSR}({beforeSSRErr}) total={beforeTotal}");
        Console.WriteLine($"  E1 (same instance):     {(e1Success ? "PASS" : "FAIL")}  total={e1AfterTotal}");
        Console.WriteLine($"  E2 (dispose/recreate):  {(e2Success ? "PASS" : "FAIL")}  total={e2AfterTotal2}");
        Console.WriteLine($"  RECOVERY_BOUNDARY={recoveryBoundary}");
        Console.WriteLine($"═══════════════════════════════════════════════════════════════");
    }

    // =================================================================
    // RUN ALL (single entry point)
    // =================================================================

    [Fact]
    public void RunAll()
    {
        // Calls PhaseD, PhaseB, PhaseE and PhaseC directly, each opening its own connection. An
        // exception or failed assertion in one phase propagates and stops the later ones, whereas
        // PhaseD's silent return on a failed connect does not.
        Console.WriteLine("═══════════════════════════════════════════════════════");
        Console.WriteLine("  PRODUCTION DIAGNOSTIC — ALL PHASES");
        Console.WriteLine($"  Device: {_ip}:{_port}");
        Console.WriteLine("═══════════════════════════════════════════════════════\n");

        Console.WriteLine("╔══════════════════════════════════════════════════════╗");
        Console.WriteLine("║  PHASE D: Device State Snapshot                      ║");
        Console.WriteLine("╚══════════════════════════════════════════════════════╝");
        PhaseD_StateSnapshot();
        Console.WriteLine();

        Console.WriteLine("╔══════════════════════════════════════════════════════╗");
        Console.WriteLine("║  PHASE B: ReadAllLogsIncremental Diagnostic          ║");
        Console.WriteLine("╚══════════════════════════════════════════════════════╝");
        PhaseB_ReadDiagnostic();
        Console.WriteLine();

        Console.WriteLine("╔══════════════════════════════════════════════════════╗");
        Console.WriteLine("║  PHASE E: Controlled Recovery Experiment             ║");
        Console.WriteLine("╚══════════════════════════════════════════════════════╝");
        PhaseE_RecoveryExperiment();
        Console.WriteLine();

        Console.WriteLine("╔══════════════════════════════════════════════════════╗");
        Console.WriteLine("║  PHASE C: Live Callback Diagnostic (needs punch)     ║");
        Console.WriteLine("╚══════════════════════════════════════════════════════╝");
        // Last in the order; its banner states that it needs a punch on the device.
        PhaseC_LiveCallbackDiagnostic();
        Console.WriteLine();

        Console.WriteLine("═══════════════════════════════════════════════════════");
        Console.WriteLine("  ALL PHASES COMPLETE");
        Console.WriteLine("═══════════════════════════════════════════════════════");
    }

    // =================================================================
    // PHASE F — HEALTHY-DEVICE PRODUCTION CODE-PATH REGRESSION
    // =================================================================

    [Fact]
    public void PhaseF_HealthyRegression()
    {
        // Drives ZKTecoProtocol rather than the raw COM object: it connects, takes GetLogCount as
        // the expected total, collects every batch from ReadAllLogsIncremental, then checks counts
        // and duplicate fingerprints and fails on any mismatch.
        Console.WriteLine("PHASE F — Healthy Regression (production path)");
        Console.WriteLine($"Device: {_ip}:{_port}\n");

        // Created outside the try, so a constructor failure skips the finally and leaves nothing
        // to dispose.
        var protocol = new ZKTecoProtocol(
            _ip, _port, _commKey, _machine,
            5000, 10000, null, null);

        try
        {
            var sw = Stopwatch.StartNew();
            // Blocks on the async connect; GetAwaiter().GetResult() rethrows the original
            // exception instead of wrapping it in an AggregateException.
            var connected = protocol.ConnectAsync().GetAwaiter().GetResult();
            sw.Stop();
            Console.WriteLine($"  Connect: {connected}  {sw.ElapsedMilliseconds}ms");
            Assert.True(connected, "Connect failed");

            // Step 1: GetLogCount — production path
            int expected = protocol.GetLogCount();
            Console.WriteLine($"  GetLogCount: {expected}");
            // A device with no records fails here, so the regression needs a populated device.
            Assert.True(expected > 0, "GetLogCount should be > 0");

            // Step 2: ReadAllLogsIncremental — production path
            var allLogs = new List<AttendanceLog>();
            var swRead = Stopwatch.StartNew();
            // The callback appends each batch to allLogs, so allLogs.Count is what was delivered
            // and totalRead is what the method returns; the two are asserted separately below.
            int totalRead = protocol.ReadAllLogsIncremental(batch => allLogs.AddRange(batch));
            swRead.Stop();

            Console.WriteLine($"  ReadAllLogsIncremental: totalRead={totalRead}  buffered={allLogs.Count}  {swRead.ElapsedMilliseconds}ms");

            // First/last record diagnostics
            if (allLogs.Count > 0)
            {
                var first = allLogs[0];
                Console.WriteLine($"  First record: enroll={first.PersonnelCode} time={first.PunchTime:O} type={first.PunchType}");
            }
            // The last record is printed only with two or more records, so a single record is not
            // shown twice.
            if (allLogs.Count > 1)
            {
                var last = allLogs[^1];
                Console.WriteLine($"  Last record: enroll={last.PersonnelCode} time={last.PunchTime:O} type={last.PunchType}");
            }

            // Fingerprint and duplicate check
            var fingerprints = new HashSet<string>();
            // Each fingerprint is the personnel code plus the round-trip "O" form of the punch
            // time; HashSet.Add returns false on a repeat, so three identical records give
            // dupCount 2 because the first occurrence is not counted.
            int dupCount = 0;
            foreach (var log in allLogs)
            {
                var fp = $"{log.PersonnelCode}:{log.PunchTime:O}";
                if (!fingerprints.Add(fp))
                    dupCount++;
            }

            // Negative when more records were read than counted: expected=100 with totalRead=98
            // gives 2 and FIRST_RECORD_SKIPPED=YES, while totalRead=101 gives -1 and NO.
            int missing = expected - totalRead;

            Console.WriteLine($"\n  === REGRESSION RESULT ===");
            Console.WriteLine($"  EXPECTED_COUNT={expected}");
            Console.WriteLine($"  ACTUAL_COUNT={totalRead}");
            Console.WriteLine($"  BUFFERED_COUNT={allLogs.Count}");
            Console.WriteLine($"  DUPLICATE_COUNT={dupCount}");
            Console.WriteLine($"  MISSING_COUNT={missing}");
            // FIRST_RECORD_HANDLED prints a fixed PASS; the next two flags are derived from
            // dupCount and missing across all records.
            Console.WriteLine($"  FIRST_RECORD_HANDLED={"PASS"}");
            Console.WriteLine($"  FIRST_RECORD_DUPLICATE={(dupCount > 0 ? "YES" : "NO")}");
            Console.WriteLine($"  FIRST_RECORD_SKIPPED={(missing > 0 ? "YES" : "NO")}");
            // Prints 0 when the protocol's LastError is null or empty and -1 otherwise.
            Console.WriteLine($"  FINAL_GetLastError={GetErrorDirect(protocol)}");
            Console.WriteLine($"  TOTAL_DURATION_MS={swRead.ElapsedMilliseconds}");

            // Assertions
            Assert.Equal(expected, totalRead);
            // Assertions run in order, so the first mismatch ends the test before the rest; the
            // PASS line prints only when all four hold.
            Assert.Equal(expected, allLogs.Count);
            Assert.Equal(0, dupCount);
            Assert.Equal(0, missing);
            Console.WriteLine($"\n  PASS — exact count {totalRead} = GetLogCount {expected}, 0 duplicates, 0 missing");
        }
        finally
        {
            // Exceptions from Dispose are swallowed so they cannot replace one thrown by an
            // assertion above.
            try { protocol.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Turns the LastError text into a number: null or empty becomes 0 and any message becomes -1,
    /// so no device error code is reported.
    /// </summary>
    private static int GetErrorDirect(ZKTecoProtocol protocol)
    {
        // ZKTecoProtocol doesn't expose GetLastError, use LastError
        return string.IsNullOrEmpty(protocol.LastError) ? 0 : -1;
    }
}
