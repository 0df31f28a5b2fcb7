/*
 * Runs live checks against an attendance device through the zkemkeeper COM object, to see which
 * kind of restart lets a second log read succeed after a first one. The checks are reconnecting
 * the same COM instance, releasing it and creating a new instance, and running a separate helper
 * executable in a child process. Each COM session follows the same order: Connect_Net, a status
 * read, ReadGeneralLogData, then SSR_GetGeneralLogData enumeration through EnumerateSSR. The
 * child-process check locates or builds the helper with BuildHelper, runs it through RunProcess,
 * and scans its output. RunAll repeats all three in one run without failing early and prints a
 * summary that names the weakest restart that worked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using zkemkeeper;

namespace ZKTecoSyncService.Tests
{
    /// <summary>
    /// The External trait lets test runs filter these out, because every test here needs a
    /// reachable physical device.
    /// </summary>
    [Trait("Category", "External")]
    public class TEST3_RecoveryBoundary
    {
        /// <summary>
        /// Device settings are read once per test-class instance from environment variables, and
        /// each one falls back to a built-in default.
        /// </summary>
        private readonly string _ip;
        private readonly int _port;
        private readonly int _commKey;
        private readonly int _machine;

        /// <summary>
        /// Port, CommKey and MachineNumber fall back to 4370, 0 and 1 when the variable is missing
        /// or is not an integer. For example, Port set to "abc" gives 4370.
        /// </summary>
        public TEST3_RecoveryBoundary()
        {
            _ip = Environment.GetEnvironmentVariable("TestDevice:Ip") ?? "172.20.30.220";
            _port = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:Port"), out var p) ? p : 4370;
            _commKey = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:CommKey"), out var ck) ? ck : 0;
            _machine = int.TryParse(Environment.GetEnvironmentVariable("TestDevice:MachineNumber"), out var m) ? m : 1;
        }

        /// <summary>
        /// Starts at -999, so if GetLastError leaves the value unwritten, the caller still gets
        /// -999. LogStep treats that value as "no code" and omits it from the line.
        /// </summary>
        private static int GetError(CZKEMClass zkem) { int e = -999; zkem.GetLastError(ref e); return e; }

        /// <summary>
        /// Calls SSR_GetGeneralLogData repeatedly after a successful ReadGeneralLogData and counts
        /// how many records it returns. It stops when the call returns false or when the maxRecords
        /// cap is reached. A device holding 250 records gives 250, and one holding more than
        /// 100,000 gives exactly 100,000.
        /// </summary>
        private static int EnumerateSSR(CZKEMClass zkem, int machine, int maxRecords = 100_000)
        {
            // The record fields are filled by each call but discarded; only the count matters.
            // workCode is passed by ref, so it needs an initial value.
            string enrollNumber = ""; int verifyMode = 0, inOutMode = 0, year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0, workCode = 0, count = 0;
            while (count < maxRecords && zkem.SSR_GetGeneralLogData(machine, out enrollNumber, out verifyMode, out inOutMode, out year, out month, out day, out hour, out minute, out second, ref workCode)) count++;
            return count;
        }

        /// <summary>
        /// Prints one aligned result line. For label "X", result true, 120 ms and error 0, the line
        /// is "  [X] OK  120ms  GetLastError=0". A non-empty extra is appended after two spaces.
        /// </summary>
        private static void LogStep(string label, bool result, long ms, int getLastError, string extra = "")
        {
            string ok = result ? "OK" : "FAIL";
            // A code of -999 means GetError got nothing back, so the GetLastError part is left out
            // entirely.
            string le = getLastError == -999 ? "" : $"  GetLastError={getLastError}";
            Console.WriteLine($"  [{label}] {ok}  {ms}ms{le}{(extra.Length > 0 ? "  " + extra : "")}");
        }

        // ═══════════════════════════════════════════════════════════════
        // TEST3: Same CZKEM instance Disconnect → Reconnect → Enumerate
        // ═══════════════════════════════════════════════════════════════
        [Fact]
        public void Test3_SameInstanceReconnect()
        {
            Console.WriteLine($"TEST3: Same CZKEM Instance Reconnect | Device: {_ip}:{_port}");
            // The thread id and apartment state are printed because the COM object is created and
            // used on this same thread.
            Console.WriteLine($"THREAD: id={Environment.CurrentManagedThreadId} apartment={Thread.CurrentThread.GetApartmentState()}\n");

            // -1 means enumeration was never reached, and 0 means the read failed or returned no
            // records. Both values reach the final report and the asserts.
            int count1 = -1, count2 = -1;
            bool c1=false, c2=false, r1=false, r2=false;
            int ec1=-999, ec2=-999;
            long ms_c1=0, ms_c2=0, ms_r1=0, ms_r2=0, ms_e1=0, ms_e2=0;

            // Declared outside the try so the finally block can release whatever instance was
            // created, even if an assert inside the try throws.
            CZKEMClass zkem = null;
            try
            {
                zkem = new CZKEMClass();
                // The communication password is set only for a positive key, so the default of 0
                // leaves it unset.
                if (_commKey > 0) zkem.SetCommPassword(_commKey);

                Console.WriteLine("─── SESSION A: Initial Connect ───");
                var sw = Stopwatch.StartNew();
                c1 = zkem.Connect_Net(_ip, _port);
                sw.Stop(); ms_c1 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [Connect_A] {(c1 ? "OK" : "FAIL")}  {ms_c1}ms  thread={Environment.CurrentManagedThreadId}({Thread.CurrentThread.GetApartmentState()})");

                // Assert.Fail throws here, so session B never runs. The finally block still
                // releases the instance.
                if (!c1) { Console.WriteLine("\nFAIL connect_a\n"); Assert.Fail("Connect_A failed"); }

                // The value read with status code 6 is only printed as the log count. It plays no
                // part in the pass decision.
                int lc1 = 0; zkem.GetDeviceStatus(_machine, 6, ref lc1);
                Console.WriteLine($"  [GetLogCount_A] count={lc1}");

                sw.Restart();
                r1 = zkem.ReadGeneralLogData(_machine);
                sw.Stop(); ms_r1 = sw.ElapsedMilliseconds;
                // The error code is read right after the read call, before any other call on the
                // same object can replace it.
                ec1 = GetError(zkem);
                LogStep("ReadGeneralLogData_A", r1, ms_r1, ec1, "");

                sw.Restart();
                // Enumeration only makes sense after a successful read. A failed read records 0
                // rather than calling SSR_GetGeneralLogData.
                count1 = r1 ? EnumerateSSR(zkem, _machine) : 0;
                sw.Stop(); ms_e1 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [SSR_A] count={count1}  {ms_e1}ms");

                Console.WriteLine($"\n  SESSION_A SUMMARY: Connect={c1} LogCount={lc1} Read={r1} SSR={count1}\n");

                // Disconnect (keep instance)
                Console.WriteLine("─── Disconnect (same instance, no Dispose) ───");
                sw.Restart();
                // Only the connection is closed here. The same COM object is reused for session B,
                // which is the point of this test.
                zkem.Disconnect();
                sw.Stop();
                Console.WriteLine($"  [Disconnect] OK  {sw.ElapsedMilliseconds}ms");

                // A one-second pause separates the disconnect from the reconnect, so the second
                // connect does not follow the first session immediately.
                Thread.Sleep(1000);

                // Reconnect (same instance)
                Console.WriteLine("\n─── SESSION B: Reconnect same instance ───");
                sw.Restart();
                c2 = zkem.Connect_Net(_ip, _port);
                sw.Stop(); ms_c2 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [Connect_B] {(c2 ? "OK" : "FAIL")}  {ms_c2}ms  thread={Environment.CurrentManagedThreadId}({Thread.CurrentThread.GetApartmentState()})");

                // A failed reconnect prints a marker line before throwing, so the output still
                // records the outcome of this test.
                if (!c2) { Console.WriteLine("\nFAIL connect_b\n"); Console.WriteLine("SAME_INSTANCE_RECONNECT: FAIL"); Assert.Fail("Connect_B failed"); }

                int lc2 = 0; zkem.GetDeviceStatus(_machine, 6, ref lc2);
                Console.WriteLine($"  [GetLogCount_B] count={lc2}");

                sw.Restart();
                r2 = zkem.ReadGeneralLogData(_machine);
                sw.Stop(); ms_r2 = sw.ElapsedMilliseconds;
                ec2 = GetError(zkem);
                LogStep("ReadGeneralLogData_B", r2, ms_r2, ec2, "");

                sw.Restart();
                count2 = r2 ? EnumerateSSR(zkem, _machine) : 0;
                sw.Stop(); ms_e2 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [SSR_B] count={count2}  {ms_e2}ms");

                Console.WriteLine($"\n  SESSION_B SUMMARY: Connect={c2} LogCount={lc2} Read={r2} SSR={count2}\n");
            }
            finally
            {
                // Exceptions from ReleaseComObject are swallowed, because a throw inside finally
                // would replace an assertion failure already in flight.
                if (zkem != null) { try { Marshal.ReleaseComObject(zkem); } catch { } }
            }

            // The PASS/FAIL text needs all six conditions. The asserts below check only connects
            // and counts, but a count above 0 already implies a successful read, since enumeration
            // runs only after one.
            bool pass = c1 && c2 && r1 && r2 && count1 > 0 && count2 > 0;
            string result = pass ? "PASS" : "FAIL";
            Console.WriteLine("═══════════════════════════════════════════════════════");
            Console.WriteLine("  TEST3 RESULT: " + result);
            Console.WriteLine($"  Count-A={count1}  Count-B={count2}");
            Console.WriteLine($"  Connect_A={c1}  Connect_B={c2}");
            Console.WriteLine($"  Read_A={r1}({ec1})  Read_B={r2}({ec2})");
            Console.WriteLine($"  Duration: connect={ms_c1}+{ms_c2}ms  read={ms_r1}+{ms_r2}ms  ssr={ms_e1}+{ms_e2}ms");
            Console.WriteLine("═══════════════════════════════════════════════════════");

            // Flags the case where both reads report success but enumeration yields nothing, which
            // the count asserts below then fail.
            if (count1 == 0 && count2 == 0 && r1 && r2)
                Console.WriteLine("  NOTE: READ_TRUE_ENUM_ZERO on both sessions");

            // These asserts run after the summary is printed, so the full report appears even when
            // the test fails.
            Assert.True(c1, "Connect_A failed");
            Assert.True(c2, "Connect_B failed");
            Assert.True(count1 > 0, $"Count-A={count1}, expected > 0");
            Assert.True(count2 > 0, $"Count-B={count2}, expected > 0");
        }

        // ═══════════════════════════════════════════════════════════════
        // TEST4: Dispose instance, recreate new CZKEM instance
        // ═══════════════════════════════════════════════════════════════
        [Fact]
        public void Test4_ComRecreate()
        {
            Console.WriteLine($"TEST4: Dispose/Recreate COM Instance | Device: {_ip}:{_port}");
            Console.WriteLine($"THREAD: id={Environment.CurrentManagedThreadId} apartment={Thread.CurrentThread.GetApartmentState()}\n");

            int count1 = -1, count2 = -1;
            bool c1=false, c2=false, r1=false, r2=false;
            int ec1=-999, ec2=-999;
            long ms_c1=0, ms_c2=0, ms_r1=0, ms_r2=0, ms_e1=0, ms_e2=0;

            // Session C: first instance
            CZKEMClass z1 = null;
            // Session C uses its own instance, which is fully released in the finally block before
            // session D creates another one.
            try
            {
                Console.WriteLine("─── SESSION C: First CZKEMClass instance ───");
                z1 = new CZKEMClass();
                if (_commKey > 0) z1.SetCommPassword(_commKey);
                var sw = Stopwatch.StartNew();
                c1 = z1.Connect_Net(_ip, _port);
                sw.Stop(); ms_c1 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [Connect_C] {(c1 ? "OK" : "FAIL")}  {ms_c1}ms");

                // A failed first connect ends the test here, so session D never runs. The finally
                // block still releases z1.
                if (!c1) { Console.WriteLine("\nFAIL connect_c\n"); Assert.Fail("Connect_C failed"); }

                int lc1 = 0; z1.GetDeviceStatus(_machine, 6, ref lc1);
                Console.WriteLine($"  [GetLogCount_C] count={lc1}");

                sw.Restart();
                r1 = z1.ReadGeneralLogData(_machine);
                sw.Stop(); ms_r1 = sw.ElapsedMilliseconds;
                ec1 = GetError(z1);
                LogStep("ReadGeneralLogData_C", r1, ms_r1, ec1, "");

                sw.Restart();
                count1 = r1 ? EnumerateSSR(z1, _machine) : 0;
                sw.Stop(); ms_e1 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [SSR_C] count={count1}  {ms_e1}ms");
                Console.WriteLine($"\n  SESSION_C SUMMARY: Connect={c1} LogCount={lc1} Read={r1} SSR={count1}\n");
            }
            finally
            {
                // The "[Dispose_A] OK" line is printed even when ReleaseComObject throws, because
                // that exception is swallowed.
                if (z1 != null)
                {
                    Console.WriteLine("─── Dispose instance-A ───");
                    try { Marshal.ReleaseComObject(z1); } catch { }
                    Console.WriteLine("  [Dispose_A] OK");
                }
            }

            // The pause comes after the first instance is released, so the new instance starts one
            // second later.
            Thread.Sleep(1000);

            // Session D: NEW instance
            CZKEMClass z2 = null;
            try
            {
                Console.WriteLine("\n─── SESSION D: New CZKEMClass instance ───");
                // A brand-new CZKEMClass is created, so nothing from session C's object is carried
                // into session D.
                z2 = new CZKEMClass();
                if (_commKey > 0) z2.SetCommPassword(_commKey);
                var sw = Stopwatch.StartNew();
                c2 = z2.Connect_Net(_ip, _port);
                sw.Stop(); ms_c2 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [Connect_D] {(c2 ? "OK" : "FAIL")}  {ms_c2}ms");

                // As with session C, Assert.Fail throws inside the try and the finally block still
                // releases z2.
                if (!c2) { Console.WriteLine("\nFAIL connect_d\n"); Console.WriteLine("COM_RECREATE: FAIL"); Assert.Fail("Connect_D failed"); }

                int lc2 = 0; z2.GetDeviceStatus(_machine, 6, ref lc2);
                Console.WriteLine($"  [GetLogCount_D] count={lc2}");

                sw.Restart();
                r2 = z2.ReadGeneralLogData(_machine);
                sw.Stop(); ms_r2 = sw.ElapsedMilliseconds;
                ec2 = GetError(z2);
                LogStep("ReadGeneralLogData_D", r2, ms_r2, ec2, "");

                sw.Restart();
                count2 = r2 ? EnumerateSSR(z2, _machine) : 0;
                sw.Stop(); ms_e2 = sw.ElapsedMilliseconds;
                Console.WriteLine($"  [SSR_D] count={count2}  {ms_e2}ms");

                Console.WriteLine($"\n  SESSION_D SUMMARY: Connect={c2} LogCount={lc2} Read={r2} SSR={count2}\n");
            }
            finally
            {
                // Released the same way as z1, with any exception swallowed so it cannot hide an
                // assertion failure.
                if (z2 != null) { try { Marshal.ReleaseComObject(z2); } catch { } }
            }

            // Same pass rule as Test3: both connects, both reads, and a positive record count in
            // each session.
            bool pass = c1 && c2 && r1 && r2 && count1 > 0 && count2 > 0;
            string result = pass ? "PASS" : "FAIL";
            Console.WriteLine("═══════════════════════════════════════════════════════");
            Console.WriteLine("  TEST4 RESULT: " + result);
            Console.WriteLine($"  Count-C={count1}  Count-D={count2}");
            Console.WriteLine($"  Connect_C={c1}  Connect_D={c2}");
            Console.WriteLine($"  Read_C={r1}({ec1})  Read_D={r2}({ec2})");
            Console.WriteLine($"  Duration: connect={ms_c1}+{ms_c2}ms  read={ms_r1}+{ms_r2}ms  ssr={ms_e1}+{ms_e2}ms");
            Console.WriteLine("═══════════════════════════════════════════════════════");

            if (count1 == 0 && count2 == 0 && r1 && r2)
                Console.WriteLine("  NOTE: READ_TRUE_ENUM_ZERO on both sessions");

            Assert.True(c1, "Connect_C failed");
            Assert.True(c2, "Connect_D failed");
            // A count assert can only pass if its read succeeded, because enumeration is skipped
            // after a failed read.
            Assert.True(count1 > 0, $"Count-C={count1}, expected > 0");
            Assert.True(count2 > 0, $"Count-D={count2}, expected > 0");
        }

        // ═══════════════════════════════════════════════════════════════
        // TEST5: Spawn fresh child process with new COM runtime
        // ═══════════════════════════════════════════════════════════════
        [Fact]
        public void Test5_FreshProcess()
        {
            Console.WriteLine($"TEST5: Fresh Process | Device: {_ip}:{_port}\n");

            // Helper exe path
            string baseDir = AppContext.BaseDirectory;

            // Climbs the four levels out of the test output folder that BuildHelper climbs, and
            // looks for the helper's Debug build under tools/FreshProcessTest.
            string helperDir = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "ZKTecoSyncService.Tests", "tools", "FreshProcessTest", "bin", "Debug", "net10.0"));
            // Despite the variable name, this path points to the helper's .exe.
            string helperDll = Path.Combine(helperDir, "FreshProcessTest.exe");
            // Second candidate, built from the parent of the base directory. It is used only when
            // the first path is missing and this one exists.
            string altDir = Path.Combine(Directory.GetParent(baseDir).FullName, "ZKTecoSyncService.Tests", "tools", "FreshProcessTest", "bin", "Debug", "net10.0");
            string altExe = Path.Combine(altDir, "FreshProcessTest.exe");
            if (!File.Exists(helperDll) && File.Exists(altExe)) helperDll = altExe;

            // When neither candidate exists, the test falls back to building the helper.
            if (!File.Exists(helperDll))
            {
                Console.WriteLine("  Helper exe not found at: " + helperDll);
                Console.WriteLine("  Building helper...");
                // Builds the helper once when neither path exists, then checks again. If it is
                // still missing, the test prints FAIL markers and fails.
                BuildHelper();
                if (!File.Exists(helperDll))
                {
                    Console.WriteLine("  Still not found after build.");
                    Console.WriteLine("FRESH_PROCESS_COUNT=-1");
                    Console.WriteLine("TEST5_FRESH_PROCESS=FAIL");
                    Assert.Fail("Helper exe not found at: " + helperDll);
                }
            }

            Console.WriteLine("  Helper: " + helperDll);
            // The helper receives IP, port and comm key as three space-separated arguments. The
            // machine number is not passed.
            string args = $"{_ip} {_port} {_commKey}";
            Console.WriteLine($"  Spawning: {helperDll} {args}\n");

            var sw = Stopwatch.StartNew();
            // Gives the child 30 seconds. On timeout RunProcess returns exit code -1, and if it
            // cannot start the process it returns -2 with the exception message.
            var (exitCode, output) = RunProcess(helperDll, args, timeoutMs: 30000);
            sw.Stop();

            Console.WriteLine("  ─── Child Process Output ───");
            // The child's output is echoed line by line with a "  | " prefix, so it stands apart
            // from this test's own lines.
            foreach (var line in output.Split('\n'))
                Console.WriteLine("  | " + line);
            Console.WriteLine($"  ─── End (exit={exitCode}, {sw.ElapsedMilliseconds}ms) ───\n");

            int count = -1;
            bool passed = false;
            // Output is split on '\n' only, so lines may keep a trailing '\r'. The PASS check
            // trims, and int.TryParse tolerates trailing whitespace.
            foreach (var line in output.Split('\n'))
            {
                if (line.StartsWith("SSR_COUNT="))
                {
                    // For "SSR_COUNT=123 ms", splitting on '=' gives "123 ms", and splitting that
                    // on ' ' gives "123".
                    var countStr = line.Split('=')[1].Split(' ')[0];
                    // A failed parse sets count to 0, replacing the initial -1. A later SSR_COUNT
                    // line overwrites an earlier one.
                    int.TryParse(countStr, out count);
                }
                // The pass decision rests only on a line that is exactly PASS after trimming. The
                // parsed count and the exit code are only reported.
                if (line.Trim() == "PASS") passed = true;
            }

            Console.WriteLine($"  FRESH_PROCESS_COUNT={count}");
            Console.WriteLine("  TEST5_FRESH_PROCESS: " + (passed ? "PASS" : "FAIL"));
            // The exit code appears only in the failure message and does not decide the result.
            Assert.True(passed, $"Fresh process returned FAIL (exit={exitCode})");
        }

        // ═══════════════════════════════════════════════════════════════
        // Build the helper
        // ═══════════════════════════════════════════════════════════════
        private static void BuildHelper()
        {
            // Starts from the folder of the loaded test assembly, which can differ from
            // AppContext.BaseDirectory.
            string baseDir = Path.GetDirectoryName(typeof(TEST3_RecoveryBoundary).Assembly.Location);
            // Climbs three parent folders from the assembly folder and looks for the helper's
            // project file there.
            string helperProj = Path.Combine(Directory.GetParent(Directory.GetParent(Directory.GetParent(baseDir).FullName).FullName).FullName, "ZKTecoSyncService.Tests", "tools", "FreshProcessTest", "FreshProcessTest.csproj");
            if (!File.Exists(helperProj))
            {
                // Fallback: climbs four ".." levels from AppContext.BaseDirectory, matching the
                // executable search in the tests.
                helperProj = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ZKTecoSyncService.Tests", "tools", "FreshProcessTest", "FreshProcessTest.csproj");
            }
            // A missing project only prints a message and returns. Callers find out by checking
            // again whether the executable exists.
            if (!File.Exists(helperProj)) { Console.WriteLine("  Helper project not found: " + helperProj); return; }

            Console.WriteLine("  Building: " + helperProj);
            // Runs "dotnet build" in Debug with quiet output and a 60-second limit. A timeout
            // shows up as exit code -1 and a launch failure as -2.
            var (exitCode, output) = RunProcess("dotnet", $"build \"{helperProj}\" -c Debug --nologo -v q", timeoutMs: 60000);
            Console.WriteLine($"  Build exit={exitCode}");
            // On a failed build, only output lines containing "error" or "Error" are printed, to
            // keep the log short. The method never throws.
            if (exitCode != 0)
            {
                foreach (var l in output.Split('\n').Where(l => l.Contains("error") || l.Contains("Error")))
                    Console.WriteLine("  " + l);
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // Process helper
        // ═══════════════════════════════════════════════════════════════
        private static (int ExitCode, string Output) RunProcess(string fileName, string arguments, int timeoutMs = 30000)
        {
            try
            {
                // Shell execution must be off for the standard output and error streams to be
                // redirected. No window is created for the child.
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                // Both pipes are read while the child runs, so neither can fill up and block it,
                // and the timeout below applies to the child itself.
                var stdout = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                // Waits at most timeoutMs. finished is false when the child is still running at
                // the limit.
                bool finished = proc.WaitForExit(timeoutMs);

                // On timeout the child is killed, with any failure of Kill ignored, and the result
                // is -1 with stdout and stderr joined.
                if (!finished) { try { proc.Kill(); } catch { } return (-1, stdout.Result + "\nSTDERR: " + stderr.Result); }
                // On a normal exit only stdout is returned. Stderr is read, but its text is
                // dropped.
                return (proc.ExitCode, stdout.Result);
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing file, becomes exit code -2 with the message as
                // output, so callers never see a throw.
                return (-2, "EXCEPTION: " + ex.Message);
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // COMBINED SUITE — runs all 3, prints final comparison
        // ═══════════════════════════════════════════════════════════════
        [Fact]
        public void RunAll()
        {
            // Runs the three checks in sequence without throwing. A failed stage is recorded and
            // the next check still runs.
            Console.WriteLine($"RECOVERY BOUNDARY TEST SUITE | Device: {_ip}:{_port}\n");

            // Each count keeps -1 when its stage is never reached, so the summary can tell "not
            // run" apart from "read failed or empty" (0).
            int cA = -1, cB = -1, cC = -1, cD = -1, cE = -1;
            // Each flag is set to true only at the point where its check fully passes.
            bool t3 = false, t4 = false, t5 = false;

            // ── TEST3 ──
            Console.WriteLine("╔══════════════════════════════════════════════════════╗");
            Console.WriteLine("║  TEST3: Same CZKEM Instance Reconnect               ║");
            Console.WriteLine("╚══════════════════════════════════════════════════════╝\n");
            CZKEMClass z3 = null;
            try
            {
                z3 = new CZKEMClass();
                if (_commKey > 0) z3.SetCommPassword(_commKey);

                var sw = Stopwatch.StartNew();
                bool c1 = z3.Connect_Net(_ip, _port);
                sw.Stop();
                Console.WriteLine($"  [Connect_A] {(c1 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms");
                // A failed first connect skips the rest of this check and leaves t3 false, with no
                // exception.
                if (!c1) { Console.WriteLine("  TEST3: FAIL (connect_a)\n"); }
                else
                {
                    sw.Restart();
                    bool r1 = z3.ReadGeneralLogData(_machine);
                    sw.Stop();
                    int e1 = GetError(z3);
                    Console.WriteLine($"  [Read_A] {(r1 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms  GetLastError={e1}");

                    sw.Restart();
                    cA = r1 ? EnumerateSSR(z3, _machine) : 0;
                    sw.Stop();
                    Console.WriteLine($"  [SSR_A] count={cA}  {sw.ElapsedMilliseconds}ms");
                    // Notes a successful read that enumerated nothing, while this check keeps
                    // going.
                    if (r1 && cA == 0) Console.WriteLine("  NOTE: READ_TRUE_ENUM_ZERO");

                    // Same order as Test3: disconnect, one-second pause, then reconnect on the
                    // same object.
                    z3.Disconnect();
                    Thread.Sleep(1000);
                    Console.WriteLine("  [Disconnect] OK");

                    sw.Restart();
                    bool c2 = z3.Connect_Net(_ip, _port);
                    sw.Stop();
                    Console.WriteLine($"  [Connect_B] {(c2 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms");
                    if (!c2) { Console.WriteLine("  TEST3: FAIL (connect_b)\n"); }
                    else
                    {
                        sw.Restart();
                        bool r2 = z3.ReadGeneralLogData(_machine);
                        sw.Stop();
                        int e2 = GetError(z3);
                        Console.WriteLine($"  [Read_B] {(r2 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms  GetLastError={e2}");

                        sw.Restart();
                        cB = r2 ? EnumerateSSR(z3, _machine) : 0;
                        sw.Stop();
                        Console.WriteLine($"  [SSR_B] count={cB}  {sw.ElapsedMilliseconds}ms");
                        if (r2 && cB == 0) Console.WriteLine("  NOTE: READ_TRUE_ENUM_ZERO");

                        // Set only on this path, so any earlier failure leaves t3 false.
                        t3 = c1 && c2 && r1 && r2 && cA > 0 && cB > 0;
                        Console.WriteLine($"\n  TEST3: {(t3 ? "PASS" : "FAIL")}  Count-A={cA}  Count-B={cB}\n");
                    }
                }
            }
            finally { if (z3 != null) { try { Marshal.ReleaseComObject(z3); } catch { } } }

            // ── TEST4 ──
            Console.WriteLine("╔══════════════════════════════════════════════════════╗");
            Console.WriteLine("║  TEST4: Dispose/Recreate COM Instance                ║");
            Console.WriteLine("╚══════════════════════════════════════════════════════╝\n");
            {
                // Both instances are scoped to this block. Only z4a exists during session C, and
                // z4b is created after z4a has been released.
                CZKEMClass z4a = null, z4b = null;
                // Declared outside the try so the c1 check below can see whether session C
                // connected.
                bool c1 = false, r1 = false, c2 = false, r2 = false;
                try
                {
                    z4a = new CZKEMClass();
                    if (_commKey > 0) z4a.SetCommPassword(_commKey);

                    var sw = Stopwatch.StartNew();
                    c1 = z4a.Connect_Net(_ip, _port);
                    sw.Stop();
                    Console.WriteLine($"  [Connect_C] {(c1 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms");
                    if (!c1) { Console.WriteLine("  TEST4: FAIL (connect_c)\n"); }
                    else
                    {
                        sw.Restart();
                        r1 = z4a.ReadGeneralLogData(_machine);
                        sw.Stop();
                        int e1 = GetError(z4a);
                        Console.WriteLine($"  [Read_C] {(r1 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms  GetLastError={e1}");

                        sw.Restart();
                        cC = r1 ? EnumerateSSR(z4a, _machine) : 0;
                        sw.Stop();
                        Console.WriteLine($"  [SSR_C] count={cC}  {sw.ElapsedMilliseconds}ms");
                        if (r1 && cC == 0) Console.WriteLine("  NOTE: READ_TRUE_ENUM_ZERO");
                    }
                }
                finally
                {
                    if (z4a != null)
                    {
                        try { Marshal.ReleaseComObject(z4a); } catch { }
                        Console.WriteLine("  [Dispose_A] OK");
                    }
                }

                // Session D runs only if session C connected. It still runs when C connected but
                // its read failed, and then t4 stays false.
                if (c1)
                {
                    Thread.Sleep(1000);

                    try
                    {
                        z4b = new CZKEMClass();
                        if (_commKey > 0) z4b.SetCommPassword(_commKey);

                        var sw = Stopwatch.StartNew();
                        c2 = z4b.Connect_Net(_ip, _port);
                        sw.Stop();
                        Console.WriteLine($"  [Connect_D] {(c2 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms");
                        if (!c2) { Console.WriteLine("  TEST4: FAIL (connect_d)\n"); }
                        else
                        {
                            sw.Restart();
                            r2 = z4b.ReadGeneralLogData(_machine);
                            sw.Stop();
                            int e2 = GetError(z4b);
                            Console.WriteLine($"  [Read_D] {(r2 ? "OK" : "FAIL")}  {sw.ElapsedMilliseconds}ms  GetLastError={e2}");

                            sw.Restart();
                            cD = r2 ? EnumerateSSR(z4b, _machine) : 0;
                            sw.Stop();
                            Console.WriteLine($"  [SSR_D] count={cD}  {sw.ElapsedMilliseconds}ms");
                            if (r2 && cD == 0) Console.WriteLine("  NOTE: READ_TRUE_ENUM_ZERO");

                            // Needs both sessions to connect, read and enumerate at least one
                            // record.
                            t4 = c1 && c2 && r1 && r2 && cC > 0 && cD > 0;
                            Console.WriteLine($"\n  TEST4: {(t4 ? "PASS" : "FAIL")}  Count-C={cC}  Count-D={cD}\n");
                        }
                    }
                    finally { if (z4b != null) { try { Marshal.ReleaseComObject(z4b); } catch { } } }
                }
            }

            // ── TEST5 ──
            Console.WriteLine("╔══════════════════════════════════════════════════════╗");
            Console.WriteLine("║  TEST5: Fresh Process (new COM runtime)              ║");
            Console.WriteLine("╚══════════════════════════════════════════════════════╝\n");

            // Two candidate executable paths are tried in order, and the first that exists wins.
            string[] testCandidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ZKTecoSyncService.Tests", "tools", "FreshProcessTest", "bin", "Debug", "net10.0", "FreshProcessTest.exe"),
                Path.Combine(AppContext.BaseDirectory, "tools", "FreshProcessTest", "bin", "Debug", "net10.0", "FreshProcessTest.exe"),
            };
            string helper = null;
            // Each candidate is normalized with GetFullPath before the existence check, so the
            // ".." segments are resolved.
            foreach (var p in testCandidates) { var full = Path.GetFullPath(p); if (File.Exists(full)) { helper = full; break; } }
            // Builds once if no candidate exists, then searches the same candidates again.
            if (helper == null) { Console.WriteLine("  Building helper..."); BuildHelper(); foreach (var p in testCandidates) { var full = Path.GetFullPath(p); if (File.Exists(full)) { helper = full; break; } } }
            // Unlike Test5, a missing helper here is not an assert. t5 stays false and cE stays
            // -1.
            if (helper == null)
            {
                Console.WriteLine("  Helper exe not found. Skipping.");
                cE = -1;
                t5 = false;
            }
            else
            {
                Console.WriteLine("  Helper: " + helper);
                string args = $"{_ip} {_port} {_commKey}";
                Console.WriteLine($"  Spawning: {Path.GetFileName(helper)} {args}\n");

                var sw = Stopwatch.StartNew();
                // Same 30-second limit as Test5. Exit codes -1 and -2 come from RunProcess itself.
                var (exit, output) = RunProcess(helper, args, timeoutMs: 30000);
                sw.Stop();

                Console.WriteLine("  ─── Child Process Output ───");
                foreach (var line in output.Split('\n')) Console.WriteLine("  | " + line);
                Console.WriteLine($"  ─── End (exit={exit}, {sw.ElapsedMilliseconds}ms) ───\n");

                // Same parsing rules as Test5: the text before the first space after '=' is the
                // count, and a trimmed "PASS" line marks success.
                foreach (var line in output.Split('\n'))
                {
                    if (line.StartsWith("SSR_COUNT="))
                    {
                        var cs = line.Split('=')[1].Split(' ')[0];
                        // A parse failure sets cE to 0.
                        int.TryParse(cs, out cE);
                    }
                    // t5 depends only on the PASS line. The parsed count is only reported.
                    if (line.Trim() == "PASS") t5 = true;
                }
                Console.WriteLine($"  FRESH_PROCESS_COUNT={cE}");
                Console.WriteLine("  TEST5: " + (t5 ? "PASS" : "FAIL") + "\n");
            }

            // ── SUMMARY ──
            string boundary;
            // Maps the three results to the weakest restart that worked. For example, t3 false, t4
            // true and t5 true gives COM_RECREATE. Any combination not listed, such as t3 true
            // with t4 false, is reported as MIXED.
            if (t3 && t4 && t5) boundary = "SAME_INSTANCE_RECONNECT (all pass — weakest boundary suffices)";
            else if (!t3 && t4 && t5) boundary = "COM_RECREATE";
            else if (!t3 && !t4 && t5) boundary = "FRESH_PROCESS";
            else if (!t3 && !t4 && !t5) boundary = "NONE (all fail — device or network issue)";
            else boundary = "MIXED (unexpected combination)";

            Console.WriteLine("═══════════════════════════════════════════════════════");
            Console.WriteLine("  RECOVERY BOUNDARY SUMMARY");
            Console.WriteLine("═══════════════════════════════════════════════════════");
            // The summary uses KEY=VALUE lines, one value per line, so it can be read back by
            // scanning the output.
            Console.WriteLine("DEVICE=" + _ip);
            Console.WriteLine($"COUNT_A={cA}");
            Console.WriteLine($"COUNT_B={cB}");
            Console.WriteLine($"COUNT_C={cC}");
            Console.WriteLine($"COUNT_D={cD}");
            Console.WriteLine($"FRESH_PROCESS_COUNT={cE}");
            Console.WriteLine();
            Console.WriteLine("TEST3_SAME_INSTANCE_RECONNECT=" + (t3 ? "PASS" : "FAIL"));
            Console.WriteLine("TEST4_COM_RECREATE=" + (t4 ? "PASS" : "FAIL"));
            Console.WriteLine("TEST5_FRESH_PROCESS=" + (t5 ? "PASS" : "FAIL"));
            Console.WriteLine();
            Console.WriteLine("RECOVERY_BOUNDARY=" + boundary);
            Console.WriteLine("═══════════════════════════════════════════════════════");

            // RunAll fails only when none of the three checks passed. A single success is enough
            // for this test to pass.
            Assert.True(t3 || t4 || t5, "All recovery methods failed — device may be unreachable");
        }
    }
}
