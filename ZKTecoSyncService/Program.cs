/*
 * Runs either a one-off console probe of a single device or a long-running host for the sync
 * service. In service mode, settings are read once with fallback defaults, and timeouts are
 * converted from seconds to milliseconds. The values are handed to singletons built by factories,
 * and the cursor and offline-buffer services are given the same database file path. SyncWorker
 * waits until the API answers, starts the device connection service, refreshes devices every 30
 * seconds and stops the service when the host shuts down.
 */
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService;

public class Program
{
    public static async Task Main(string[] args)
    {
        // Support --test mode for manual verification
        if (args.Length >= 2 && args[0] == "--test")
        {
            await RunTestMode(args);
            return;
        }

        // When the process is not running as a Windows service, UseWindowsService leaves the host
        // as a plain console host, so the same binary can run interactively.
        var host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                options.ServiceName = "ZKTecoSyncService";
            })
            .ConfigureServices((hostContext, services) =>
            {
                var config = hostContext.Configuration;

                var apiBaseUrl = config["LaravelApi:BaseUrl"] ?? "http://localhost/AttendanceHub/public";
                var apiToken = config["LaravelApi:ApiToken"] ?? "";
                var devicesEndpoint = config["LaravelApi:DevicesEndpoint"] ?? "/api/v1/devices";
                var syncEndpoint = config["LaravelApi:SyncEndpoint"] ?? "/api/v1/sync";
                // int.Parse throws on a value that is present but not numeric, so a malformed
                // setting makes Build fail instead of falling back to the default. Only a missing
                // key uses the default.
                var pollingInterval = int.Parse(config["SyncSettings:PollingIntervalSeconds"] ?? "30");
                var maxRetryAttempts = int.Parse(config["SyncSettings:MaxRetryAttempts"] ?? "3");
                var autoRestartThreshold = int.Parse(config["SyncSettings:AutoRestartThreshold"] ?? "50");
                var offlineBufferSize = int.Parse(config["SyncSettings:OfflineBufferSize"] ?? "10000");
                var connectTimeoutSeconds = int.Parse(config["SyncSettings:ConnectTimeoutSeconds"] ?? "10");
                // Unlike the integer settings, a missing or unparsable flag here quietly turns
                // pilot mode off rather than throwing.
                var pilotEnabled = bool.TryParse(config["PilotMode:Enabled"], out var pe) && pe;
                // A missing section gives an empty array, so the device service always receives a
                // non-null list.
                var pilotDeviceIps = config.GetSection("PilotMode:EnabledDeviceIps").Get<string[]>() ?? [];
                var readTimeoutSeconds = int.Parse(config["SyncSettings:ReadTimeoutSeconds"] ?? "15");
                var watchdogReadStaleMinutes = int.Parse(config["SyncSettings:WatchdogReadStaleMinutes"] ?? "5");
                // For example, the default 10 seconds becomes 10000 ms and the default read
                // timeout of 15 becomes 15000 ms.
                var connectTimeoutMs = connectTimeoutSeconds * 1000;
                var readTimeoutMs = readTimeoutSeconds * 1000;

                // The same file path goes to both DeviceCursorService and OfflineBufferService, so
                // cursors and buffered records share one database next to the executable.
                var dbPath = Path.Combine(AppContext.BaseDirectory, "offline_buffer.db");
                var logsDir = Path.Combine(AppContext.BaseDirectory, "logs");
                if (!Directory.Exists(logsDir))
                    Directory.CreateDirectory(logsDir);
                var logFilePath = Path.Combine(logsDir, "zkteco_sync.log");

                // These three objects are created before the container exists and are registered
                // as ready instances further down. Every consumer therefore gets these exact
                // objects.
                var fileLogger = new FileLogger(logFilePath);
                var protocolLogging = bool.TryParse(config["ProtocolLogging"], out var pl) && pl;
                var protocolLogger = new ProtocolLogger(logsDir, protocolLogging);
                var deviceTimeMode = config["DeviceTime:Mode"] ?? "Local";
                var deviceTimeZoneId = config["DeviceTime:TimeZoneId"] ?? "";
                var deviceTimeNormalizer = new DeviceTimeNormalizer(deviceTimeMode, deviceTimeZoneId);

                // A later AddSingleton for the same type is what GetRequiredService returns,
                // because the container resolves the last registration for a service type. This
                // call still sets up the client factory that the singleton draws from.
                services.AddHttpClient<LaravelApiService>();

                services.AddSingleton<DeviceCursorService>(provider =>
                    new DeviceCursorService(dbPath,
                        provider.GetRequiredService<ILogger<DeviceCursorService>>()));

                services.AddSingleton<OfflineBufferService>(provider =>
                    new OfflineBufferService(dbPath, offlineBufferSize));

                // As a singleton, the service keeps the one HttpClient it is given here for the
                // life of the process.
                services.AddSingleton<LaravelApiService>(provider =>
                {
                    var factory = provider.GetRequiredService<IHttpClientFactory>();
                    var httpClient = factory.CreateClient(nameof(LaravelApiService));
                    return new LaravelApiService(httpClient, apiToken, apiBaseUrl, devicesEndpoint, syncEndpoint);
                });

                services.AddSingleton<FileLogger>(provider => fileLogger);
                services.AddSingleton<ProtocolLogger>(provider => protocolLogger);
                services.AddSingleton<DeviceTimeNormalizer>(provider => deviceTimeNormalizer);

                // The factory runs once, on first resolution, so SyncWorker and any other consumer
                // share one DeviceConnectionService and its connection state.
                services.AddSingleton<DeviceConnectionService>(provider =>
                {
                    var apiSvc = provider.GetRequiredService<LaravelApiService>();
                    var bufferSvc = provider.GetRequiredService<OfflineBufferService>();
                    var cursorSvc = provider.GetRequiredService<DeviceCursorService>();
                    var logger = provider.GetRequiredService<ILogger<DeviceConnectionService>>();
                    var fileLog = provider.GetRequiredService<FileLogger>();
                    var protoLogger = provider.GetRequiredService<ProtocolLogger>();
                    var devTimeNorm = provider.GetRequiredService<DeviceTimeNormalizer>();
                    return new DeviceConnectionService(
                        apiSvc, bufferSvc, logger, fileLog, protoLogger, cursorSvc,
                        devTimeNorm,
                        pollingInterval, maxRetryAttempts, offlineBufferSize,
                        connectTimeoutMs, readTimeoutMs, watchdogReadStaleMinutes,
                        pilotEnabled, pilotDeviceIps,
                        autoRestartThreshold);
                });

                services.AddHostedService<SyncWorker>();
            })
            .ConfigureLogging(logging =>
            {
                logging.AddConsole();
                // Each logger category also gets its own file, logs/zkteco_<category>.log.
                logging.AddProvider(new FileLoggerProvider(Path.Combine(AppContext.BaseDirectory, "logs")));
                // The Windows event log exists only on Windows; elsewhere adding it throws.
                if (OperatingSystem.IsWindows())
                {
                    logging.AddEventLog(settings =>
                    {
                        settings.SourceName = "ZKTecoSyncService";
                        settings.LogName = "Application";
                    });
                }
            })
            .Build();

        await host.RunAsync();
    }

    private static async Task RunTestMode(string[] args)
    {
        var ipAddress = args[1];
        // The port and key fall back to 4370 and 0 when missing or not numeric. For example, with
        // arguments "--test", an address and "abc", the port is 4370 and the key is 0.
        var port = args.Length > 2 && int.TryParse(args[2], out var p) ? p : 4370;
        var commKey = args.Length > 3 && int.TryParse(args[3], out var k) ? k : 0;

        Console.WriteLine("═══════════════════════════════════════════════════════");
        Console.WriteLine("  ZKTeco TCP Protocol Test Tool");
        Console.WriteLine("═══════════════════════════════════════════════════════");
        Console.WriteLine($"  Target:      {ipAddress}:{port}");
        Console.WriteLine($"  CommKey:     {commKey}");
        Console.WriteLine("───────────────────────────────────────────────────────");

        var client = new ZKTecoClient(ipAddress, port, commKey);

        // Only a failed connect ends the run early. A later step that fails prints FAILED and the
        // next step still runs. The finally block disposes the client on every exit path.
        try
        {
            // Connect
            Console.Write("[1/6] Connecting...         ");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var connected = await client.ConnectAsync();
            sw.Stop();
            if (!connected)
            {
                Console.WriteLine($"FAILED ({sw.ElapsedMilliseconds}ms)");
                Console.WriteLine($"  Error: {client.LastError}");
                return;
            }
            Console.WriteLine($"OK ({sw.ElapsedMilliseconds}ms)");
            Console.WriteLine("  Session established");

            // Serial Number
            Console.Write("[2/6] GetSerialNumber...    ");
            sw.Restart();
            var serial = await client.GetSerialNumberAsync();
            sw.Stop();
            // A null result is how each of these lookups reports failure, and "N/A" is printed in
            // its place.
            Console.WriteLine(serial != null ? $"OK ({sw.ElapsedMilliseconds}ms)" : $"FAILED ({sw.ElapsedMilliseconds}ms)");
            Console.WriteLine($"  Serial: {serial ?? "N/A"}");

            // Firmware
            Console.Write("[3/6] GetFirmwareVersion... ");
            sw.Restart();
            var firmware = await client.GetFirmwareVersionAsync();
            sw.Stop();
            Console.WriteLine(firmware != null ? $"OK ({sw.ElapsedMilliseconds}ms)" : $"FAILED ({sw.ElapsedMilliseconds}ms)");
            Console.WriteLine($"  Firmware: {firmware ?? "N/A"}");

            // MAC
            Console.Write("[4/6] GetDeviceMAC...       ");
            sw.Restart();
            var mac = await client.GetDeviceMACAsync();
            sw.Stop();
            Console.WriteLine(mac != null ? $"OK ({sw.ElapsedMilliseconds}ms)" : $"FAILED ({sw.ElapsedMilliseconds}ms)");
            Console.WriteLine($"  MAC: {mac ?? "N/A"}");

            // Log Count
            Console.Write("[5/6] GetLogCount...        ");
            sw.Restart();
            var logCount = await client.GetLogCountAsync();
            sw.Stop();
            // A negative count is the failure signal, and the raw value is still printed.
            Console.WriteLine(logCount >= 0 ? $"OK ({sw.ElapsedMilliseconds}ms)" : $"FAILED ({sw.ElapsedMilliseconds}ms)");
            Console.WriteLine($"  Log Count: {logCount}");

            // Read Logs
            Console.Write("[6/6] ReadAllLogs...        ");
            sw.Restart();
            var logs = await client.ReadAllLogsAsync();
            sw.Stop();
            // Unlike the earlier steps, this one prints OK without checking its result. Only the
            // record count shows what came back.
            Console.WriteLine($"OK ({sw.ElapsedMilliseconds}ms)");
            Console.WriteLine($"  Records fetched: {logs.Count}");

            if (logs.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("─── Sample Records (first 10) ───────────────────────");
                Console.WriteLine($"  {"PIN",-10} {"Time",-20} {"Type",-6} {"Verify",-18} {"WorkCode"}");
                Console.WriteLine("  " + new string('-', 65));
                // At most ten records are printed. With 25 fetched, ten rows appear, followed by
                // "... and 15 more records".
                foreach (var log in logs.Take(10))
                {
                    Console.WriteLine($"  {log.PersonnelCode,-10} {log.PunchTime.ToString("yyyy-MM-dd HH:mm:ss"),-20} {log.PunchType,-6} {log.VerifyMode,-18} {log.WorkCode}");
                }
                if (logs.Count > 10)
                {
                    Console.WriteLine($"  ... and {logs.Count - 10} more records");
                }
            }

            Console.Write("\nDisconnecting...            ");
            // Disconnect runs only when every step completes. After an exception, only the
            // DisposeAsync in finally runs.
            await client.DisconnectAsync();
            Console.WriteLine("OK");
            Console.WriteLine("═══════════════════════════════════════════════════════");
            Console.WriteLine("  Test Complete");
            Console.WriteLine("═══════════════════════════════════════════════════════");
        }
        finally
        {
            await client.DisposeAsync();
        }
    }
}

