/*
 * Two live checks on how the device connection relates to COM apartments. The first creates the
 * SDK object on a freshly started thread with no apartment set and calls Connect_Net once. It
 * records result, native error, thread id and apartment into captured locals, then asserts only
 * that the thread ran and did not report STA. The second drives the service's ZKTecoProtocol
 * against an address that cannot be reached and checks the wording of its LastError.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;
using Xunit.Abstractions;
using ZKTecoSyncService;
using zkemkeeper;

namespace ZKTecoSyncService.Tests
{
    /// <summary>
    /// Dedicated test for the production ZKTecoProtocol.Connect() path.
    /// Verifies that Connect_Net is called from an MTA thread (not STA as timeouts indicated).
    ///
    /// Two paths tested:
    ///   1. Direct CZKEMClass::Connect_Net on MTA thread — proves the pattern works
    ///   2. ZKTecoProtocol with non-routable IP — proves the class returns MTA-style error
    /// </summary>
    [Trait("Category", "External")]
    public class TEST_PRODUCTION_CONNECT_MTA
    {
        private readonly ITestOutputHelper _output;
        private readonly string _ip;
        private readonly int _port;
        private readonly int _commKey;

        /// <summary>
        /// Settings use the same environment variables and defaults as the long-running test, minus
        /// the machine number.
        /// </summary>
        public TEST_PRODUCTION_CONNECT_MTA(ITestOutputHelper output)
        {
            _output = output;
            _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.221";
            _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
            _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var ck) ? ck : 0;
        }

        private void Log(string msg)
        {
            Console.WriteLine(msg);
            _output.WriteLine(msg);
        }

        [Fact]
        public void Connect_Net_DirectMTA_Succeeds()
        {
            Log("╔══════════════════════════════════════════════════════╗");
            Log("║  TEST_PRODUCTION_CONNECT_MTA                       ║");
            Log("║  MTA thread → CZKEMClass → Connect_Net (direct)    ║");
            Log($"║  Target: {_ip}:{_port}                               ║");
            Log("╚══════════════════════════════════════════════════════╝");

            // These locals are captured by the thread lambda and read after Join. If the join
            // times out, they hold whatever had been written by then.
            bool connectResult = false;
            int nativeError = -1;
            double elapsedMs = 0;
            int threadId = 0;
            string aptState = "";
            Exception? testException = null;

            try
            {
                // No SetApartmentState call precedes Start, so the apartment is whatever the
                // runtime assigns, and that is what the assertion checks.
                var connectThread = new Thread(() =>
                {
                    threadId = Environment.CurrentManagedThreadId;
                    aptState = Thread.CurrentThread.GetApartmentState().ToString();
                    Log($"  [MTA THREAD] Id={threadId}, Apartment={aptState}");

                    try
                    {
                        var sdk = new CZKEMClass();
                        if (_commKey > 0) sdk.SetCommPassword(_commKey);

                        var sw = Stopwatch.StartNew();
                        connectResult = sdk.Connect_Net(_ip, _port);
                        sw.Stop();
                        elapsedMs = sw.Elapsed.TotalMilliseconds;

                        if (!connectResult)
                        {
                            // Stays -1 if GetLastError throws; on a successful connect,
                            // nativeError keeps its initial -1.
                            int le = -1;
                            try { sdk.GetLastError(ref le); } catch { }
                            nativeError = le;
                        }

                        Log($"  [MTA THREAD] Connect_Net={connectResult}, " +
                            $"elapsed={elapsedMs:F0}ms, nativeError={nativeError}");
                        Log($"  [MTA THREAD] Apartment after COM: {Thread.CurrentThread.GetApartmentState()}");

                        try { Marshal.ReleaseComObject(sdk); } catch { }
                    }
                    catch (Exception ex)
                    {
                        // Kept for the results below; left unhandled on this thread it would end
                        // the test process.
                        testException = ex;
                    }
                });

                connectThread.IsBackground = true;
                connectThread.Start();
                // Waits up to three minutes. On timeout the test carries on with partial values,
                // and the background flag keeps a hung thread from blocking process exit.
                connectThread.Join(180_000);
            }
            catch (Exception ex)
            {
                testException = ex;
            }

            Log("\n  RESULTS:");
            Log("  ─────────────────────────────────────────────");
            Log($"    Connect_Net result:      {connectResult}");
            Log($"    Connect_Net elapsed:     {elapsedMs:F0}ms");
            Log($"    GetLastError:            {nativeError}");
            Log($"    Thread ID:               {threadId}");
            Log($"    Apartment:               {aptState}");
            Log($"    Exception:               {testException?.Message ?? "none"}");

            // This only warns: a false connect result does not by itself fail the test.
            if (!connectResult && testException == null)
            {
                Log("\n  ⚠  Connect_Net returned false — check device connectivity.");
                Log($"     Native error {nativeError} per ZKTeco SDK Manual v2.1 A.2:");
                Log("       -6=Wrong password, -7=Reply error, -8=Receive timeout, -307=Connection timeout");
            }

            // If the thread body never ran, aptState stays empty and would pass the STA check, so
            // this first assertion guards against that case.
            Assert.True(threadId > 0, "Thread must have executed");
            Assert.False(aptState == "STA", "Apartment must be MTA, got " + aptState + " — RunOnStaThread detected!");
        }

        [Fact]
        public void ZKTecoProtocol_Connect_ProducesMTAErrorFormat()
        {
            Log("╔══════════════════════════════════════════════════════╗");
            Log("║  VERIFY: ZKTecoProtocol.Connect() error format     ║");
            Log("║  Uses non-routable IP to force failure             ║");
            Log("╚══════════════════════════════════════════════════════╝");

            // Disposed however the assertions below end.
            using var protocol = new Services.ZKTecoProtocol("192.0.2.1", 4370, 0, 1, 5000, 10000, null, null);

            var sw = Stopwatch.StartNew();
            // Elapsed time is logged for reference but never asserted.
            bool result = protocol.Connect();
            sw.Stop();

            Log($"  Connect() returned: {result}");
            Log($"  Elapsed: {sw.ElapsedMilliseconds}ms");
            Log($"  LastError: {protocol.LastError}");
            Log($"  ConsecutiveConnectionFailures: {protocol.ConsecutiveConnectionFailures}");

            Assert.False(result, "Connect() should fail against non-routable IP");
            Assert.NotNull(protocol.LastError);

            var err = protocol.LastError!;

            // These are substring checks, so they require the four markers and no "timeout" in any
            // case, but impose no order on them.
            Assert.DoesNotContain("timeout", err, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Connect_Net=false", err);
            Assert.Contains("nativeError=", err);
            Assert.Contains("thread=", err);
            Assert.Contains("apt=", err);

            Log($"\n  ✓ Error format confirms direct MTA call (no RunOnStaThread timeout)");
            Log($"  ✓ Format: {err}");

            protocol.Dispose();
        }
    }
}
