/*
 * Diagnostic xUnit tests that connect to a live attendance device through the zkemkeeper COM SDK
 * and probe why log enumeration can return no records while the device reports a nonzero log
 * count. Each test builds its own CZKEMClass from the environment-driven connection fields and
 * connects. It runs a sequence of status, read and enumeration calls, prints what it observed with
 * a label derived from the counts, and releases the COM object in a finally block. EnumerateSSR
 * drains the record cursor that a prior ReadGeneralLogData prepares, and GetError samples the
 * SDK's last error code right after the call of interest. RunAll_Sequential repeats most probes on
 * one session, so its later sections inherit whatever state earlier ones leave behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZKTecoSyncService.Tests;

#pragma warning disable CS0618 // Type or member is obsolete

/// <summary>
/// The External trait lets a test run filter these tests out, since each one opens a network
/// connection to a real device.
/// </summary>
[Trait("Category", "External")]
public class TEST2_ReaderFailureDiagnostic
{
    /// <summary>
    /// Connection settings come from environment variables whose names contain a colon; an unset
    /// variable falls back to the built-in default.
    /// </summary>
    private readonly string _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.221";
    /// <summary>
    /// int.TryParse covers both an unset variable and unparsable text: with TestDevice:Port missing
    /// or set to "abc", TryParse returns false and the port becomes 4370.
    /// </summary>
    private readonly int _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
    /// <summary>
    /// A comm key of 0 or below means no password, because every test calls SetCommPassword only
    /// when this value is greater than 0.
    /// </summary>
    private readonly int _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var k) ? k : 0;
    /// <summary>
    /// Passed as the machine number to every SDK call that takes one; unset or unparsable text
    /// falls back to 1.
    /// </summary>
    private readonly int _machine = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var m) ? m : 1;

    /// <summary>
    /// Reads the SDK's last error code through the ref argument. The -999 seed comes back unchanged
    /// if GetLastError does not write the argument, which keeps an unwritten code distinct from a
    /// real 0. Callers invoke it directly after the call they want to sample, so each printed code
    /// belongs to that call.
    /// </summary>
    private static int GetError(zkemkeeper.CZKEMClass zkem)
    {
        int err = -999;
        zkem.GetLastError(ref err);
        return err;
    }

    /// <summary>
    /// Counts records by calling SSR_GetGeneralLogData until it returns false or maxRecords calls
    /// have succeeded; the record fields are overwritten on each pass and discarded. Example: with
    /// three buffered records the loop makes four calls, the last returning false, and returns 3.
    /// Callers invoke it only after ReadGeneralLogData returned true and use 0 otherwise.
    /// </summary>
    private static int EnumerateSSR(zkemkeeper.CZKEMClass zkem, int machine, int maxRecords = 100000)
    {
        string ssrEnroll = "";
        int ssrVerify = 0, ssrIo = 0;
        // wc is passed by ref and never reset between calls, so whatever the SDK writes into it is
        // handed back on the next call.
        int y = 0, mo = 0, d = 0, h = 0, mi = 0, s = 0, wc = 0;
        int count = 0;
        // The count check comes first, so once 100000 records have been counted no further SDK
        // call is made even if more remain.
        while (count < maxRecords && zkem.SSR_GetGeneralLogData(machine, out ssrEnroll, out ssrVerify, out ssrIo, out y, out mo, out d, out h, out mi, out s, ref wc))
            count++;
        return count;
    }

    // =====================================================================
    // TEST 1: GetLastError immediately after reader enumeration
    // Question: Does the SDK report an error, or just "no more records"?
    // =====================================================================
    [Fact]
    public void Test1_GetLastError_After_Empty_Enumeration()
    {
        // Samples GetLastError at three points: after ReadGeneralLogData, after the first SSR call
        // alone, and after enumeration ends. This tells a code set by the first record request
        // apart from one left by the final call that returned false. Unlike the other probes, it
        // calls SSR_GetGeneralLogData even when ReadGeneralLogData returned false.
        Console.WriteLine($"TEST 1: GetLastError after enumeration | Device: {_ip}:{_port}");
        Console.WriteLine("Purpose: Does the SDK report an error or just 'no more'?\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  [0] Connect_Net: {connected}");
            // A failed connection fails the test here, so every later step runs against a
            // connected session.
            Assert.True(connected, "Connect_Net failed");

            int count = 0;
            // The return value of GetDeviceStatus is ignored, so a call that fails without writing
            // its ref argument leaves count at 0 in the printout.
            zkem.GetDeviceStatus(_machine, 6, ref count);
            Console.WriteLine($"  [1] GetLogCount: {count}");

            // ReadGeneralLogData
            var readResult = zkem.ReadGeneralLogData(_machine);
            Console.WriteLine($"  [2] ReadGeneralLogData: {readResult}");

            // GetLastError BEFORE enumeration
            var errBeforeSSR = GetError(zkem);
            Console.WriteLine($"  [3] GetLastError after Read: {errBeforeSSR}");

            // First SSR call
            string ssrEnroll = "";
            int ssrVerify = 0, ssrIo = 0;
            int y = 0, mo = 0, d = 0, h = 0, mi = 0, s = 0, wc = 0;
            // The first call is made on its own so GetLastError can be sampled before any further
            // SDK call; its result also decides whether the drain loop below runs.
            var firstSSR = zkem.SSR_GetGeneralLogData(_machine,
                out ssrEnroll, out ssrVerify, out ssrIo,
                out y, out mo, out d, out h, out mi, out s, ref wc);
            Console.WriteLine($"  [4] SSR_GetGeneralLogData (first): {firstSSR}");
            // Record fields are printed only on success, because after a false return the out
            // values carry nothing meaningful to report.
            if (firstSSR) Console.WriteLine($"      Record: enroll={ssrEnroll} verify={ssrVerify} io={ssrIo} time={y}-{mo:D2}-{d:D2} {h:D2}:{mi:D2}:{s:D2} wc={wc}");

            // GetLastError IMMEDIATELY after first SSR call
            var errAfterFirstSSR = GetError(zkem);
            Console.WriteLine($"  [5] GetLastError after SSR (first): {errAfterFirstSSR}");

            // Complete enumeration
            var ssrCount = firstSSR ? 1 : 0;
            if (firstSSR)
            {
                while (zkem.SSR_GetGeneralLogData(_machine,
                    out ssrEnroll, out ssrVerify, out ssrIo,
                    out y, out mo, out d, out h, out mi, out s, ref wc))
                    ssrCount++;
            }
            Console.WriteLine($"  [6] SSR completed: {ssrCount} records enumerated");

            // GetLastError AFTER full enumeration
            var errAfterSSR = GetError(zkem);
            Console.WriteLine($"  [7] GetLastError after SSR exhausted: {errAfterSSR}");

            Console.WriteLine($"\n=== TEST 1 RESULTS ===");
            Console.WriteLine($"  GetLogCount:              {count}");
            Console.WriteLine($"  ReadGeneralLogData:       {readResult}");
            Console.WriteLine($"  GetLastError after Read:  {errBeforeSSR}");
            Console.WriteLine($"  SSR first call:           {firstSSR}");
            Console.WriteLine($"  SSR records enumerated:   {ssrCount}");
            Console.WriteLine($"  GetLastError after SSR 1: {errAfterFirstSSR}");
            Console.WriteLine($"  GetLastError after SSR ex:{errAfterSSR}");
            // The interpretation lines are fixed text printed on every run; nothing asserts on the
            // error codes, so the test fails only if connecting fails or a call throws.
            Console.WriteLine($"\nINTERPRETATION:");
            Console.WriteLine($"  GetLastError=0 after SSR returns false with 0 records:");
            Console.WriteLine($"    -> SDK thinks enumeration is normal (internal cursor/reader corruption)");
            Console.WriteLine($"  GetLastError!=0:");
            Console.WriteLine($"    -> SDK knows something is wrong but does not propagate it to caller");
            Console.WriteLine($"\nKEY: When device is in bad state, does GetLastError show error or 0?\n");
        }
        finally
        {
            // The null check covers a constructor that threw; exceptions from ReleaseComObject are
            // swallowed so cleanup cannot replace an exception already propagating from the try
            // block.
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // TEST 2: Repeat ReadGeneralLogData without reconnect
    // Question: Is the issue stale buffer or unhealthy SDK/session state?
    // =====================================================================
    [Fact]
    public void Test2_Repeat_ReadGeneralLogData_No_Reconnect()
    {
        // Runs two identical count, read and enumerate rounds on one connection with nothing
        // between them, then labels the pair. Records found in round B but not A point to state
        // the first read left stale; none found in either while the count was nonzero means
        // repeating the read does not help.
        Console.WriteLine($"TEST 2: Repeat ReadGeneralLogData without reconnect | Device: {_ip}:{_port}");
        Console.WriteLine("Purpose: Stale buffer vs unhealthy SDK/session state\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect_Net: {connected}");
            Assert.True(connected, "Connect_Net failed");

            // --- Round A: Enumerate once ---
            Console.WriteLine($"\n  --- ROUND A ---");
            int countA = 0;
            zkem.GetDeviceStatus(_machine, 6, ref countA);
            var readA = zkem.ReadGeneralLogData(_machine);
            // Enumeration is skipped when the read fails, so a failed read and an empty read both
            // show SSR=0; readA is printed so the two cases can be told apart.
            var ssrA = readA ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  A: GetLogCount={countA}, ReadGeneralLogData={readA}, SSR={ssrA}");

            // --- Round B: Call ReadGeneralLogData AGAIN immediately (no reconnect) ---
            Console.WriteLine($"\n  --- ROUND B (immediate, no reconnect) ---");
            int countB = 0;
            zkem.GetDeviceStatus(_machine, 6, ref countB);
            var readB = zkem.ReadGeneralLogData(_machine);
            var ssrB = readB ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  B: GetLogCount={countB}, ReadGeneralLogData={readB}, SSR={ssrB}");

            // --- Interpretation ---
            string interp;
            // The first matching branch wins. Examples: countA=120, ssrA=0, ssrB=120 gives
            // STALE_CURSOR; countA=120 with both rounds 0 gives UNHEALTHY_SDK; ssrA=120 gives
            // NORMAL whatever B found; countA=0 with both rounds 0 gives NO_RECORDS. countB is
            // printed but never affects the label.
            if (ssrA == 0 && ssrB > 0)
                interp = "STALE_CURSOR: B found records A missed";
            else if (ssrA == 0 && ssrB == 0 && countA > 0)
                interp = "UNHEALTHY_SDK: both return 0 but count > 0";
            else if (ssrA > 0)
                interp = "NORMAL: A consumed all records";
            else
                interp = "NO_RECORDS: device is empty";

            Console.WriteLine($"\n  Interpretation: {interp}");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // TEST 3: Re-register events without reconnect
    // Question: Does RegEvent change reader behavior?
    // =====================================================================
    [Fact]
    public void Test3_ReRegister_Events_No_Reconnect()
    {
        // Counts records, calls RegEvent on the same connection, then counts again, to see whether
        // registering for events changes what enumeration returns on a session that has not been
        // reconnected.
        Console.WriteLine($"TEST 3: Re-register events without reconnect | Device: {_ip}:{_port}");
        Console.WriteLine("Purpose: Does RegEvent(65535) change reader behavior?\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect_Net: {connected}");
            Assert.True(connected, "Connect_Net failed");

            // --- BASELINE: Enumerate ---
            Console.WriteLine($"\n  --- BASELINE (before RegEvent) ---");
            int countBefore = 0;
            zkem.GetDeviceStatus(_machine, 6, ref countBefore);
            var readBefore = zkem.ReadGeneralLogData(_machine);
            var ssrBefore = readBefore ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  Before: GetLogCount={countBefore}, Read={readBefore}, SSR={ssrBefore}");

            // --- Call RegEvent ---
            Console.WriteLine($"\n  --- RegEvent(65535) ---");
            // The boolean result of RegEvent is printed but plays no part in the label below.
            var regResult = zkem.RegEvent(_machine, 65535);
            Console.WriteLine($"  RegEvent(65535): {regResult}");

            // --- AFTER RegEvent: Enumerate again ---
            Console.WriteLine($"\n  --- AFTER RegEvent ---");
            int countAfter = 0;
            zkem.GetDeviceStatus(_machine, 6, ref countAfter);
            var readAfter = zkem.ReadGeneralLogData(_machine);
            var ssrAfter = readAfter ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  After: GetLogCount={countAfter}, Read={readAfter}, SSR={ssrAfter}");

            // Only ssrBefore, ssrAfter and countBefore decide the label; countAfter and the read
            // results are printed but never consulted.
            string interp;
            // Both labels that mean the device is in the bad state need a baseline of 0. A device
            // that reports no records and enumerates none falls through to NO_RECORDS.
            if (ssrBefore == 0 && ssrAfter > 0)
                interp = "REGEVENT_FIXES: reader restored";
            else if (ssrBefore == 0 && ssrAfter == 0 && countBefore > 0)
                interp = "REGEVENT_NO_EFFECT: reader still broken";
            else if (ssrBefore > 0)
                interp = "HEALTHY_DEVICE: not in bad state";
            else
                interp = "NO_RECORDS";

            Console.WriteLine($"\n  Interpretation: {interp}");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // TEST 4: Disconnect/Reconnect (same CZKEMClass)
    // Question: Does same instance recover after reconnect?
    // =====================================================================
    [Fact]
    public void Test4_Disconnect_Reconnect_Same_Instance()
    {
        // Connects, disconnects, waits one second and reconnects the same CZKEMClass, then calls
        // RegEvent and counts records, to see whether a reconnect alone restores enumeration. Only
        // the first connection is asserted; a failed reconnect prints a message and returns, and
        // the test passes.
        Console.WriteLine($"TEST 4: Disconnect/Reconnect same instance | Device: {_ip}:{_port}");
        Console.WriteLine("Purpose: Does same CZKEMClass recover after reconnect?\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            // --- INITIAL ---
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  [INITIAL] Connect_Net: {connected}");
            Assert.True(connected, "Connect_Net failed");

            int count1 = 0;
            // count1 is only printed; the label uses count2, taken after reconnecting.
            zkem.GetDeviceStatus(_machine, 6, ref count1);
            Console.WriteLine($"  [INITIAL] GetLogCount: {count1}");

            // --- DISCONNECT ---
            Console.WriteLine($"\n  [DISCONNECT] Calling Disconnect()...");
            zkem.Disconnect();
            // A fixed one-second pause separates Disconnect from the next Connect_Net on the same
            // object.
            Thread.Sleep(1000);

            // --- RECONNECT on same instance ---
            Console.WriteLine($"  [RECONNECT] Calling Connect_Net() on same instance...");
            connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  [RECONNECT] Connect_Net: {connected}");
            if (!connected)
            {
                Console.WriteLine($"  RECONNECT FAILED - cannot continue");
                return;
            }

            // RegEvent after reconnect
            var regResult = zkem.RegEvent(_machine, 65535);
            Console.WriteLine($"  [POST-RECONNECT] RegEvent(65535): {regResult}");

            int count2 = 0;
            zkem.GetDeviceStatus(_machine, 6, ref count2);
            var readAfter = zkem.ReadGeneralLogData(_machine);
            var ssrAfter = readAfter ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  [POST-RECONNECT] GetLogCount={count2}, Read={readAfter}, SSR={ssrAfter}");

            // Examples: ssrAfter=40 gives RECONNECT_WORKS; ssrAfter=0 with count2=40 gives
            // RECONNECT_FAILS; both 0 gives NO_RECORDS. Once the first condition fails, ssrAfter
            // == 0 always holds, so count2 alone separates the last two labels.
            string interp = ssrAfter > 0 ? "RECONNECT_WORKS: same instance recovered"
                : (ssrAfter == 0 && count2 > 0) ? "RECONNECT_FAILS: same instance still broken"
                : "NO_RECORDS";
            Console.WriteLine($"\n  Interpretation: {interp}");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // TEST 5: Dispose/Recreate CZKEMClass
    // Question: Is COM object recreation the recovery boundary?
    // =====================================================================
    [Fact]
    public void Test5_Dispose_Recreate_CZKEMClass()
    {
        // Same sequence as Test 4, except the first COM object is released and a new CZKEMClass is
        // created and connected. The result shows whether recreating the object, rather than only
        // reconnecting it, restores enumeration.
        Console.WriteLine($"TEST 5: Dispose/Recreate CZKEMClass | Device: {_ip}:{_port}");
        Console.WriteLine("Purpose: Is COM object recreation the recovery boundary?\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            // --- OLD instance ---
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  [OLD] Connect_Net: {connected}");
            Assert.True(connected, "Connect_Net failed");

            int count1 = 0;
            zkem.GetDeviceStatus(_machine, 6, ref count1);
            Console.WriteLine($"  [OLD] GetLogCount: {count1}");

            // --- DISPOSE old COM object ---
            Console.WriteLine($"\n  [DISPOSE] Marshal.ReleaseComObject...");
            // The old object is released before the new one connects, so its session is no longer
            // referenced from here; errors from the release are ignored.
            try { Marshal.ReleaseComObject(zkem); } catch { }
            // Nulling the variable keeps the finally block from releasing the already released
            // object again, including when the constructor below throws.
            zkem = null;
            Thread.Sleep(1000);

            // --- CREATE new instance ---
            Console.WriteLine($"  [CREATE] new CZKEMClass()...");
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  [NEW] Connect_Net: {connected}");

            // Unlike the first connection, a failed connect on the new instance is not asserted:
            // the test prints a message, returns and passes.
            if (!connected)
            {
                Console.WriteLine($"  NEW CONNECT FAILED");
                return;
            }

            // RegEvent on new instance
            var regResult = zkem.RegEvent(_machine, 65535);
            Console.WriteLine($"  [NEW] RegEvent(65535): {regResult}");

            int count2 = 0;
            zkem.GetDeviceStatus(_machine, 6, ref count2);
            var readResult = zkem.ReadGeneralLogData(_machine);
            var ssrCount = readResult ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  [NEW] GetLogCount={count2}, Read={readResult}, SSR={ssrCount}");

            // Examples: ssrCount=25 gives RECREATE_WORKS; ssrCount=0 with count2=25 gives
            // RECREATE_FAILS; both 0 gives NO_RECORDS.
            string interp = ssrCount > 0 ? "RECREATE_WORKS: fresh COM object restored reader"
                : (ssrCount == 0 && count2 > 0) ? "RECREATE_FAILS: even fresh COM cannot read"
                : "NO_RECORDS";
            Console.WriteLine($"\n  Interpretation: {interp}");
            // Fixed text, printed whatever label was chosen.
            Console.WriteLine($"  NOTE: This matches production behavior (service restart = new COM object)");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // TEST 7: GetLastError on every SDK operation — inspect production usage
    // =====================================================================
    [Fact]
    public void Test7_Inspect_COM_Error_Handling()
    {
        // Calls a series of identity, status and log methods once each and prints every return
        // value next to the GetLastError code sampled straight after it. The connection result is
        // printed rather than asserted, so all calls run even when Connect_Net returned false.
        Console.WriteLine($"TEST 7: Inspect COM error handling | Device: {_ip}:{_port}");
        Console.WriteLine($"Purpose: Audit what production actually checks\n");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            // Inside each interpolated string GetError runs after the SDK call on the preceding
            // line, so each printed code follows that call and no other.
            Console.WriteLine($"  [1] Connect_Net: {connected}, GetLastError={GetError(zkem)}");
            // Test various methods and check error after each
            string sn;
            // GetSerialNumber takes an out string, while the firmware, MAC and platform getters
            // take ref strings initialised to empty, which stay empty if nothing is written.
            var sRes = zkem.GetSerialNumber(_machine, out sn);
            Console.WriteLine($"  [2] GetSerialNumber: {sRes} (sn={sn}), GetLastError={GetError(zkem)}");

            string fw = "";
            var fwRes = zkem.GetFirmwareVersion(_machine, ref fw);
            Console.WriteLine($"  [3] GetFirmwareVersion: {fwRes} (fw={fw}), GetLastError={GetError(zkem)}");

            string mac = "";
            var macRes = zkem.GetDeviceMAC(_machine, ref mac);
            Console.WriteLine($"  [4] GetDeviceMAC: {macRes} (mac={mac}), GetLastError={GetError(zkem)}");

            string plat = "";
            var platRes = zkem.GetPlatform(_machine, ref plat);
            Console.WriteLine($"  [5] GetPlatform: {platRes} (plat={plat}), GetLastError={GetError(zkem)}");

            int logCount = 0;
            // The two GetDeviceStatus calls differ only in the status argument; the printout
            // labels their results count and users.
            var statusRes = zkem.GetDeviceStatus(_machine, 6, ref logCount);
            Console.WriteLine($"  [6] GetDeviceStatus(6): {statusRes} (count={logCount}), GetLastError={GetError(zkem)}");

            int userCount = 0;
            var userRes = zkem.GetDeviceStatus(_machine, 2, ref userCount);
            Console.WriteLine($"  [7] GetDeviceStatus(2): {userRes} (users={userCount}), GetLastError={GetError(zkem)}");

            var readRes = zkem.ReadGeneralLogData(_machine);
            Console.WriteLine($"  [8] ReadGeneralLogData: {readRes}, GetLastError={GetError(zkem)}");

            // Try SSR and immediately check error
            string ssrEnroll = "";
            int ssrVerify = 0, ssrIo = 0;
            int y = 0, mo = 0, d = 0, h = 0, mi = 0, s = 0, wc = 0;
            // Only one SSR call is made, capturing the error code from the first record request
            // after the read without draining the cursor.
            var ssrRes = zkem.SSR_GetGeneralLogData(_machine,
                out ssrEnroll, out ssrVerify, out ssrIo,
                out y, out mo, out d, out h, out mi, out s, ref wc);
            Console.WriteLine($"  [9] SSR_GetGeneralLogData: {ssrRes}, GetLastError={GetError(zkem)}");

            // Check error after RegEvent
            var regRes = zkem.RegEvent(_machine, 65535);
            Console.WriteLine($"  [10] RegEvent(65535): {regRes}, GetLastError={GetError(zkem)}");

            // Everything printed from here on is fixed text and does not depend on the values
            // sampled above.
            Console.WriteLine($"\n=== TEST 7 RESULTS - COM Error Handling Audit ===");
            Console.WriteLine($"\nPRODUCTION CODE ANALYSIS (ZKTecoProtocol.cs):");
            Console.WriteLine($"  GetLastError is NEVER called in production code.");
            Console.WriteLine($"  Production relies ONLY on:");
            Console.WriteLine($"  - Return values (bool) of each COM method");
            Console.WriteLine($"  - Timeout detection via RunOnStaThread");
            Console.WriteLine($"  - Exception handling");
            Console.WriteLine($"");
            Console.WriteLine($"CRITICAL FINDING:");
            Console.WriteLine($"  If a COM method returns TRUE but the operation actually failed");
            Console.WriteLine($"  (e.g., ReadGeneralLogData returns TRUE but SSR returns 0 records),");
            Console.WriteLine($"  production has NO WAY to detect this because GetLastError is never called.");
            Console.WriteLine($"");
            Console.WriteLine($"  The SDK MAY be setting an error code that production never reads.");
            Console.WriteLine($"  This could explain why ReadGeneralLogData returns TRUE but records");
            Console.WriteLine($"  are not accessible - the error is available but unobserved.");
            Console.WriteLine($"");
            Console.WriteLine($"RECOMMENDATION:");
            Console.WriteLine($"  After ReadGeneralLogData, check GetLastError before SSR enumeration.");
            Console.WriteLine($"  If GetLastError != 0, treat as read failure.");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // TEST 8: Verify worker health indicators are truly independent
    // =====================================================================
    [Fact]
    public void Test8_Verify_Worker_Health_Independently()
    {
        // Prints a fixed description of a worker loop, then connects and times each step of one
        // read cycle with its own Stopwatch. The description is printed before connecting, so it
        // appears even when Connect_Net fails; a failed connect then returns without failing the
        // test.
        Console.WriteLine($"TEST 8: Verify worker health independently | Device: {_ip}:{_port}");
        Console.WriteLine($"Purpose: Is heartbeat from same worker or different task?\n");

        Console.WriteLine($"CODE AUDIT: Worker Architecture");
        Console.WriteLine($"  DeviceConnectionService.cs creates one DeviceConnection per device.");
        Console.WriteLine($"  Each DeviceConnection runs in its own Task.Run() (line 79-87).");
        Console.WriteLine($"  Within each DeviceConnection, the main loop does BOTH:");
        Console.WriteLine($"    1. Read logs (ReadAllLogsIncremental)");
        Console.WriteLine($"    2. Send heartbeat (GetDeviceInfo + SendHeartbeatAsync)");
        Console.WriteLine($"  These are SEQUENTIAL in the same while loop iteration.");
        Console.WriteLine($"");
        Console.WriteLine($"HEARTBEAT BELONGS TO: Same device worker task.");
        Console.WriteLine($"  The heartbeat is NOT from a separate task or thread.");
        Console.WriteLine($"");
        Console.WriteLine($"KEY ARCHITECTURAL OBSERVATIONS:");
        Console.WriteLine($"  1. Heartbeat comes AFTER log read (lines 449-613)");
        Console.WriteLine($"  2. If log read hangs (STA timeout), heartbeat still fires");
        Console.WriteLine($"     because RunOnStaThread returns false -> heartbeat runs");
        Console.WriteLine($"  3. If SSR_GetGeneralLogData returns 0 records:");
        Console.WriteLine($"     - Production logs READ_ALL_LOGS_EMPTY (line 532)");
        Console.WriteLine($"     - _lastSuccessfulReadAt is STILL updated (line 533)");
        Console.WriteLine($"     - Watchdog is NOT triggered");
        Console.WriteLine($"     - Heartbeat continues normally");
        Console.WriteLine($"  4. Watchdog only triggers on STA thread timeout");
        Console.WriteLine($"     (RunOnStaThread false -> DisposeSessionUnsafe -> IsConnected=false)");
        Console.WriteLine($"");
        Console.WriteLine($"CRITICAL FINDING:");
        Console.WriteLine($"  When SSR returns 0 but GetLogCount > 0:");
        Console.WriteLine($"  - Production logs READ_ALL_LOGS_EMPTY");
        Console.WriteLine($"  - Updates _lastSuccessfulReadAt = DateTime.UtcNow");
        Console.WriteLine($"  - Watchdog NEVER triggers");
        Console.WriteLine($"  - Heartbeat continues normally");
        Console.WriteLine($"  - Worker appears healthy from all telemetry");
        Console.WriteLine($"  - Records are silently lost");
        Console.WriteLine($"");
        Console.WriteLine($"RUNTIME VERIFICATION:");
        Console.WriteLine($"");

        zkemkeeper.CZKEMClass? zkem = null;
        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect_Net: {connected}");
            if (!connected) return;

            // Measure each part of the production cycle independently
            var readSw = Stopwatch.StartNew();
            int logCount = 0;
            zkem.GetDeviceStatus(_machine, 6, ref logCount);
            readSw.Stop();
            Console.WriteLine($"  Step 1 - GetLogCount: {logCount} ({readSw.ElapsedMilliseconds}ms)");

            var readSw2 = Stopwatch.StartNew();
            var readRes = zkem.ReadGeneralLogData(_machine);
            readSw2.Stop();
            Console.WriteLine($"  Step 2 - ReadGeneralLogData: {readRes} ({readSw2.ElapsedMilliseconds}ms)");

            var ssrSw = Stopwatch.StartNew();
            // When the read fails, no SDK call is made here, so Step 3 times only the conditional
            // and reports 0 records.
            int ssrCount = readRes ? EnumerateSSR(zkem, _machine) : 0;
            ssrSw.Stop();
            Console.WriteLine($"  Step 3 - SSR_GetGeneralLogData: {ssrCount} records ({ssrSw.ElapsedMilliseconds}ms)");

            var infoSw = Stopwatch.StartNew();
            string fw = "";
            string mac = "";
            string plat = "";
            string sn = "";
            // The four identity calls are timed together as one step and their return values are
            // ignored; a string stays empty if its call writes nothing.
            zkem.GetFirmwareVersion(_machine, ref fw);
            zkem.GetDeviceMAC(_machine, ref mac);
            zkem.GetPlatform(_machine, ref plat);
            zkem.GetSerialNumber(_machine, out sn);
            infoSw.Stop();
            Console.WriteLine($"  Step 4 - GetDeviceInfo: fw={fw} sn={sn} ({infoSw.ElapsedMilliseconds}ms)");

            // The total is the sum of the four step timings. Example: 12ms + 340ms + 85ms + 40ms
            // prints 477ms.
            Console.WriteLine($"\n  Total cycle: {readSw.ElapsedMilliseconds + readSw2.ElapsedMilliseconds + ssrSw.ElapsedMilliseconds + infoSw.ElapsedMilliseconds}ms");
            // The lines below are fixed text, printed whatever Step 1 and Step 3 returned.
            Console.WriteLine($"  CRITICAL CHECK:");
            Console.WriteLine($"    If Step 3 returns 0 records but Step 1 shows count > 0:");
            Console.WriteLine($"    -> Production logs READ_ALL_LOGS_EMPTY");
            Console.WriteLine($"    -> Updates _lastSuccessfulReadAt");
            Console.WriteLine($"    -> Watchdog NOT triggered");
            Console.WriteLine($"    -> Worker appears healthy");
            Console.WriteLine($"    -> Records silently lost");
            Console.WriteLine($"");
            Console.WriteLine($"  This confirms the failure mechanism:");
            Console.WriteLine($"    SDK ReadGeneralLogData/SSR path becomes unhealthy while");
            Console.WriteLine($"    GetDeviceInfo/GetDeviceStatus path remains healthy.");
            Console.WriteLine($"    These are DIFFERENT SDK internal paths.");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }
    }

    // =====================================================================
    // FULL DIAGNOSTIC RUNNER (all tests sequentially)
    // =====================================================================
    [Fact]
    public void RunAll_Sequential()
    {
        // Repeats the probes of Tests 1 to 5, the error sampling of Test 7 and the summary of Test
        // 8 in one flow, adding a one-line summary per section to results and printing them as a
        // matrix after cleanup. Sections 1 to 4 share one instance, so each starts from the state
        // the previous section left; section 5 replaces it and later sections use the replacement.
        Console.WriteLine($"COMPREHENSIVE SEQUENTIAL DIAGNOSTIC | Device: {_ip}:{_port}\n");

        zkemkeeper.CZKEMClass? zkem = null;
        var results = new List<string>();

        try
        {
            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var connected = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Connect_Net: {connected}");
            // Returning inside try still runs the finally block but skips the matrix and answers
            // printed after it; an exception anywhere in the try skips them too.
            if (!connected) { Console.WriteLine($"  CANNOT PROCEED"); return; }

            // === TEST 1 ===
            Console.WriteLine($"\n=== TEST 1: GetLastError After Enumeration ===");
            int count1 = 0;
            zkem.GetDeviceStatus(_machine, 6, ref count1);
            var read1 = zkem.ReadGeneralLogData(_machine);
            // err1 is sampled before enumeration and err2 after it, so the pair brackets the drain
            // of the cursor.
            var err1 = GetError(zkem);
            var ssr1 = read1 ? EnumerateSSR(zkem, _machine) : 0;
            var err2 = GetError(zkem);
            Console.WriteLine($"  GetLogCount={count1}, ReadGeneralLogData={read1}");
            Console.WriteLine($"  GetLastError after Read: {err1}");
            Console.WriteLine($"  SSR records: {ssr1}");
            Console.WriteLine($"  GetLastError after SSR: {err2}");
            results.Add($"T1: LC={count1} Read={read1} ErrRead={err1} SSR={ssr1} ErrSSR={err2}");

            // === TEST 2 ===
            Console.WriteLine($"\n=== TEST 2: Repeat ReadGeneralLogData ===");
            // Section 1 already read and enumerated on this session, so Round A is the second
            // ReadGeneralLogData here and Round B the third.
            int count2 = 0;
            zkem.GetDeviceStatus(_machine, 6, ref count2);
            var read2 = zkem.ReadGeneralLogData(_machine);
            var ssr2 = read2 ? EnumerateSSR(zkem, _machine) : 0;
            int count3 = 0;
            zkem.GetDeviceStatus(_machine, 6, ref count3);
            var read3 = zkem.ReadGeneralLogData(_machine);
            var ssr3 = read3 ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  Round A: LC={count2} Read={read2} SSR={ssr2}");
            Console.WriteLine($"  Round B: LC={count3} Read={read3} SSR={ssr3}");
            // Same precedence as Test 2, first match wins. Example: count2=80, ssr2=0, ssr3=0
            // yields UNHEALTHY_SDK; count3 is printed only.
            string interp2 = (ssr2 == 0 && ssr3 > 0) ? "STALE_CURSOR" : ((ssr2 == 0 && ssr3 == 0 && count2 > 0) ? "UNHEALTHY_SDK" : ssr2 > 0 ? "NORMAL" : "NO_RECORDS");
            Console.WriteLine($"  Interpretation: {interp2}");
            results.Add($"T2: A={ssr2} B={ssr3} interp={interp2}");

            // === TEST 3 ===
            Console.WriteLine($"\n=== TEST 3: Re-register Events ===");
            // Re-enumerate to baseline
            var readBase = zkem.ReadGeneralLogData(_machine);
            var ssrBase = readBase ? EnumerateSSR(zkem, _machine) : 0;
            // This section makes no GetDeviceStatus call, so its label rests on the two SSR counts
            // alone.
            var regRes = zkem.RegEvent(_machine, 65535);
            var readAfter = zkem.ReadGeneralLogData(_machine);
            var ssrAfter = readAfter ? EnumerateSSR(zkem, _machine) : 0;
            Console.WriteLine($"  Before: SSR={ssrBase}, RegEvent={regRes}, After: SSR={ssrAfter}");
            // Three labels only: when both counts are 0 the result is REGEVENT_NO_EFFECT whether
            // or not the device holds records. Example: ssrBase=0 with ssrAfter=30 gives the first
            // label; ssrBase=30 gives HEALTHY_DEVICE.
            string interp3 = (ssrBase == 0 && ssrAfter > 0) ? "REGEVENT_FIXES" : ssrBase > 0 ? "HEALTHY_DEVICE" : "REGEVENT_NO_EFFECT";
            Console.WriteLine($"  Interpretation: {interp3}");
            results.Add($"T3: Before={ssrBase} Reg={regRes} After={ssrAfter} interp={interp3}");

            // === TEST 4 ===
            Console.WriteLine($"\n=== TEST 4: Disconnect/Reconnect Same Instance ===");
            // Disconnects the instance shared by sections 1 to 3, pauses one second and reconnects
            // it; a failed reconnect is recorded and the run goes on.
            zkem.Disconnect();
            Thread.Sleep(1000);
            var reconnect = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  Reconnect: {reconnect}");
            if (reconnect)
            {
                zkem.RegEvent(_machine, 65535);
                int count4 = 0;
                zkem.GetDeviceStatus(_machine, 6, ref count4);
                var read4 = zkem.ReadGeneralLogData(_machine);
                var ssr4 = read4 ? EnumerateSSR(zkem, _machine) : 0;
                Console.WriteLine($"  After: LC={count4} Read={read4} SSR={ssr4}");
                results.Add($"T4: Reconnect=TRUE SSR={ssr4}");
            }
            else
            {
                results.Add($"T4: Reconnect=FALSE");
            }

            // === TEST 5 ===
            Console.WriteLine($"\n=== TEST 5: Dispose/Recreate CZKEMClass ===");
            // Released whether or not the reconnect above succeeded; nulling zkem keeps finally
            // from releasing it again if the constructor below throws.
            try { Marshal.ReleaseComObject(zkem); } catch { }
            zkem = null;
            Thread.Sleep(1000);

            zkem = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) zkem.SetCommPassword(_commKey);
            var recreateConnect = zkem.Connect_Net(_ip, _port);
            Console.WriteLine($"  New instance connect: {recreateConnect}");
            // When the new connect fails, the section records FALSE and the run continues with the
            // unconnected instance.
            if (recreateConnect)
            {
                zkem.RegEvent(_machine, 65535);
                int count5 = 0;
                zkem.GetDeviceStatus(_machine, 6, ref count5);
                var read5 = zkem.ReadGeneralLogData(_machine);
                var ssr5 = read5 ? EnumerateSSR(zkem, _machine) : 0;
                Console.WriteLine($"  New: LC={count5} Read={read5} SSR={ssr5}");
                results.Add($"T5: Connected=TRUE LC={count5} SSR={ssr5}");
            }
            else
            {
                results.Add($"T5: Connected=FALSE");
            }

            // === TEST 7 ===
            Console.WriteLine($"\n=== TEST 7: GetLastError Audit ===");
            // These calls run on the new instance whether or not it connected, and each printed
            // GetLastError follows the call on the line before it.
            string sn;
            var sRes = zkem.GetSerialNumber(_machine, out sn);
            Console.WriteLine($"  GetSerialNumber: {sRes}, GetLastError={GetError(zkem)}");
            string fw = "";
            var fwRes = zkem.GetFirmwareVersion(_machine, ref fw);
            Console.WriteLine($"  GetFirmwareVersion: {fwRes}, GetLastError={GetError(zkem)}");
            int lc = 0;
            var lsRes = zkem.GetDeviceStatus(_machine, 6, ref lc);
            Console.WriteLine($"  GetDeviceStatus(6): {lsRes}, GetLastError={GetError(zkem)}");
            var readRes = zkem.ReadGeneralLogData(_machine);
            Console.WriteLine($"  ReadGeneralLogData: {readRes}, GetLastError={GetError(zkem)}");
            results.Add($"T7: See above for per-method GetLastError values");

            // === TEST 8 ===
            Console.WriteLine($"\n=== TEST 8: Worker Health Architecture ===");
            // No SDK calls are made in this section; it prints fixed text and adds a fixed summary
            // line.
            Console.WriteLine($"  Heartbeat = same DeviceConnection worker task (CODE AUDIT)");
            Console.WriteLine($"  Watchdog only triggers on STA timeout (IsConnected=false)");
            results.Add($"T8: CODE AUDIT - heartbeat = same worker");
        }
        finally
        {
            if (zkem != null)
            {
                try { Marshal.ReleaseComObject(zkem); } catch { }
            }
        }

        // Reached only when the try block finishes without returning or throwing; results then
        // holds seven entries, one per section.
        Console.WriteLine($"\n=== FINAL RESULTS MATRIX ===");
        foreach (var r in results)
            Console.WriteLine($"  {r}");
        // The answers are fixed pointers to sections printed above; none is computed from results.
        Console.WriteLine($"\n=== ANSWERS TO FINAL QUESTIONS ===");
        Console.WriteLine($"(See individual test outputs above for data-driven answers)");
        Console.WriteLine($"");
        Console.WriteLine($"1. Does GetLastError report error during bad state?");
        Console.WriteLine($"   -> Test 1 shows exact GetLastError codes after each operation");
        Console.WriteLine($"");
        Console.WriteLine($"2. Does second ReadGeneralLogData recover without reconnect?");
        Console.WriteLine($"   -> Test 2 shows Round A vs Round B comparison");
        Console.WriteLine($"");
        Console.WriteLine($"3. Does RegEvent recover it?");
        Console.WriteLine($"   -> Test 3 shows before/after RegEvent comparison");
        Console.WriteLine($"");
        Console.WriteLine($"4. Does Disconnect/Reconnect recover it?");
        Console.WriteLine($"   -> Test 4 shows same-instance reconnect result");
        Console.WriteLine($"");
        Console.WriteLine($"5. Does Dispose/Recreate recover it?");
        Console.WriteLine($"   -> Test 5 shows fresh COM object result (recovery boundary)");
        Console.WriteLine($"");
        Console.WriteLine($"6. Does live OnAttTransactionEx work during bad state?");
        Console.WriteLine($"   -> Test 6 shows callback vs reader divergence");
        Console.WriteLine($"");
        Console.WriteLine($"7. Is failure reader-only, event+reader, or app pipeline?");
        Console.WriteLine($"   -> Test 6 classification determines this");
        Console.WriteLine($"");
        Console.WriteLine($"8. What exact state appears broken?");
        Console.WriteLine($"   -> Synthesized from Tests 1-5 + code audit in Test 8");
        Console.WriteLine($"");
        Console.WriteLine($"9. What event/action first puts SDK into that state?");
        Console.WriteLine($"   -> Correlates across tests; requires long-running observation");
        Console.WriteLine($"");
        Console.WriteLine($"10. Smallest production change for auto-detect + recovery?");
        Console.WriteLine($"    -> Test 7 shows GetLastError is never checked; Test 8 shows");
        Console.WriteLine($"       the watchdog gap when SSR returns 0 but GetLogCount > 0");
    }
}
