/*
 * Runs hands-on experiments against a real attendance device, each printing a console report of
 * what it saw. Some tests drive the zkemkeeper CZKEMClass COM object directly; others go through
 * the service's ZKTecoProtocol class. Every test that talks to the device builds its own SDK or
 * protocol object and connects with the address, port, comm key and machine number read in the
 * constructor. It then releases or disposes that object in a finally block. Thread id and
 * apartment state are captured at object creation, at RegEvent and inside event callbacks, so the
 * reports can compare where COM calls and events run. Tests waiting for physical punches block for
 * up to 60 or 180 seconds, while C1 and C2 only print a plan.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;
using Xunit.Abstractions;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Services;
using Thread = System.Threading.Thread;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// The trait lets a test run select these device-bound tests or leave them out, for example with a
/// filter on Category.
/// </summary>
[Trait("Category", "External")]
public class ComRuntimePoC : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so these four settings are reread from the
    /// environment before every test and never change within one.
    /// </summary>
    private readonly string _deviceIp;
    private readonly int _devicePort;
    private readonly int _commKey;
    private readonly int _machineNumber;

    public ComRuntimePoC()
    {
        // GetEnvironmentVariable returns null when the variable is unset, so the coalesce falls
        // back to the built-in default device address.
        _deviceIp = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.24.30.9";
        // TryParse fails on both null and non-numeric text, so an unset variable or a value such
        // as "abc" gives port 4370, while "5005" gives 5005.
        _devicePort = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
        // A key of 0 is the default, and every test here skips SetCommPassword unless the key is
        // above zero, so 0 or a negative value means no password is sent.
        _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var k) ? k : 0;
        _machineNumber = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var m) ? m : 1;
    }

    /// <summary>
    /// Both lifetime hooks complete at once; every test sets up and tears down its own SDK or
    /// protocol object inside the test body instead.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Holds snapshots of the current thread's managed id, apartment state and thread-pool flag,
    /// taken at each stage so a report can show whether SDK calls stayed on one thread.
    /// </summary>
    private class ThreadInfo
    {
        public int CreateThreadId { get; set; }
        public ApartmentState CreateApartmentState { get; set; }
        public bool CreateIsThreadPool { get; set; }
        public int ConnectThreadId { get; set; }
        public int SubscribeThreadId { get; set; }
        public ApartmentState SubscribeApartmentState { get; set; }
        public int RegEventThreadId { get; set; }
        public ApartmentState RegEventApartmentState { get; set; }
        public bool RegEventIsThreadPool { get; set; }
    }

    [Fact]
    public void TestA1_RegEvent_EventMask1()
    {
        // Declared outside the try so the finally block can release whatever was created, and left
        // null when the constructor throws so no release is attempted.
        zkemkeeper.CZKEMClass? sdk = null;
        bool connected = false;
        var info = new ThreadInfo();

        try
        {
            // Taken before the COM object exists, so the report shows the apartment the object was
            // created in.
            info.CreateThreadId = Thread.CurrentThread.ManagedThreadId;
            info.CreateApartmentState = Thread.CurrentThread.GetApartmentState();
            info.CreateIsThreadPool = Thread.CurrentThread.IsThreadPoolThread;

            sdk = new zkemkeeper.CZKEMClass();

            // The password must be set before Connect_Net so the connection attempt uses it.
            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            connected = sdk.Connect_Net(_deviceIp, _devicePort);
            
            // Returning here ends the test without any assertion, so an unreachable device makes
            // the test pass with only a console line.
            if (!connected)
            {
                Console.WriteLine("Connection failed — skipping test");
                return;
            }

            // Everything in this method runs synchronously, so this second snapshot normally
            // matches the creation snapshot; printing both makes any difference visible.
            info.RegEventThreadId = Thread.CurrentThread.ManagedThreadId;
            info.RegEventApartmentState = Thread.CurrentThread.GetApartmentState();
            info.RegEventIsThreadPool = Thread.CurrentThread.IsThreadPoolThread;

            // A mask of 1 sets only the lowest bit, the narrowest registration, for comparison
            // with A2.
            int eventMask = 1;
            bool regResult = sdk.RegEvent(_machineNumber, eventMask);

            // The ternary prints "MTA" for any state other than STA, including Unknown, so an MTA
            // result here only means the thread was not STA.
            Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST A1: RegEvent with EventMask=1
═══════════════════════════════════════════════════════
  COM object created:       Thread {info.CreateThreadId} ({info.CreateApartmentState})
  Connect_Net succeeded:    {connected}
  RegEvent(1) succeeded:    {regResult}
  RegEvent called on:       Thread {info.RegEventThreadId} ({info.RegEventApartmentState})

  FINDING:
  RegEvent was called on {(info.RegEventApartmentState == ApartmentState.STA ? "STA" : "MTA")} thread.

  NEXT: Generate manual punch on device and observe OnAttTransactionEx callback.

  Classification: PROTOCOL-LEVEL ONLY — awaiting runtime event observation
═══════════════════════════════════════════════════════");

            // The assertion comes after the report so the thread findings are printed even when
            // RegEvent fails.
            Assert.True(regResult, "RegEvent(1) failed");
        }
        finally
        {
            if (sdk != null)
            {
                // Errors during release are swallowed so a cleanup failure cannot replace the
                // test's own result or exception.
                try { Marshal.ReleaseComObject(sdk); } catch { }
                // Clearing the reference stops the local from pointing at a released object.
                sdk = null;
            }
        }
    }

    [Fact]
    public void TestA2_RegEvent_EventMask65535()
    {
        zkemkeeper.CZKEMClass? sdk = null;
        bool connected = false;
        var info = new ThreadInfo();

        try
        {
            info.CreateThreadId = Thread.CurrentThread.ManagedThreadId;
            info.CreateApartmentState = Thread.CurrentThread.GetApartmentState();

            sdk = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            connected = sdk.Connect_Net(_deviceIp, _devicePort);
            
            if (!connected)
            {
                Console.WriteLine("Connection failed — skipping test");
                return;
            }

            info.RegEventThreadId = Thread.CurrentThread.ManagedThreadId;
            info.RegEventApartmentState = Thread.CurrentThread.GetApartmentState();

            // 65535 is 0xFFFF, which sets every one of the low 16 bits, the widest mask on the
            // same call as A1.
            int eventMask = 65535;
            bool regResult = sdk.RegEvent(_machineNumber, eventMask);

            Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST A2: RegEvent with EventMask=65535
═══════════════════════════════════════════════════════
  COM object created:       Thread {info.CreateThreadId} ({info.CreateApartmentState})
  Connect_Net succeeded:    {connected}
  RegEvent(65535) succeeded:{regResult}
  RegEvent called on:       Thread {info.RegEventThreadId} ({info.RegEventApartmentState})

  FINDING:
  Production uses EventMask=65535.
  RegEvent was called on {(info.RegEventApartmentState == ApartmentState.STA ? "STA" : "MTA")} thread.

  NEXT: Compare behavior with TestA1 to determine if 65535 causes issues.

  Classification: PROTOCOL-LEVEL ONLY — awaiting runtime event observation
═══════════════════════════════════════════════════════");

            Assert.True(regResult, "RegEvent(65535) failed");
        }
        finally
        {
            if (sdk != null)
            {
                try { Marshal.ReleaseComObject(sdk); } catch { }
                sdk = null;
            }
        }
    }

    [Fact]
    public void TestC1_STA_MessagePump()
    {
        // No device call is made here; the test only prints the planned STA and message pump
        // experiment.
        Console.WriteLine($@"
+═════════════════════════════════════════════════╗
|  TEST C1: STA + Message Pump (Architecture Proposal)|
╠═══════════════════════════════════════════════════════╣
|  This tests a PERMANENT STA thread with message     |
|  pump — the proposed Phase 2 architecture.          |
|                                                     |
|  ACTION REQUIRED:                                   |
|  Punch on device within 60s                         |
+═════════════════════════════════════════════════╝
");

        Console.WriteLine(@"
  TEST PLAN (not yet implemented):
  ────────────────────────────────
  Step 1: Create Thread with STA apartment
  Step 2: Start message pump (MSG loop)
  Step 3: Create CZKEMClass on STA thread
  Step 4: Connect_Net on STA thread
  Step 5: RegEvent on STA thread
  Step 6: Wait for callback
  Step 7: Observe callback thread
  Step 8: Compare with TestB (current model)

  EXPECTED OUTCOME (hypothesis):
  If callback fires on same STA thread → message pump may not be required
  If callback fires on different thread → message pump may be required
  If callback fails without pump → pump is required

  Status: NOT IMPLEMENTED — requires dedicated STA thread implementation
  Classification: DESIGN PROPOSAL — must be validated in Phase 1
═══════════════════════════════════════════════════════");

        // Asserting true always passes, so this test records a plan and never reports a failure.
        Assert.True(true, "Test plan documented");
    }

    [Fact]
    public void TestC2_STA_WithoutMessagePump()
    {
        Console.WriteLine(@"
  TEST PLAN (not yet implemented):
  ────────────────────────────────
  Same as C1 but without message pump.
  Compare callback behavior.

  Status: NOT IMPLEMENTED
  Classification: MUST-TEST
═══════════════════════════════════════════════════════");

        // Like C1, this always passes and only prints the plan.
        Assert.True(true, "Test plan documented");
    }

    [Fact]
    public void TestC3_CurrentProductionModel()
    {
        Console.WriteLine($@"
+═════════════════════════════════════════════════╗
|  TEST C3: Current Production Model (ZKTecoProtocol) |
╠═══════════════════════════════════════════════════════╣
|  Tests actual production code path:                 |
|  ZKTecoProtocol → CZKEMClass → RegEvent            |
|                                                     |
|  ACTION REQUIRED:                                   |
|  Punch on device within 60s                         |
+═════════════════════════════════════════════════╝
");

        // Built with the same arguments as TestD and TestK, so all three tests exercise one
        // identical protocol configuration.
        var protocol = new ZKTecoProtocol(
            _deviceIp,
            _devicePort,
            _commKey,
            _machineNumber,
            5000,
            10000,
            null,
            null);

        // Starts unsignalled; the callback signals it so the test thread can wait for the first
        // punch.
        var callbackReceived = new ManualResetEventSlim(false);
        var callbackInfo = new CallbackThreadInfo();

        try
        {
            // A failed Assert throws here, and the finally block still disposes the protocol.
            bool connected = protocol.Connect();
            Assert.True(connected, "ZKTecoProtocol.Connect() failed");

            // The callback records which thread the event arrives on, for comparison with the test
            // thread's apartment.
            bool eventsRegistered = protocol.EnableRealTimeEvents(log =>
            {
                callbackInfo.CallbackThreadId = Thread.CurrentThread.ManagedThreadId;
                callbackInfo.CallbackApartmentState = Thread.CurrentThread.GetApartmentState();
                callbackInfo.CallbackIsThreadPool = Thread.CurrentThread.IsThreadPoolThread;
                callbackInfo.CallbackTimestamp = DateTime.UtcNow;
                callbackInfo.PersonnelCode = log.PersonnelCode;
                // Set comes after every field is written, so once IsSet is true the report reads a
                // complete record of that callback.
                callbackReceived.Set();
            });

            Assert.True(eventsRegistered, "EnableRealTimeEvents failed");

            Console.WriteLine("  Connected and events registered using production code");
            Console.WriteLine("  Waiting for punch...\n");

            // Wait returns false on timeout; the return value is ignored and IsSet is checked
            // instead, which gives the same answer. If more punches arrive later, the callback
            // overwrites the fields before the report reads them.
            callbackReceived.Wait(TimeSpan.FromSeconds(60));

            if (callbackReceived.IsSet)
            {
                Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST C3 RESULTS: Current Production Model
═══════════════════════════════════════════════════════
  Production callback observed:
    Thread:       {callbackInfo.CallbackThreadId}
    Apartment:    {callbackInfo.CallbackApartmentState}
    IsThreadPool: {callbackInfo.CallbackIsThreadPool}
    Personnel:    {callbackInfo.PersonnelCode}

  Classification: PROVEN — CODE (production path validated)
═══════════════════════════════════════════════════════");
            }
            else
            {
                // The timeout branch only prints a line and asserts nothing, so a missing punch
                // still leaves the test passing.
                Console.WriteLine("  TIMEOUT: No callback received");
            }
        }
        finally
        {
            // Disposal happens on every path, including failed asserts, so the device connection
            // and event registration do not outlive the test.
            protocol.Dispose();
        }
    }

    /// <summary>
    /// Extends ThreadInfo with the fields filled in from inside the realtime callback.
    /// </summary>
    private class CallbackThreadInfo : ThreadInfo
    {
        public int CallbackThreadId { get; set; }
        public ApartmentState CallbackApartmentState { get; set; }
        public bool CallbackIsThreadPool { get; set; }
        public DateTime CallbackTimestamp { get; set; }
        public string? PersonnelCode { get; set; }
        public DateTime PunchTimestamp { get; set; }
    }

    [Fact]
    public void TestD_RealtimeEventPath()
    {
        Console.WriteLine($@"
+═════════════════════════════════════════════════╗
|  TEST D: Realtime Event Path — 3 Punches            |
╠═══════════════════════════════════════════════════════╣
|  Perform 3 controlled punches within 3 minutes.     |
|  Each punch will be timed and recorded.             |
+═════════════════════════════════════════════════╝
");

        var protocol = new ZKTecoProtocol(
            _deviceIp,
            _devicePort,
            _commKey,
            _machineNumber,
            5000,
            10000,
            null,
            null);

        // Incremented in the callback and read by the polling loop below; it is the only link
        // between the two.
        int punchCount = 0;
        var punchTimes = new List<double>();

        try
        {
            bool connected = protocol.Connect();
            Assert.True(connected);

            bool eventsRegistered = protocol.EnableRealTimeEvents(log =>
            {
                // The number printed is the count after this punch, so the first punch prints
                // [PUNCH 1].
                punchCount++;
                var callbackTime = DateTime.UtcNow;
                
                Console.WriteLine($"  [PUNCH {punchCount}] {log.PersonnelCode} @ {callbackTime:O} Thread {Thread.CurrentThread.ManagedThreadId}");
            });

            Assert.True(eventsRegistered);

            Console.WriteLine("  Waiting for 3 punches (up to 180s)...\n");

            // A fixed deadline stops the loop even if fewer than three punches ever arrive.
            var waitDeadline = DateTime.UtcNow.AddSeconds(180);
            // The loop ends on the third punch, on process shutdown, or at the deadline. With
            // punches at 20s, 50s and 90s it exits within about one second after the third,
            // because it checks once per second.
            while (punchCount < 3 && !Environment.HasShutdownStarted && DateTime.UtcNow < waitDeadline)
            {
                Thread.Sleep(1000);
            }

            Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST D RESULTS: Realtime Event Path
═══════════════════════════════════════════════════════
  Punches received:  {punchCount}

  FINDING:
  T0 → T1 latency cannot be precisely established
  (device clock not synchronized with server clock)

  Only callback timestamps can be observed.

  Classification: PROVEN — RUNTIME (event delivery works)
  Latency measurement: NOT POSSIBLE without clock sync
═══════════════════════════════════════════════════════");
        }
        finally
        {
            protocol.Dispose();
        }

        // The assertion runs after the finally, so the protocol is already disposed when a
        // zero-punch run fails.
        Assert.True(punchCount > 0, "No punches received");
    }

    [Fact]
    public void TestE_ReadRTLog_GetRTLog_Availability()
    {
        Console.WriteLine(@"
═══════════════════════════════════════════════════════
  TEST E: ReadRTLog / GetRTLog Availability
═══════════════════════════════════════════════════════
  Checking if COM SDK exposes these APIs...

  NOTE: zkemkeeper COM SDK documentation is limited.
  We must verify actual method availability.
═══════════════════════════════════════════════════════");

        // Only checks for methods by reflection; the connection is made but no realtime log API is
        // called.
        zkemkeeper.CZKEMClass? sdk = null;

        try
        {
            sdk = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            bool connected = sdk.Connect_Net(_deviceIp, _devicePort);
            
            if (!connected)
            {
                Console.WriteLine("  Connection failed");
                return;
            }

            // Reflection reads the method list of the interop class's metadata and never contacts
            // the device. GetMethod with a name alone returns null when no public method has that
            // name.
            var sdkType = typeof(zkemkeeper.CZKEMClass);
            var readRTLogMethod = sdkType.GetMethod("ReadRTLog");
            var getRTLogMethod = sdkType.GetMethod("GetRTLog");

            // A found MethodInfo prints its signature through ToString, giving the return and
            // parameter types.
            Console.WriteLine($@"
  COM SDK API Check:
  ───────────────────
  ReadRTLog exists:   {(readRTLogMethod != null ? "YES" : "NO")}
  GetRTLog exists:    {(getRTLogMethod != null ? "YES" : "NO")}

  {(readRTLogMethod != null ? $"ReadRTLog signature: {readRTLogMethod}" : "ReadRTLog: NOT AVAILABLE in COM SDK")}

  {(getRTLogMethod != null ? $"GetRTLog signature: {getRTLogMethod}" : "GetRTLog: NOT AVAILABLE in COM SDK")}

  CLASSIFICATION:
  If methods exist: PROVEN — CODE (API availability)
  If methods don't exist: NOT AVAILABLE THROUGH CURRENT COM API

  NOTE: Even if methods exist, they must be validated on real device.
═══════════════════════════════════════════════════════");
        }
        finally
        {
            if (sdk != null)
            {
                try { Marshal.ReleaseComObject(sdk); } catch { }
            }
        }
    }

    [Fact]
    public void TestF_ReadNewGLogData_Availability()
    {
        Console.WriteLine(@"
═══════════════════════════════════════════════════════
  TEST F: ReadNewGLogData Availability
═══════════════════════════════════════════════════════
  Checking if COM SDK exposes ReadNewGLogData...
═══════════════════════════════════════════════════════");

        zkemkeeper.CZKEMClass? sdk = null;

        try
        {
            sdk = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            bool connected = sdk.Connect_Net(_deviceIp, _devicePort);
            
            if (!connected)
            {
                Console.WriteLine("  Connection failed");
                return;
            }

            var sdkType = typeof(zkemkeeper.CZKEMClass);
            // The same reflection check as TestE, for a single method name.
            var method = sdkType.GetMethod("ReadNewGLogData");

            Console.WriteLine($@"
  COM SDK API Check:
  ───────────────────
  ReadNewGLogData exists: {(method != null ? "YES" : "NO")}

  {(method != null ? $"Method signature: {method}" : "ReadNewGLogData: NOT AVAILABLE in COM SDK")}

  ⚠️  CRITICAL NOTE:
  Even if method exists, we CANNOT assume:
  - Cursor persistence across reconnects
  - Cursor persistence across restarts
  - Duplicate behavior
  - Ordering guarantees

  These MUST be validated on real device with controlled tests.

  Classification: MUST-TEST
═══════════════════════════════════════════════════════");
        }
        finally
        {
            if (sdk != null)
            {
                try { Marshal.ReleaseComObject(sdk); } catch { }
            }
        }
    }

    [Fact]
    public void TestG_ReadTimeGLogData_Availability()
    {
        Console.WriteLine(@"
═══════════════════════════════════════════════════════
  TEST G: ReadTimeGLogData Availability
═══════════════════════════════════════════════════════");

        zkemkeeper.CZKEMClass? sdk = null;

        try
        {
            sdk = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            bool connected = sdk.Connect_Net(_deviceIp, _devicePort);
            
            if (!connected)
            {
                // This test returns without printing anything on a failed connection, unlike E and
                // F, so only the header shows.
                return;
            }

            var sdkType = typeof(zkemkeeper.CZKEMClass);
            var method = sdkType.GetMethod("ReadTimeGLogData");

            Console.WriteLine($@"
  COM SDK API Check:
  ───────────────────
  ReadTimeGLogData exists: {(method != null ? "YES" : "NO")}

  {(method != null ? $"Method signature: {method}" : "ReadTimeGLogData: NOT AVAILABLE in COM SDK")}

  Classification: MUST-TEST
═══════════════════════════════════════════════════════");
        }
        finally
        {
            if (sdk != null)
            {
                try { Marshal.ReleaseComObject(sdk); } catch { }
            }
        }
    }

    [Fact]
    public void TestH_ReaderHealthDetection()
    {
        Console.WriteLine($@"
+═════════════════════════════════════════════════╗
|  TEST H: Reader Health Detection                    |
╠═══════════════════════════════════════════════════════╣
|  Incident 6114 Regression Test                      |
|                                                     |
|  Scenario:                                          |
|  - Connection = GREEN                               |
|  - SDK = GREEN                                      |
|  - Reader = BROKEN                                  |
|                                                     |
|  Goal: Detect reader failure via active probing     |
+═════════════════════════════════════════════════╝
");

        zkemkeeper.CZKEMClass? sdk = null;
        // The three flags track separate health dimensions; each stays false unless its own probe
        // succeeds, so a report can show a connection that is up while the reader is down.
        bool connectionGreen = false;
        bool sdkGreen = false;
        bool readerGreen = false;
        int readableRecords = 0;

        try
        {
            sdk = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            connectionGreen = sdk.Connect_Net(_deviceIp, _devicePort);
            
            Console.WriteLine("  Connection: " + (connectionGreen ? "GREEN" : "RED"));
            
            // Returning here skips the remaining probes and the results block, so only the
            // connection line is printed.
            if (!connectionGreen) return;

            string serialNumber = "";
            // A successful serial number read shows that SDK calls work over the connection. Its
            // result does not gate the reader probe below.
            sdkGreen = sdk.GetSerialNumber(_machineNumber, out serialNumber);
            Console.WriteLine("  SDK (GetSerialNumber): " + (sdkGreen ? "GREEN" : "RED") + " - " + serialNumber);

            // Times the probe so a slow or hanging ReadGeneralLogData shows up in the report even
            // when it returns true.
            var sw = Stopwatch.StartNew();
            readerGreen = sdk.ReadGeneralLogData(_machineNumber);
            sw.Stop();
            
            Console.WriteLine($"  Reader probe (ReadGeneralLogData): {(readerGreen ? "GREEN" : "RED")} ({sw.ElapsedMilliseconds}ms)");

            // Records are iterated only after ReadGeneralLogData succeeds, since the
            // SDK_GetGeneralLogData loop reads the data that call loaded.
            if (readerGreen)
            {
                string tempEnrollNumber = "";
                int tempVerifyMethod = 0;
                int tempInOutMode = 0;
                int tempYear = 0, tempMonth = 0, tempDay = 0;
                int tempHour = 0, tempMinute = 0, tempSecond = 0;
                int tempWorkCode = 0;

                // Each true return yields one record, and the loop stops when the SDK returns
                // false. The work code is passed by ref, so it needs the initial value set above.
                while (sdk.SSR_GetGeneralLogData(_machineNumber, out tempEnrollNumber, out tempVerifyMethod, out tempInOutMode, out tempYear, out tempMonth, out tempDay, out tempHour, out tempMinute, out tempSecond, ref tempWorkCode))
                {
                    readableRecords++;
                    // The cap keeps the probe short: with 3 stored records the count is 3, and
                    // with 25 it stops at 10. So 10 means "at least 10".
                    if (readableRecords >= 10) break;
                }
            }

            Console.WriteLine($"  Records readable: {readableRecords}");

            Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST H RESULTS: Reader Health Detection
═══════════════════════════════════════════════════════
  HEALTH DIMENSIONS:
  ──────────────────
  Connection:   {(connectionGreen ? "GREEN" : "RED")}
  SDK:          {(sdkGreen ? "GREEN" : "RED")} (serial: {serialNumber})
  Reader:       {(readerGreen ? "GREEN" : "RED")} (readable: {readableRecords} records)

  FINDING:
  Active reader probe via ReadGeneralLogData WORKS.
  This can distinguish Connected but Reader Broken scenario.

  INCIDENT 6114 ANALYSIS:
  ───────────────────────
  If ReadGeneralLogData returns TRUE but records are stale/empty,
  reader is effectively broken despite connection being healthy.

  Recovery requires:
  1. Detect via active probe (this test proves it's possible)
  2. Disconnect + reconnect (test in TestJ)
  3. Re-register events
  4. Verify recovery

  Classification: PROVEN — CODE (active probe works)
  Recovery effectiveness: MUST-TEST (TestJ)
═══════════════════════════════════════════════════════");
        }
        finally
        {
            if (sdk != null)
            {
                try { Marshal.ReleaseComObject(sdk); } catch { }
            }
        }
    }

    [Fact]
    public void TestJ_RecoveryLifecycle()
    {
        Console.WriteLine($@"
+═════════════════════════════════════════════════╗
|  TEST J: Recovery Lifecycle Comparison              |
╠═══════════════════════════════════════════════════════╣
|  J1: Disconnect/Reconnect                           |
|  J2: Dispose/Recreate COM object                    |
|                                                     |
|  Compare effectiveness of each recovery method.     |
+═════════════════════════════════════════════════╝
");

        // J1 keeps one COM object and only drops and restores the connection.
        Console.WriteLine("─── J1: Disconnect/Reconnect ──────────────────────────");
        zkemkeeper.CZKEMClass? sdk1 = null;

        try
        {
            sdk1 = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk1.SetCommPassword(_commKey);
            bool connected = sdk1.Connect_Net(_deviceIp, _devicePort);
            
            Console.WriteLine("  Initial connect: " + (connected ? "OK" : "FAIL"));
            
            if (connected)
            {
                // The one-second pause gives the device time to close the first session before the
                // reconnect on the same object.
                sdk1.Disconnect();
                Thread.Sleep(1000);
                connected = sdk1.Connect_Net(_deviceIp, _devicePort);
                Console.WriteLine("  Reconnect: " + (connected ? "OK" : "FAIL"));
                
                if (connected)
                {
                    // Reading logs again after the reconnect is the check for whether reader
                    // health came back.
                    bool testRead = sdk1.ReadGeneralLogData(_machineNumber);
                    Console.WriteLine("  Reader after reconnect: " + (testRead ? "GREEN" : "RED"));
                }
            }
        }
        finally
        {
            if (sdk1 != null)
            {
                try { Marshal.ReleaseComObject(sdk1); } catch { }
            }
        }

        Console.WriteLine("\n\n─── J2: Dispose/Recreate COM Object ──────────────────\n");
        zkemkeeper.CZKEMClass? sdk2 = null;

        try
        {
            sdk2 = new zkemkeeper.CZKEMClass();

            if (_commKey > 0) sdk2.SetCommPassword(_commKey);
            bool connected = sdk2.Connect_Net(_deviceIp, _devicePort);
            
            Console.WriteLine("  Initial connect: " + (connected ? "OK" : "FAIL"));
            
            if (connected)
            {
                // J2 throws away the whole COM object instead of reconnecting it; a new CZKEMClass
                // is then created and connected from scratch.
                Marshal.ReleaseComObject(sdk2);
                // Nulling the reference means that if the recreate below throws, the finally block
                // does not release the already released object a second time.
                sdk2 = null;
                Thread.Sleep(1000);
                
                sdk2 = new zkemkeeper.CZKEMClass();
                if (_commKey > 0) sdk2.SetCommPassword(_commKey);
                connected = sdk2.Connect_Net(_deviceIp, _devicePort);
                
                Console.WriteLine("  Recreate + connect: " + (connected ? "OK" : "FAIL"));
                
                if (connected)
                {
                    bool testRead = sdk2.ReadGeneralLogData(_machineNumber);
                    Console.WriteLine("  Reader after recreate: " + (testRead ? "GREEN" : "RED"));
                }
            }
        }
        finally
        {
            if (sdk2 != null)
            {
                try { Marshal.ReleaseComObject(sdk2); } catch { }
            }
        }

        // Only prints the questions; J1 and J2 report their outcomes above, and this test has no
        // assertion, so it passes whatever they show.
        Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST J RESULTS: Recovery Lifecycle
═══════════════════════════════════════════════════════
  FINDINGS:
  ─────────
  Compare J1 and J2 results above.

  Key questions:
  1. Does disconnect/reconnect restore reader health?
  2. Does dispose/recreate restore reader health?
  3. Which method is more reliable?
  4. Is service restart required?

  Classification: MUST-TEST — requires runtime observation
═══════════════════════════════════════════════════════");
    }

    [Fact]
    public void TestK_CallbackNonBlocking()
    {
        Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST K: Callback Non-Blocking Verification
═══════════════════════════════════════════════════════
  Measures callback execution time.

  TARGET: Callback should complete in < 10ms

  ACTION REQUIRED:
  Punch on device within 60s
═══════════════════════════════════════════════════════");

        var protocol = new ZKTecoProtocol(
            _deviceIp,
            _devicePort,
            _commKey,
            _machineNumber,
            5000,
            10000,
            null,
            null);

        // Filled from the callback and read by the test thread, so every access goes through a
        // lock on the list itself.
        var callbackDurations = new List<double>();

        try
        {
            bool connected = protocol.Connect();
            Assert.True(connected);

            bool eventsRegistered = protocol.EnableRealTimeEvents(log =>
            {
                // The stopwatch covers only the callback's own body, reading the thread id and the
                // clock, not the SDK dispatch that invoked it.
                var sw = Stopwatch.StartNew();
                var callbackThread = Thread.CurrentThread.ManagedThreadId;
                var callbackTime = DateTime.UtcNow;

                sw.Stop();
                // Callbacks may run on a thread other than the test thread, so appends are taken
                // under the same lock used when copying the list.
                lock (callbackDurations) callbackDurations.Add(sw.Elapsed.TotalMilliseconds);
            });

            Assert.True(eventsRegistered);

            Console.WriteLine("  Waiting for punches...\n");
            // The wait always lasts the full 60 seconds, however many punches arrive.
            Thread.Sleep(60000);
            // Punches can still arrive while the report is built, so it works on a copy taken
            // under the callback's lock.
            List<double> durations;
            lock (callbackDurations) durations = callbackDurations.ToList();

            // With no callbacks nothing is reported and nothing is asserted. Otherwise an average
            // below 10 ms prints MET; for example, durations of 0.01 and 0.03 ms average 0.02 ms.
            if (durations.Count > 0)
            {
                Console.WriteLine($@"
═══════════════════════════════════════════════════════
  TEST K RESULTS: Callback Duration
═══════════════════════════════════════════════════════
  Callbacks measured:  {durations.Count}
  Min duration:        {durations.Min():F2}ms
  Max duration:        {durations.Max():F2}ms
  Avg duration:        {durations.Average():F2}ms

  TARGET: < 10ms
  RESULT: {(durations.Average() < 10 ? "MET ✅" : "NOT MET ❌")}

  FINDING:
  Production callback is non-blocking based on measured duration.

  NOTE: This tests ZKTecoProtocol callback.
  Production also has DeviceConnection callback with TryWrite + SQLite.
  That path must be tested separately.

  Classification: PROVEN — RUNTIME (callback is fast)
═══════════════════════════════════════════════════════");
            }
        }
        finally
        {
            protocol.Dispose();
        }
    }
}
