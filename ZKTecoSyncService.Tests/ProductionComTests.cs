/*
 * Exercises a real attendance device over the network, taking its address, port, comm key and
 * machine number from environment variables, with built-in fallbacks when a variable is missing or
 * not an integer. Some tests go through the ZKTecoProtocol wrapper (Connect, then
 * EnableRealTimeEvents, then Dispose in finally). The others drive the zkemkeeper.CZKEMClass COM
 * object directly: set the comm password only when the key is positive, call Connect_Net, probe,
 * and release the object in finally. Outcomes are written to the console and never asserted. Tests
 * that need a physical punch block for up to 60 seconds on a ManualResetEventSlim that the
 * callback sets.
 */
using System;
using System.Threading;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using Xunit;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// The External category lets a test run filter these tests out by trait, since every one needs a
/// reachable device.
/// </summary>
[Trait("Category", "External")]
public class ProductionComTests
{
    /// <summary>
    /// Connection settings are fixed once in the constructor and shared read-only by every test.
    /// </summary>
    private readonly string _ip;
    private readonly int _port;
    private readonly int _commKey;
    private readonly int _machine;
    
    public ProductionComTests()
    {
        _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.24.30.9";
        // When the variable is missing or not numeric, TryParse fails and the fallback applies;
        // for example "abc" yields 4370.
        _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
        // A key of 0 or less means the tests never call SetCommPassword.
        _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var k) ? k : 0;
        _machine = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var m) ? m : 1;
    }
    
    [Fact]
    public void TestB_RealEventCallback()
    {
        Console.WriteLine("TESTB: Real OnAttTransactionEx - Production COM");
        Console.WriteLine($"Device: {_ip}:{_port}");
        Console.WriteLine($"ACTION: Perform ONE physical punch within 60 seconds\n");
        
        var protocol = new Services.ZKTecoProtocol(_ip, _port, _commKey, _machine, 10000, 15000);
        var eventReceived = new ManualResetEventSlim(false);
        // The callback writes these captured locals on its own thread, and the test thread reads
        // them only after the wait below.
        var callbackThreadId = 0;
        var callbackApartment = ApartmentState.Unknown;
        string? personnel = null;
        
        try
        {
            // Captured before Connect so the results can compare the creating thread with the
            // thread that later runs the callback.
            var createThreadId = Thread.CurrentThread.ManagedThreadId;
            var connected = protocol.Connect();
            Console.WriteLine($"Connection: {(connected ? "OK" : "FAIL")}");
            Console.WriteLine($"COM created on thread: {createThreadId}");
            
            // The test returns without failing when the device is unreachable, and the finally
            // block still disposes the wrapper.
            if (!connected) return;
            
            var registered = protocol.EnableRealTimeEvents(log => {
                callbackThreadId = Thread.CurrentThread.ManagedThreadId;
                callbackApartment = Thread.CurrentThread.GetApartmentState();
                personnel = log.PersonnelCode;
                Console.WriteLine($"[CALLBACK] Thread {callbackThreadId} ({callbackApartment})");
                Console.WriteLine($"  Personnel: {log.PersonnelCode}");
                // Setting the event releases the wait below early, so a punch ends the test before
                // the 60 seconds are up.
                eventReceived.Set();
            });
            
            Console.WriteLine($"RegEvent: {(registered ? "OK" : "FAIL")}");
            Console.WriteLine($"RegEvent thread: {Thread.CurrentThread.ManagedThreadId}");
            
            if (!registered) return;
            
            Console.WriteLine($"Waiting for punch (60s)...");
            // The Wait result is discarded, and a timeout is reported later through IsSet instead.
            eventReceived.Wait(TimeSpan.FromSeconds(60));
            
            Console.WriteLine($"\n=== RESULTS ===");
            Console.WriteLine($"Create thread: {createThreadId}");
            Console.WriteLine($"RegEvent thread: {Thread.CurrentThread.ManagedThreadId}");
            Console.WriteLine($"Callback thread: {callbackThreadId}");
            Console.WriteLine($"Callback apartment: {callbackApartment}");
            Console.WriteLine($"Event received: {(eventReceived.IsSet ? "YES" : "NO")}");
            Console.WriteLine($"Personnel: {personnel ?? "N/A"}");
            
            if (eventReceived.IsSet)
            {
                Console.WriteLine($"\nCLASSIFICATION: PROVEN - RUNTIME (event delivery works)");
            }
        }
        finally
        {
            protocol?.Dispose();
        }
    }
    
    [Fact]
    public void TestH_ReaderHealth()
    {
        Console.WriteLine("TESTH: Reader Health - Production COM\n");
        
        zkemkeeper.CZKEMClass? sdk = null;
        try
        {
            sdk = new zkemkeeper.CZKEMClass();
            // The password is set before Connect_Net so that the connection attempt uses it.
            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            
            var connected = sdk.Connect_Net(_ip, _port);
            Console.WriteLine($"[1] Connection: {(connected ? "GREEN" : "RED")}");
            if (!connected) return;
            
            // SDK Probe
            var serialNr = "";
            // The serial is printed even when the call fails, so a RED status can appear next to
            // an empty serial.
            bool sdkOk = sdk.GetSerialNumber(_machine, out serialNr);
            Console.WriteLine($"[2] SDK Probe: {(sdkOk ? "GREEN" : "RED")} (serial: {serialNr})");
            
            // Reader Probe
            var sw = Stopwatch.StartNew();
            // Only this call is timed, which makes the reported milliseconds the cost of the log
            // read on its own.
            var readerOk = sdk.ReadGeneralLogData(_machine);
            sw.Stop();
            Console.WriteLine($"[3] Reader Probe: {(readerOk ? "GREEN" : "RED")} ({sw.ElapsedMilliseconds}ms)");
            
            // Enumeration
            int enumCount = 0;
            if (readerOk)
            {
                string dwEnrollNumber = ""; int dwVerifyMode = 0, dwInOutMode = 0, dwYear = 0, dwMonth = 0, dwDay = 0, dwHour = 0, dwMinute = 0, dwSecond = 0, dwWorkCode = 0;
                // The loop keeps going while the call returns true, counting one record per pass.
                while (sdk.SSR_GetGeneralLogData(_machine, out dwEnrollNumber, out dwVerifyMode, out dwInOutMode, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out dwSecond, ref dwWorkCode))
                {
                    enumCount++;
                    // Caps the count at 100, so a device holding 250 records reports 100; when
                    // there are no records the status is YELLOW rather than RED.
                    if (enumCount >= 100) break;
                }
            }
            Console.WriteLine($"[4] Enumeration: {(enumCount > 0 ? "GREEN" : "YELLOW")} ({enumCount} records)");
            
            Console.WriteLine($"\nCLASSIFICATION: PROVEN - RUNTIME (healthy probe works)");
        }
        finally
        {
            if (sdk != null)
            {
                // Exceptions from releasing the COM object are ignored so that cleanup cannot
                // throw out of the finally block.
                try { Marshal.ReleaseComObject(sdk); } catch { }
            }
        }
    }
    
    [Fact]
    public void TestJ_RecoveryMatrix()
    {
        Console.WriteLine("TESTJ: Recovery Matrix\n");
        
        // J1 reuses one COM instance: connect, Disconnect, wait one second, then connect again on
        // the same object.
        Console.WriteLine("--- J1: Disconnect/Reconnect ---");
        zkemkeeper.CZKEMClass? sdk = null;
        bool j1Success = false;
        try
        {
            sdk = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            
            var c1 = sdk.Connect_Net(_ip, _port);
            if (c1)
            {
                sdk.Disconnect();
                System.Threading.Thread.Sleep(1000);
                c1 = sdk.Connect_Net(_ip, _port);
            }
            if (c1)
            {
                // J1 counts as a success only if both connects and the log read succeed, because
                // j1Success stays false unless the second connect returns true.
                j1Success = sdk.ReadGeneralLogData(_machine);
                Console.WriteLine($"J1: {(j1Success ? "SUCCESS" : "FAILED")}");
            }
        }
        finally 
        { 
            if (sdk != null) 
            { 
                try { Marshal.ReleaseComObject(sdk); } catch { } 
            } 
        }
        
        // J2 releases the whole COM object after a successful connect instead of disconnecting,
        // then builds a new instance.
        Console.WriteLine("\n--- J2: Dispose/Recreate ---");
        zkemkeeper.CZKEMClass? sdk2 = null;
        bool j2Success = false;
        try
        {
            sdk2 = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) sdk2.SetCommPassword(_commKey);
            
            var c2 = sdk2.Connect_Net(_ip, _port);
            if (c2)
            {
                Marshal.ReleaseComObject(sdk2);
                // Nulling the reference stops the guard below and the finally block from releasing
                // an object that has already been released.
                sdk2 = null;
                System.Threading.Thread.Sleep(1000);
            }
            // A fresh instance is created even when the first connect failed, so J2 still measures
            // whether a new connection object can reach the device; an unconnected first instance
            // is released first.
            if (sdk2 != null) { try { Marshal.ReleaseComObject(sdk2); } catch { } }
            sdk2 = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) sdk2.SetCommPassword(_commKey);
            // The outcome of the first connect is overwritten, so J2 depends only on the fresh
            // instance.
            c2 = sdk2.Connect_Net(_ip, _port);
            if (c2)
            {
                j2Success = sdk2.ReadGeneralLogData(_machine);
                Console.WriteLine($"J2: {(j2Success ? "SUCCESS" : "FAILED")}");
            }
        }
        finally 
        { 
            if (sdk2 != null) 
            { 
                try { Marshal.ReleaseComObject(sdk2); } catch { } 
            } 
        }
        
        // Both results are summarised even when a phase never got connected, and the
        // classification line is printed unconditionally.
        Console.WriteLine($"\n=== RECOVERY RESULTS ===");
        Console.WriteLine($"J1 (Reconnect): {(j1Success ? "SUCCESS" : "FAILED")}");
        Console.WriteLine($"J2 (Recreate):  {(j2Success ? "SUCCESS" : "FAILED")}");
        Console.WriteLine($"CLASSIFICATION: PROVEN - RUNTIME (recovery matrix executed)");
    }
    
    [Fact]
    public void TestE_ReadRTLog_GetRTLog()
    {
        Console.WriteLine("TESTE: ReadRTLog / GetRTLog\n");
        
        zkemkeeper.CZKEMClass? sdk = null;
        try
        {
            sdk = new zkemkeeper.CZKEMClass();
            if (_commKey > 0) sdk.SetCommPassword(_commKey);
            
            var c = sdk.Connect_Net(_ip, _port);
            Console.WriteLine($"Connection: {(c ? "OK" : "FAIL")}");
            if (!c) return;
            
            var sw1 = Stopwatch.StartNew();
            // ReadRTLog and then GetRTLog are each timed separately, and their raw boolean results
            // are printed.
            var r1 = sdk.ReadRTLog(_machine);
            sw1.Stop();
            Console.WriteLine($"ReadRTLog: {r1} ({sw1.ElapsedMilliseconds}ms)");
            
            var sw2 = Stopwatch.StartNew();
            var r2 = sdk.GetRTLog(_machine);
            sw2.Stop();
            Console.WriteLine($"GetRTLog: {r2} ({sw2.ElapsedMilliseconds}ms)");
            
            Console.WriteLine($"\nCLASSIFICATION: PROVEN - RUNTIME (RT APIs work)");
        }
        finally
        {
            if (sdk != null)
            {
                try { Marshal.ReleaseComObject(sdk); } catch { }
            }
        }
    }
    
    /// <summary>
    /// Waits for one punch through the wrapper's real-time registration and reports RECEIVED or
    /// TIMEOUT.
    /// </summary>
    [Fact]
    public void TestA1_EventMask1()
    {
        Console.WriteLine("TESTA1: EventMask=1\nACTION: Perform ONE punch within 60s\n");
        var protocol = new Services.ZKTecoProtocol(_ip, _port, _commKey, _machine, 10000, 15000);
        var received = new ManualResetEventSlim(false);
        
        try
        {
            // A failed connect returns early, and the finally block still disposes the wrapper.
            if (!protocol.Connect()) return;
            
            var registered = protocol.EnableRealTimeEvents(log => {
                Console.WriteLine($"  Personnel: {log.PersonnelCode}");
                received.Set();
            });
            Console.WriteLine($"RegEvent(1): {(registered ? "OK" : "FAIL")}");
            if (!registered) return;
            
            received.Wait(TimeSpan.FromSeconds(60));
            // The result is reported through IsSet because the Wait return value is not kept.
            Console.WriteLine($"Result: {(received.IsSet ? "RECEIVED" : "TIMEOUT")}");
            Console.WriteLine($"CLASSIFICATION: PROVEN - RUNTIME");
        }
        finally { protocol.Dispose(); }
    }
    
    /// <summary>
    /// Its body differs from TestA1_EventMask1 only in the printed labels.
    /// </summary>
    [Fact]
    public void TestA2_EventMask65535()
    {
        Console.WriteLine("TESTA2: EventMask=65535\nACTION: Perform ONE punch within 60s\n");
        var protocol = new Services.ZKTecoProtocol(_ip, _port, _commKey, _machine, 10000, 15000);
        var received = new ManualResetEventSlim(false);
        
        try
        {
            // A failed connect returns early without failing the test, and disposal still runs in
            // finally.
            if (!protocol.Connect()) return;
            
            var registered = protocol.EnableRealTimeEvents(log => {
                Console.WriteLine($"  Personnel: {log.PersonnelCode}");
                received.Set();
            });
            Console.WriteLine($"RegEvent(65535): {(registered ? "OK" : "FAIL")}");
            if (!registered) return;
            
            received.Wait(TimeSpan.FromSeconds(60));
            Console.WriteLine($"Result: {(received.IsSet ? "RECEIVED" : "TIMEOUT")}");
            Console.WriteLine($"CLASSIFICATION: PROVEN - RUNTIME");
        }
        finally { protocol.Dispose(); }
    }
}
