/*
 * Runs one DeviceConnection per configured device, keyed by Ip and Port, and keeps that set in
 * step with the device list from the API service. StartAsync fetches the list, applies the pilot
 * filter, and launches each connection on its own task with staggered starts. RefreshDevicesAsync
 * later compares a fresh list against the running keys: it stops removed devices, restarts crashed
 * ones and starts new ones. Both dictionaries share the same keys and the linked cancellation
 * source created in StartAsync. StopAsync cancels that source, waits for the tasks and disposes
 * every connection.
 */
using System.Collections.Concurrent;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Services;

public class DeviceConnectionService : IDisposable
{
    /// <summary>
    /// Live connections keyed by the device's Ip and Port joined with a colon; _deviceTasks uses
    /// the same keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceConnection> _connections = new();
    /// <summary>
    /// A faulted entry here is what RefreshDevicesAsync treats as a crashed connection to replace.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _deviceTasks = new();  // Track per-device tasks
    private readonly LaravelApiService _apiService;
    private readonly OfflineBufferService _bufferService;
    private readonly ILogger<DeviceConnectionService> _logger;
    private readonly FileLogger? _fileLogger;
    private readonly int _pollingInterval;
    private readonly int _maxRetryAttempts;
    private readonly int _offlineBufferSize;
    private readonly int _connectTimeoutMs;
    private readonly int _readTimeoutMs;
    private readonly int _watchdogReadStaleMinutes;
    private readonly Protocol.ProtocolLogger? _protocolLogger;
    private readonly DeviceCursorService? _cursorService;
    private readonly Protocol.DeviceTimeNormalizer _deviceTimeNormalizer;
    private readonly bool _pilotMode;
    private readonly int _autoRestartThreshold;
    /// <summary>
    /// Compared case-insensitively. When the set is empty, the pilot filter passes every device
    /// through.
    /// </summary>
    private readonly HashSet<string> _pilotDeviceIps;
    /// <summary>
    /// Created by StartAsync and linked to its token. If it is still null, refreshed connections
    /// run with CancellationToken.None and StopAsync has nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DeviceConnectionService(
        LaravelApiService apiService,
        OfflineBufferService bufferService,
        ILogger<DeviceConnectionService> logger,
        FileLogger? fileLogger = null,
        Protocol.ProtocolLogger? protocolLogger = null,
        DeviceCursorService? cursorService = null,
        Protocol.DeviceTimeNormalizer? deviceTimeNormalizer = null,
        int pollingIntervalSeconds = 30,  // Balance: hardware stability + low attendance latency
        int maxRetryAttempts = 3,
        int offlineBufferSize = 10000,
        int connectTimeoutMs = 10000,
        int readTimeoutMs = 15000,
        int watchdogReadStaleMinutes = 5,
        bool pilotMode = false,
        string[]? pilotDeviceIps = null,
        int autoRestartThreshold = 50)
    {
        _apiService = apiService;
        _bufferService = bufferService;
        _logger = logger;
        _fileLogger = fileLogger;
        _protocolLogger = protocolLogger;
        _cursorService = cursorService;
        // Without an injected normalizer, one is built with "Local" and shared by every connection
        // this service creates.
        _deviceTimeNormalizer = deviceTimeNormalizer ?? new Protocol.DeviceTimeNormalizer("Local");
        _pilotMode = pilotMode;
        _autoRestartThreshold = autoRestartThreshold;
        // A null list becomes an empty set, which turns pilot filtering off even when pilotMode is
        // true.
        _pilotDeviceIps = new HashSet<string>(pilotDeviceIps ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Kept in seconds as given and handed unchanged to each DeviceConnection.
        _pollingInterval = pollingIntervalSeconds;
        _maxRetryAttempts = maxRetryAttempts;
        _offlineBufferSize = offlineBufferSize;
        _connectTimeoutMs = connectTimeoutMs;
        _readTimeoutMs = readTimeoutMs;
        _watchdogReadStaleMinutes = watchdogReadStaleMinutes;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Set before the device fetch, so it exists even when no devices come back and StopAsync
        // can still cancel it.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var devices = await _apiService.GetDevicesAsync();
        if (devices.Count == 0)
        {
            _logger.LogWarning("No devices found");
            return;
        }

        var filteredDevices = FilterDevicesForPilot(devices);
        _logger.LogInformation("Starting {Count} devices (pilot={Pilot}, total from API={Total})", filteredDevices.Count, _pilotMode, devices.Count);

        // Start all device connections ASYNCHRONOUSLY with small delays to avoid socket exhaustion
        int index = 0;
        foreach (var device in filteredDevices)
        {
            var key = $"{device.Ip}:{device.Port}";
            // Keys already present are skipped, so a device listed twice with the same Ip and Port
            // gets one connection. The stagger index only advances for devices actually started.
            if (!_connections.ContainsKey(key))
            {
                var conn = new DeviceConnection(device, _apiService, _bufferService, _logger, _fileLogger, _protocolLogger, _cursorService, _deviceTimeNormalizer, _pollingInterval, _maxRetryAttempts, _offlineBufferSize, _connectTimeoutMs, _readTimeoutMs, _watchdogReadStaleMinutes, _autoRestartThreshold);
                _connections[key] = conn;

                // Small staggered delay to prevent simultaneous socket creation
                var delayMs = index * 200; // 200ms between starts
                // The staggered delay and the connection's own start both run inside this try. A
                // crash in StartAsync is logged and faults the stored task, so a refresh restarts
                // the connection; a cancellation leaves the task cancelled.
                _deviceTasks[key] = Task.Run(async () =>
                {
                    try
                    {
                        // Because the index counts only started devices, the first starts at once
                        // and the third waits 400 ms. The delay observes the token, so a stop
                        // during the wait ends the task before conn.StartAsync runs.
                        if (delayMs > 0)
                            await Task.Delay(delayMs, _cts.Token);
                        await conn.StartAsync(_cts.Token);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[{Ip}] Connection task crashed", device.Ip);
                        throw;
                    }
                }, _cts.Token);

                index++;
            }
        }
    }

    /// <summary>
    /// Compares a fresh device list with the running connections and leaves healthy ones untouched.
    /// </summary>
    public async Task RefreshDevicesAsync()
    {
        // A list that could not be fetched (API down, 401) reads as empty and says nothing about
        // which devices are configured, so the running connections are kept until the API answers.
        if (!await _apiService.IsAvailableAsync())
            return;

        var devices = await _apiService.GetDevicesAsync();
        // Filtering before the comparison means a device dropped from the pilot list is stopped
        // like a removed one. An empty list from an API that did answer stops every connection.
        devices = FilterDevicesForPilot(devices);

        var currentKeys = _connections.Keys.ToHashSet();
        var newKeys = devices.Select(d => $"{d.Ip}:{d.Port}").ToHashSet();

        // Stop and remove devices that are no longer configured
        foreach (var removedKey in currentKeys.Except(newKeys))
        {
            // A removed connection is stopped and its task is dropped from tracking without being
            // awaited.
            if (_connections.TryRemove(removedKey, out var conn))
                conn.Stop();
            _deviceTasks.TryRemove(removedKey, out _);
        }

        // Check for faulted device tasks and restart them
        foreach (var key in currentKeys.Intersect(newKeys))
        {
            // Each device task logs a crash of its connection and rethrows it, so a crashed
            // connection's task is faulted and restarted here.
            if (_deviceTasks.TryGetValue(key, out var task) && task.IsFaulted)
            {
                // Only faulted tasks are restarted; a cancelled task is not faulted and stays as
                // it is. The old connection is disposed before its replacement is stored under the
                // same key.
                _logger.LogWarning("[{Key}] Device task is faulted — restarting", key);
                _deviceTasks.TryRemove(key, out _);
                _connections.TryRemove(key, out var oldConn);
                oldConn?.Dispose();

                // First cannot fail here, because the key comes from newKeys, which was built from
                // this same list.
                var device = devices.First(d => $"{d.Ip}:{d.Port}" == key);
                var conn = new DeviceConnection(device, _apiService, _bufferService, _logger, _fileLogger, _protocolLogger, _cursorService, _deviceTimeNormalizer, _pollingInterval, _maxRetryAttempts, _offlineBufferSize, _connectTimeoutMs, _readTimeoutMs, _watchdogReadStaleMinutes, _autoRestartThreshold);
                _connections[key] = conn;
                var token = _cts?.Token ?? CancellationToken.None;
                _deviceTasks[key] = Task.Run(async () =>
                {
                    try { await conn.StartAsync(token); }
                    catch (Exception ex) { _logger.LogError(ex, "[{Ip}] Connection task crashed", device.Ip); throw; }
                }, token);
            }
        }

        // Start only NEW devices (filtered by pilot mode if enabled)
        foreach (var device in devices.Where(d => !currentKeys.Contains($"{d.Ip}:{d.Port}")))
        {
            // New devices found by a refresh start at once, with no stagger. They use the shared
            // token, or CancellationToken.None if StartAsync never ran.
            var key = $"{device.Ip}:{device.Port}";
            var conn = new DeviceConnection(device, _apiService, _bufferService, _logger, _fileLogger, _protocolLogger, _cursorService, _deviceTimeNormalizer, _pollingInterval, _maxRetryAttempts, _offlineBufferSize, _connectTimeoutMs, _readTimeoutMs, _watchdogReadStaleMinutes, _autoRestartThreshold);
            _connections[key] = conn;
            var token = _cts?.Token ?? CancellationToken.None;
            _deviceTasks[key] = Task.Run(async () =>
            {
                try { await conn.StartAsync(token); }
                catch (Exception ex) { _logger.LogError(ex, "[{Ip}] Connection task crashed", device.Ip); throw; }
            }, token);
        }
    }

    public int GetActiveConnectionCount()
    {
        // Counts only connections whose IsOnline is true; the entries in _deviceTasks play no
        // part.
        return _connections.Values.Count(c => c.IsOnline);
    }

    private List<DeviceConfig> FilterDevicesForPilot(List<DeviceConfig> devices)
    {
        // With pilot mode off, or on but with no listed IPs, the input list itself is returned
        // unfiltered.
        if (!_pilotMode || _pilotDeviceIps.Count == 0)
        {
            return devices;
        }

        // Matches on Ip alone, so every port at a pilot IP is kept.
        return devices
            .Where(d => _pilotDeviceIps.Contains(d.Ip))
            .ToList();
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Cancelling first ends staggered starts still in their delay, and each connection is then
        // told to stop before the wait.
        _cts?.Cancel();
        foreach (var conn in _connections.Values)
            conn.Stop();

        // Wait for all device tasks to complete (max 10 seconds)
        var deviceTasks = _deviceTasks.Values.ToArray();
        if (deviceTasks.Length > 0)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                // Waits at most 10 seconds, or less if the caller's token fires. Crashed or
                // cancelled tasks make WhenAll throw, and the two catches swallow that, so
                // disposal below still runs.
                await Task.WhenAll(deviceTasks).WaitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        // Disposal follows the wait, so connections are disposed only after their tasks finish or
        // the time limit passes.
        foreach (var conn in _connections.Values)
            conn.Dispose();
        _connections.Clear();
        _deviceTasks.Clear();
    }

    public void Stop()
    {
        // Blocks the calling thread until StopAsync completes. A second call finds both
        // dictionaries empty and only cancels the source again.
        StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Disposing goes through the same blocking stop, cancelling and disposing every
        // connection.
        Stop();
    }
}
