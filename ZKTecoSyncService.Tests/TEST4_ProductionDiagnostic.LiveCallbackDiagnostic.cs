/*
 * Runs one connection to the device through the production protocol class, registers a live punch
 * callback and waits a bounded time for someone to punch. Each callback records its log, its
 * managed thread id, its thread's apartment state and the milliseconds since registration. A
 * summary then prints every recorded callback, the count, the protocol's last event time and a
 * final RESULT line.
 */
using System.Diagnostics;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

public partial class TEST4_ProductionDiagnostic
{
    // =================================================================
    // PHASE C — LIVE CALLBACK ISOLATION TEST
    // =================================================================

    [Fact]
    public void PhaseC_LiveCallbackDiagnostic()
    {
        Console.WriteLine("PHASE C — Live Callback Diagnostic (production path)");
        Console.WriteLine($"Device: {_ip}:{_port}\n");

        // The target comes from fields set in another part of this partial class, so this phase
        // needs no setup of its own.
        var protocol = new ZKTecoProtocol(_ip, _port, _commKey, _machine, 5000, 10000, null, null);
        var received = new List<(AttendanceLog Log, int ThreadId, ApartmentState Apartment, long ElapsedMs)>();
        var firstPunch = new ManualResetEventSlim(false);

        try
        {
            var connected = protocol.Connect();
            Console.WriteLine($"  Connect: {connected}");
            Assert.True(connected, "Connect failed");

            // The callback records where it ran, so the output shows which thread the SDK uses
            // for live punches.
            var sw = Stopwatch.StartNew();
            var registered = protocol.EnableRealTimeEvents(log =>
            {
                // The callback runs on whatever thread delivers it, not the test thread, so the
                // list is guarded here and again when the summary reads it.
                lock (received)
                    received.Add((log, Environment.CurrentManagedThreadId, Thread.CurrentThread.GetApartmentState(), sw.ElapsedMilliseconds));
                // The callback sets the event only after its entry is added, so a successful Wait
                // always has at least one record to print.
                firstPunch.Set();
            });
            Console.WriteLine($"  EnableRealTimeEvents: {registered}  listener_running={protocol.IsEventListenerRunning}");
            Assert.True(registered, "EnableRealTimeEvents failed");

            // The wait is bounded, so with nobody at the device the phase ends with NO_CALLBACK.
            Console.WriteLine("  Waiting up to 60s for a punch on the device...");
            var gotPunch = firstPunch.Wait(TimeSpan.FromSeconds(60));
            // A short grace period lets a burst of punches arrive before the summary is printed.
            if (gotPunch) Thread.Sleep(2000);

            Console.WriteLine($"\n═══════════════════════════════════════════════════════════════");
            Console.WriteLine($"  PHASE C SUMMARY — Live Callback");
            Console.WriteLine($"═══════════════════════════════════════════════════════════════");
            // Late callbacks can still arrive while the summary prints, so the list is read under
            // the same lock.
            lock (received)
            {
                foreach (var (log, threadId, apartment, elapsedMs) in received)
                    Console.WriteLine($"  CALLBACK enroll={log.PersonnelCode} time={log.PunchTime:O} type={log.PunchType} verify={log.VerifyMode} thread={threadId}({apartment}) after_ms={elapsedMs}");
                Console.WriteLine($"  CALLBACK_COUNT={received.Count}");
            }
            // This prints "null" when the protocol holds no event time.
            Console.WriteLine($"  LAST_EVENT_RECEIVED_AT={protocol.LastEventReceivedAt?.ToString("O") ?? "null"}");
            Console.WriteLine($"  RESULT={(gotPunch ? "CALLBACK_RECEIVED" : "NO_CALLBACK")}");
            Console.WriteLine($"═══════════════════════════════════════════════════════════════");
        }
        finally
        {
            // Errors from Dispose are swallowed so that they cannot replace an assertion failure
            // thrown in the try block.
            try { protocol.Dispose(); } catch { }
        }
    }
}