/// <summary>
/// Coordinates the service lifetime: it holds back device work until the API answers, then drives
/// periodic device refreshes until the host signals stop.
/// </summary>
public class SyncWorker : BackgroundService
{
    private readonly DeviceConnectionService _deviceService;
    private readonly LaravelApiService _apiService;
    private readonly ILogger<SyncWorker> _logger;

    public SyncWorker(
        DeviceConnectionService deviceService,
        LaravelApiService apiService,
        ILogger<SyncWorker> logger)
    {
        _deviceService = deviceService;
        _apiService = apiService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ZKTeco Sync Service v1.6.0 starting");

        var apiAvailable = false;
        // The API is probed every 15 seconds until it answers. A stop during the wait throws
        // OperationCanceledException out of ExecuteAsync, which happens before anything has been
        // started.
        while (!apiAvailable && !stoppingToken.IsCancellationRequested)
        {
            apiAvailable = await _apiService.IsAvailableAsync();
            if (!apiAvailable)
            {
                _logger.LogWarning("Laravel API is not available, retrying in 15s...");
                await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            }
        }

        // The loop can also end because of cancellation. Returning here keeps device connections
        // from starting during shutdown.
        if (stoppingToken.IsCancellationRequested)
            return;

        await _deviceService.StartAsync(stoppingToken);

        // The first refresh comes 30 seconds after the devices start. Cancellation during the
        // delay breaks out of the loop, while any other error is logged and the loop keeps going.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                await _deviceService.RefreshDevicesAsync();
                _logger.LogInformation("Active connections: {Count}", _deviceService.GetActiveConnectionCount());
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Refresh error");
            }
        }

        // This is reached only after the refresh loop ends, so device connections are stopped on a
        // normal shutdown.
        _deviceService.Stop();
    }
}
