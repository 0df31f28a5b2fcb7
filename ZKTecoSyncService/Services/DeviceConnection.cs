/*
 * Keeps one attendance device in sync with the backend. StartAsync runs a polling loop that
 * connects, refreshes the sync point from the server, keeps a real-time event listener registered,
 * reads stored logs and sends a heartbeat each cycle. Punches reach the offline buffer by two
 * paths: bulk reads buffer them directly, while live events pass through a bounded primary channel
 * with a smaller overflow channel behind it, each drained by its own background task. A separate
 * upload task sends buffered rows in batches, marks them sent, failed or dead-lettered, and
 * advances the device cursor on success. The loop and the background tasks share plain fields and
 * interlocked counters, and cancelling the linked token ends them all.
 */
using System.Threading;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;

namespace ZKTecoSyncService.Services;

/// <summary>
/// Owns the protocol session for a single device and all of its counters; create one per device,
/// call StartAsync once, and end it with Stop or Dispose.
/// </summary>
public class DeviceConnection : IDisposable
{
    private readonly DeviceConfig _device;
    private readonly LaravelApiService _apiService;
    private readonly OfflineBufferService _bufferService;
    private readonly ILogger _logger;
    private readonly FileLogger _fileLogger;
    private readonly ProtocolLogger _protocolLogger;
    private readonly DeviceCursorService _cursorService;
    private readonly DeviceTimeNormalizer _deviceTimeNormalizer;
    /// <summary>
    /// Seconds between polling cycles; a per-device jitter of up to five seconds is added on top.
    /// </summary>
    private readonly int _pollingInterval;
    private readonly int _maxRetryAttempts;
    private readonly int _offlineBufferSize;
    private readonly int _connectTimeoutMs;
    private readonly int _readTimeoutMs;
    /// <summary>
    /// Minutes without a successful read before the watchdog forces a reconnect; zero or less turns
    /// the watchdog off.
    /// </summary>
    private readonly int _watchdogReadStaleMinutes;
    /// <summary>
    /// Count of consecutive connect failures or loop errors at which the process relaunches itself.
    /// </summary>
    private readonly int _autoRestartThreshold;
    /// <summary>
    /// Punches whose UTC time falls before this instant are never buffered, on the read path or the
    /// live path.
    /// </summary>
    private readonly DateTime _syncCutoff;

    /// <summary>
    /// Current device session; null between a failed or reset connection and the next successful
    /// connect.
    /// </summary>
    private ZKTecoProtocol? _protocol;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Volatile because the polling loop writes it while IsOnline may be read from other threads.
    /// </summary>
    private volatile bool _isOnline;
    /// <summary>
    /// Consecutive failures, raised by failed connects and by errors caught in the loop, reset to
    /// zero once a cycle finds the session connected. It picks the backoff step, arms the
    /// auto-restart and scales the upload failure delay.
    /// </summary>
    private int _retryCount;
    /// <summary>
    /// Newest punch time known to be delivered, seeded from the stored cursor or from server state
    /// minus the resend window, and raised after each confirmed upload.
    /// </summary>
    private DateTime? _lastSentMaxPunch;
    /// <summary>
    /// Created in StartAsync, so transitions requested before that are skipped by the
    /// null-conditional calls.
    /// </summary>
    private DeviceStateMachine? _state;
    /// <summary>
    /// Capacity rejections seen on both the read path and the live path, counted with Interlocked
    /// because the drain tasks also add to it.
    /// </summary>
    private int _totalDroppedCapacityFull;
    /// <summary>
    /// Primary queue for real-time events. With FullMode Wait, TryWrite returns false when the
    /// queue holds 10000 items instead of dropping one, which lets the event callback spill into
    /// the overflow queue.
    /// </summary>
    private readonly Channel<AttendanceLog> _liveQueue = Channel.CreateBounded<AttendanceLog>(
        new BoundedChannelOptions(10000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });

    /// <summary>
    /// Second-chance queue of 1000 items used only when the primary is full; an event that fits in
    /// neither is counted as dropped.
    /// </summary>
    private readonly Channel<AttendanceLog> _overflowQueue = Channel.CreateBounded<AttendanceLog>(
        new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });

    private DeviceSyncCursor? _cursor;
    /// <summary>
    /// False until the first server state fetch after start, which forces that fetch on the first
    /// connected cycle.
    /// </summary>
    private bool _stateSeeded;
    private string? _lastError;
    private DateTime? _lastSuccessfulSync;
    private string? _lastPunchTime;
    /// <summary>
    /// Starts at -1 so that any valid first count from the device is larger and marks a read as
    /// due.
    /// </summary>
    private int _lastKnownLogCount = -1;
    /// <summary>
    /// MinValue makes the first connected cycle fetch server state even apart from the seeded flag.
    /// </summary>
    private DateTime _lastStateRefreshUtc = DateTime.MinValue;
    private DateTime _lastWatchdogCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Also drives the watchdog: it stays null until a read completes, so the watchdog cannot fire
    /// before then.
    /// </summary>
    private DateTime? _lastSuccessfulReadAt;
    private DateTime? _lastSuccessfulReadPunchTime;
    private long _readSuccessCount;
    private long _readFailureCount;
    private long _consecutiveReadFailures;
    private string? _lastReadError;
    private DateTime? _lastReadErrorAt;
    /// <summary>
    /// Keeps the watchdog quiet until a read after start has finished, whether it found records or
    /// was empty.
    /// </summary>
    private bool _initialReadPending = true;
    private long _connectionAttempts;
    private long _successfulConnections;
    private long _failedConnections;
    private long _reconnectCount;
    private DateTime? _lastSuccessfulConnection;
    private DateTime? _lastConnectionFailure;
    /// <summary>
    /// Per-device gate, taken with a zero timeout so a cycle skips its read instead of waiting when
    /// one is already running.
    /// </summary>
    private readonly SemaphoreSlim _deviceReadLock = new(1, 1);
    /// <summary>
    /// Volatile because the listener-stopped callback can clear it from the listener's thread while
    /// the loop checks it.
    /// </summary>
    private volatile bool _eventsActive;
    /// <summary>
    /// Hours subtracted from the server's last sync time, so a fresh seed starts that far back and
    /// earlier punches get sent again.
    /// </summary>
    private static readonly int ResendWindowHours = 72;
    private static readonly int FullResyncMinutes = 3;
    private static readonly int StateRefreshMinutes = 5;
    /// <summary>
    /// Static, so at most five devices across the whole process run a bulk read at the same moment.
    /// </summary>
    private static readonly SemaphoreSlim _globalReadLock = new(5, 5);
    /// <summary>
    /// Telemetry counters written from the event callback with Interlocked and swapped to zero
    /// every 30 seconds by TelemetryFlushAsync.
    /// </summary>
    private long _overflowEnqueued;
    private long _overflowDropped;
    private long _primaryWriteCount;
    private Task? _liveDrainTask;
    private Task? _overflowDrainTask;
    private Task? _uploadTask;
    private Task? _telemetryTask;
    /// <summary>
    /// Set when an upload batch starts and cleared when it ends; if it is older than
    /// UploadBatchStuckSeconds at the top of the upload loop, rows stuck in sending are reset.
    /// </summary>
    private DateTime _lastUploadBatchStartUtc = DateTime.MinValue;
    private const int UploadBatchStuckSeconds = 120;
    /// <summary>
    /// End of the listener cooldown; MinValue means no cooldown has been started since the last
    /// successful registration.
    /// </summary>
    private DateTime _eventCooldownUntil = DateTime.MinValue;
    private int _consecutiveEventFailures;

    /// <summary>
    /// Delay after the nth consecutive loop error is entry n-1, and every error past the eighth
    /// waits the last entry. For example, the third error waits 20 seconds and the twelfth waits
    /// 300.
    /// </summary>
    private static readonly TimeSpan[] _backoffSchedule =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(300),
        TimeSpan.FromSeconds(300)
    };

    public bool IsOnline => _isOnline;

    /// <summary>
    /// Only stores dependencies and settings; no connection or background work starts until
    /// StartAsync.
    /// </summary>
    public DeviceConnection(
        DeviceConfig device,
        LaravelApiService apiService,
        OfflineBufferService bufferService,
        ILogger logger,
        FileLogger fileLogger,
        ProtocolLogger protocolLogger,
        DeviceCursorService cursorService,
        DeviceTimeNormalizer deviceTimeNormalizer,
        int pollingIntervalSeconds,
        int maxRetryAttempts,
        int offlineBufferSize,
        int connectTimeoutMs,
        int readTimeoutMs,
        int watchdogReadStaleMinutes,
        int autoRestartThreshold = 50,
        DateTime? syncCutoff = null)
    {
        _device = device;
        _apiService = apiService;
        _bufferService = bufferService;
        _logger = logger;
        _fileLogger = fileLogger;
        _protocolLogger = protocolLogger;
        _cursorService = cursorService;
        _deviceTimeNormalizer = deviceTimeNormalizer;
        _pollingInterval = pollingIntervalSeconds;
        _maxRetryAttempts = maxRetryAttempts;
        _offlineBufferSize = offlineBufferSize;
        _connectTimeoutMs = connectTimeoutMs;
        _readTimeoutMs = readTimeoutMs;
        _watchdogReadStaleMinutes = watchdogReadStaleMinutes;
        _autoRestartThreshold = autoRestartThreshold;
        // When no cutoff is passed, a fixed UTC instant is used as the default.
        _syncCutoff = syncCutoff ?? new DateTime(2026, 7, 23, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Handed to the state machine as its change callback so every transition lands in the same log
    /// stream under the STATE tag.
    /// </summary>
    private void LogStateChange(string msg)
    {
        LogEvent("STATE", msg);
    }

    /// <summary>
    /// Runs until the token or Stop cancels the linked source, then completes the channels and
    /// waits for the four background tasks. The first await happens before the background tasks
    /// start, so callers see StartAsync return only when the device loop ends.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // The linked source lets Stop cancel this device alone without touching the caller's
        // token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _state = new DeviceStateMachine(_device.Ip, _device.Port, LogStateChange);
        _state.TransitionTo(DeviceState.Disconnected, "service start");

        if (_cursorService != null)
        {
            // Restores the last seen punch time from the persisted cursor, so a restart resumes
            // from the stored point instead of only the server's.
            _cursor = await _cursorService.GetOrCreateAsync(_device.Ip, _device.Port);
            if (_cursor.LastSeenTimestamp.HasValue)
            {
                _lastSentMaxPunch = _cursor.LastSeenTimestamp.Value;
            }
            // A restart always begins with the watchdog disarmed until a fresh read succeeds.
            _lastSuccessfulReadAt = null;
            _initialReadPending = true;
            LogEvent("CURSOR_LOAD", $"lastSeen={_cursor.LastSeenTimestamp?.ToString("o") ?? "null"} " +
                $"pulls={_cursor.TotalPulls} events={_cursor.TotalEvents} uploads={_cursor.TotalUploaded}");
        }

        // All four workers share the linked token and run for the whole life of StartAsync; they
        // are awaited only after the main loop exits.
        _liveDrainTask = Task.Run(() => DrainLiveQueueAsync(_cts.Token), _cts.Token);
        _overflowDrainTask = Task.Run(() => DrainOverflowQueueAsync(_cts.Token), _cts.Token);
        _uploadTask = Task.Run(() => UploadBufferedLogsAsync(_cts.Token), _cts.Token);
        _telemetryTask = Task.Run(() => TelemetryFlushAsync(_cts.Token), _cts.Token);

        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                // Connects when there is no session or the session reports it has dropped. A
                // failed attempt leaves _protocol null and the cycle moves on to the restart check
                // and the delay.
                if (_protocol == null || !_protocol.IsConnected)
                {
                    await ConnectToDeviceAsync(_cts.Token);
                }

                // Runs only while still disconnected after this cycle's attempt. With the default
                // threshold of 50, the fiftieth straight failure launches a new copy of the
                // current executable, waits for nothing more, and exits this process with code 1.
                if (_protocol?.IsConnected != true && _retryCount >= _autoRestartThreshold)
                {
                    LogEvent("AUTO_RESTART", $"COM SDK stuck after {_retryCount} failures — restarting service", LogLevel.Critical);
                    await Task.Delay(2000, _cts.Token);
                    System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName ?? "ZKTecoSyncService.exe");
                    Environment.Exit(1);
                }

                // Everything below runs only on a live session; a failed connect skips straight to
                // the jittered delay.
                if (_protocol?.IsConnected ?? false)
                {
                    _isOnline = true;
                    _retryCount = 0;
                    _lastError = null;
                    // Clearing the last read time makes IsFullResyncDue report a read as due for
                    // this cycle.
                    _lastFullReadAtUtc = DateTime.MinValue;
                    // Server state is fetched on the first connected cycle and then at most every
                    // five minutes.
                    if (!_stateSeeded || DateTime.UtcNow - _lastStateRefreshUtc > TimeSpan.FromMinutes(StateRefreshMinutes))
                    {
                        var serverState = await _apiService.GetSyncStateAsync(_device.Id);
                        if (serverState.HasValue)
                        {
                            // For example, if the server's last sync is 10:00 and the local value
                            // is older or missing, the local point moves back to 10:00 three days
                            // earlier; a server value that is not newer leaves the local point
                            // alone.
                            var resendFrom = serverState.Value.AddHours(-ResendWindowHours);
                            if (!_lastSentMaxPunch.HasValue || serverState.Value > _lastSentMaxPunch.Value)
                            {
                                _lastSentMaxPunch = resendFrom;
                                _logger.LogInformation(
                                    "[{Ip}] Refreshed sync state from server: {Time}",
                                    _device.Ip, serverState.Value);
                            }
                        }
                        _stateSeeded = true;
                        _lastStateRefreshUtc = DateTime.UtcNow;
                    }

                    // A listener that reports it is running but has delivered nothing for more
                    // than ten minutes is treated as dead and counted as a failure. A listener
                    // that has never received an event has no timestamp, so this check cannot mark
                    // it stale.
                    if (_eventsActive && _protocol.IsEventListenerRunning)
                    {
                        if (_protocol.LastEventReceivedAt.HasValue &&
                            (DateTime.UtcNow - _protocol.LastEventReceivedAt.Value).TotalMinutes > 10)
                        {
                            _eventsActive = false;
                            _consecutiveEventFailures++;
                            LogEvent("LIVE_LISTENER_STALE",
                                $"No events received for {(DateTime.UtcNow - _protocol.LastEventReceivedAt.Value).TotalMinutes:F0} min — listener assumed dead (fail #{_consecutiveEventFailures})",
                                LogLevel.Warning);
                        }
                    }

                    // Registration is attempted when the listener was never active or has stopped,
                    // subject to the cooldown rules below.
                    if (!_eventsActive || !_protocol.IsEventListenerRunning)
                    {
                        // Covers a listener that stopped without its stop callback having cleared
                        // the flag first, so the failure is still counted once.
                        if (_eventsActive && !_protocol.IsEventListenerRunning)
                        {
                            _eventsActive = false;
                            _consecutiveEventFailures++;
                            LogEvent("LIVE_LISTENER_STOPPED",
                                $"Event listener died (fail #{_consecutiveEventFailures})",
                                LogLevel.Warning);
                        }

                        // After two failures the listener is not re-registered until a 15-minute
                        // cooldown ends, and periodic reads carry capture in the meantime. Once it
                        // has passed, the listener is registered again each cycle until that works,
                        // which ends the cooldown.
                        if (_consecutiveEventFailures >= 2 && DateTime.UtcNow < _eventCooldownUntil)
                        {
                            // During the cooldown only the registration waits; the reads, the
                            // watchdog and the heartbeat below still run.
                        }
                        else if (_consecutiveEventFailures >= 2 && _eventCooldownUntil == DateTime.MinValue)
                        {
                            // The cooldown starts only once per failure streak: after that,
                            // _eventCooldownUntil is set and the branch above applies until the
                            // time passes.
                            _eventCooldownUntil = DateTime.UtcNow.AddMinutes(15);
                            LogEvent("LIVE_LISTENER_COOLDOWN",
                                "Event listener on 15-minute cooldown after 2 failures — periodic read active",
                                LogLevel.Warning);
                        }
                        else
                        {
                            // Reaching this with two or more failures means the cooldown has
                            // expired, so the retry is logged before registering again.
                            if (_consecutiveEventFailures >= 2)
                                LogEvent("LIVE_LISTENER_RETRY",
                                    $"Retrying event listener after cooldown (fail count: {_consecutiveEventFailures})",
                                    LogLevel.Information);

                            // Set before registering so that a listener which dies later clears
                            // the active flag and adds to the failure count from its own thread.
                            _protocol.SetEventListenerStoppedCallback(() =>
                            {
                                _eventsActive = false;
                                _consecutiveEventFailures++;
                                LogEvent("LIVE_LISTENER_FAILED", $"Event listener terminated (fail #{_consecutiveEventFailures})", LogLevel.Warning);
                            });

                            // Each event tries the primary queue, then the overflow queue, and
                            // otherwise only counts a drop; the callback never blocks the
                            // listener. The returned flag becomes the active state.
                            _eventsActive = await _protocol.EnableRealTimeEventsAsync(
                                l =>
                                {
                                    if (_liveQueue.Writer.TryWrite(l))
                                        Interlocked.Increment(ref _primaryWriteCount);
                                    else if (_overflowQueue.Writer.TryWrite(l))
                                        Interlocked.Increment(ref _overflowEnqueued);
                                    else
                                        Interlocked.Increment(ref _overflowDropped);
                                },
                                _cts.Token);

                            if (_eventsActive)
                            {
                                // A successful registration clears both the failure streak and the
                                // cooldown, so later failures start counting from zero.
                                _consecutiveEventFailures = 0;
                                _eventCooldownUntil = DateTime.MinValue;
                                _state?.TransitionTo(DeviceState.Live, "events registered");
                                LogEvent("EVENTS_ENABLED", "Real-Time events registered via RegEvent(65535)");
                            }
                        }
                    }

                    LogEvent("WATCHDOG_DEBUG",
                        $"initialReadPending={_initialReadPending} lastRead={_lastSuccessfulReadAt?.ToString("o") ?? "null"} threshold={_watchdogReadStaleMinutes}min");
                    // Fires only when enabled, after a first read has finished, and when the last
                    // successful read is older than the threshold. For example, with a 20 minute
                    // threshold and a last read 25 minutes ago, the session is torn down and the
                    // next cycle reconnects.
                    if (_watchdogReadStaleMinutes > 0 && !_initialReadPending &&
                        _lastSuccessfulReadAt.HasValue &&
                        DateTime.UtcNow - _lastSuccessfulReadAt.Value > TimeSpan.FromMinutes(_watchdogReadStaleMinutes))
                    {
                        var staleMin = (DateTime.UtcNow - _lastSuccessfulReadAt.Value).TotalMinutes;
                        LogEvent("WATCHDOG_TRIGGER",
                            $"read stale for {staleMin:F1}min (threshold={_watchdogReadStaleMinutes}min) — forcing reconnect", LogLevel.Warning);
                        _state?.TransitionTo(DeviceState.Reconnecting, $"watchdog: stale {staleMin:F0}min");
                        // The listener is stopped before the session reset so no callback runs
                        // against a session that is being discarded.
                        await _protocol.StopEventListenerAsync();
                        _protocol?.ResetSession();
                        // Nulling the session makes the top of the next cycle open a fresh
                        // connection.
                        _protocol = null;
                        _isOnline = false;
                        _eventsActive = false;
                        _reconnectCount++;
                        // The short pause, then continue, skips this cycle's read, heartbeat and
                        // polling delay.
                        await Task.Delay(TimeSpan.FromSeconds(2), _cts.Token);
                        continue;
                    }

                    var periodicReadDue = IsFullResyncDue();

                    // A negative count skips the comparison. A count larger than the last known
                    // one marks a read as due even when the resync interval has not passed.
                    var currentLogCount = _protocol.GetLogCount();
                    if (currentLogCount >= 0)
                    {
                        LogEvent("GET_LOG_COUNT_SUCCESS", $"count={currentLogCount}");
                        if (currentLogCount > _lastKnownLogCount)
                        {
                            periodicReadDue = true;
                        }
                        _lastKnownLogCount = currentLogCount;
                    }

                    if (currentLogCount >= 0 && !periodicReadDue)
                    {
                        _lastKnownLogCount = Math.Max(_lastKnownLogCount, currentLogCount);
                    }

                    var readTimedOut = false;
                    // Wait(0) returns at once: if another read holds the device lock, this cycle
                    // skips its read instead of blocking the loop.
                    if (periodicReadDue && !_deviceReadLock.Wait(0))
                    {
                        LogEvent("READ_SKIPPED", "Read already in progress on this device — skipping cycle");
                    }
                    else if (periodicReadDue)
                    {
                        try
                        {
                            var readStart = DateTime.UtcNow;
                            LogEvent("READ_ALL_LOGS_START", "ReadGeneralLogData + SSR_GetGeneralLogData (incremental)");
                            int inserted = 0;
                            int duplicates = 0;
                            int capacityFull = 0;
                            DateTime? lastPunchInBatch = null;
                            // Called by the protocol with each batch it reads. Old records are
                            // filtered out, the rest are buffered one by one, and the results are
                            // tallied. The newest punch seen is tracked across all batches of this
                            // read.
                            Action<List<AttendanceLog>> bufferCallback = batch =>
                            {
                                var filtered = FilterForSend(batch);
                                foreach (var log in filtered)
                                {
                                    var result = _bufferService.BufferLog(log);
                                    switch (result)
                                    {
                                        case BufferResult.Inserted: inserted++; break;
                                        case BufferResult.Duplicate: duplicates++; break;
                                        case BufferResult.CapacityFull:
                                            capacityFull++;
                                            Interlocked.Increment(ref _totalDroppedCapacityFull);
                                            LogEvent("BUFFER_FULL", $"capacity full — record REJECTED: {log.PersonnelCode} @ {log.PunchTime:O}", LogLevel.Warning);
                                            break;
                                    }
                                    // The newest punch is taken from the filtered records whatever
                                    // the buffer result, so a rejected or duplicate record can
                                    // still set it.
                                    if (!lastPunchInBatch.HasValue || log.PunchTime > lastPunchInBatch.Value)
                                        lastPunchInBatch = log.PunchTime;
                                }
                            };
                            // The global slot is taken after the device lock and released in its
                            // own finally, so a read that throws still frees it for other devices.
                            await _globalReadLock.WaitAsync(_cts.Token);
                            int totalRead;
                            try
                            {
                                totalRead = _protocol.ReadAllLogsIncremental(bufferCallback, _cts.Token);
                            }
                            finally
                            {
                                _globalReadLock.Release();
                            }
                            var readDuration = DateTime.UtcNow - readStart;
                            _lastFullReadAtUtc = DateTime.UtcNow;

                            // A read counts as successful only if at least one record was inserted
                            // or found already buffered. A read whose records were all rejected
                            // for capacity falls to the branch below.
                            if (inserted > 0 || duplicates > 0)
                            {
                                _readSuccessCount++;
                                _lastSuccessfulReadAt = DateTime.UtcNow;
                                _initialReadPending = false;
                                if (lastPunchInBatch.HasValue)
                                    _lastSuccessfulReadPunchTime = lastPunchInBatch.Value;
                                _consecutiveReadFailures = 0;
                                _lastReadError = null;
                                LogEvent("READ_ALL_LOGS_SUCCESS",
                                    $"count={inserted} inserted, {duplicates} dupes, {capacityFull} capacity_full, duration={readDuration.TotalMilliseconds:F0}ms");
                                if (_cursorService != null)
                                {
                                    // The pull is recorded on the cursor only after records
                                    // actually reached the buffer.
                                    await _cursorService.UpdateAfterPullAsync(_device.Ip, _device.Port);
                                }
                            }
                            else
                            {
                                // A zero result with the session now disconnected is treated as a
                                // timeout. It counts as a read failure, and the reconnect below
                                // runs before the heartbeat.
                                if (_protocol?.IsConnected == false)
                                {
                                    readTimedOut = true;
                                    _readFailureCount++;
                                    _consecutiveReadFailures++;
                                    _lastReadError = _protocol?.LastError ?? "ReadAllLogs failed";
                                    _lastReadErrorAt = DateTime.UtcNow;
                                    LogEvent("READ_ALL_LOGS_TIMEOUT",
                                        $"duration={readDuration.TotalMilliseconds:F0}ms error={_lastReadError} — session invalidated", LogLevel.Warning);
                                }
                                else
                                {
                                    LogEvent("READ_ALL_LOGS_EMPTY",
                                        $"0 new logs duration={readDuration.TotalMilliseconds:F0}ms");
                                    // An empty read on a live session still counts as fresh for
                                    // the watchdog, so an idle device does not trigger reconnects.
                                    _lastSuccessfulReadAt = DateTime.UtcNow;
                                    _initialReadPending = false;
                                }
                            }

                            if (inserted > 0 || duplicates > 0)
                            {
                                LogEvent("BUFFER_RESULT", $"inserted={inserted} duplicate={duplicates} capacity_full={capacityFull}");
                            }

                            if (lastPunchInBatch.HasValue)
                            {
                                _lastPunchTime = lastPunchInBatch.Value.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        finally
                        {
                            // Released in finally so an exception from the read or the cursor
                            // update cannot leave the device locked for later cycles.
                            _deviceReadLock.Release();
                        }
                    }

                    if (readTimedOut)
                    {
                        LogEvent("READ_RECONNECT", "reconnecting after read timeout to send heartbeat");
                        // Reconnects in the same cycle so the heartbeat below can still go out; if
                        // it fails, the session stays null and the heartbeat is skipped.
                        await ConnectToDeviceAsync(_cts.Token);
                    }

                    if (_protocol?.IsConnected ?? false)
                    {
                        LogEvent("GET_DEVICE_INFO_START", "fetching device info for heartbeat");
                        // The heartbeat is device info enriched with buffer, read, connection and
                        // live-queue counters; a null result skips the heartbeat for this cycle.
                        var info = _protocol.GetDeviceInfo();
                        if (info != null)
                        {
                            LogEvent("GET_DEVICE_INFO_SUCCESS",
                                $"firmware={info.FirmwareVersion} users={info.UserCount} logs={info.LogCount}");
                            info.BufferCount = _bufferService.GetPendingCount();
                            info.OldestBufferedAt = _bufferService.GetOldestPendingAt()?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.DroppedRecords = _bufferService.TotalDroppedUnsynced;
                            info.DeadLetterCount = _bufferService.GetDeadLetterCount();
                            // Counts this device's buffered rows that have waited more than 30
                            // minutes.
                            info.StaleBufferCount = _bufferService.GetStaleBufferCount(_device.Ip, _device.Port, staleMinutes: 30);
                            info.LastError = _lastError;
                            info.LastSuccessfulSync = _lastSuccessfulSync?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.LastPunchTime = _lastPunchTime;
                            info.DeviceState = _state?.CurrentState.ToString();
                            info.ParseFailureCount = _protocol?.ParseFailureCount ?? 0;
                            // Device log counts above 150000 are only logged as a warning; nothing
                            // else changes.
                            if (info.LogCount.HasValue && info.LogCount > 150_000)
                                LogEvent("HIGH_LOG_COUNT", $"Device log count high: {info.LogCount} records — investigate capacity", LogLevel.Warning);
                            var oldestPending = _bufferService.GetOldestPendingAt();
                            // A pending row older than 30 minutes is logged as stuck in every
                            // cycle it stays that way.
                            if (oldestPending.HasValue && (DateTime.UtcNow - oldestPending.Value).TotalMinutes > 30)
                                LogEvent("BUFFER_STALE",
                                    $"Oldest buffered record is {(DateTime.UtcNow - oldestPending.Value).TotalMinutes:F0} minutes old ({oldestPending.Value:O}) — records stuck in queue, possible backend issue",
                                    LogLevel.Warning);
                            info.LastSuccessfulReadAt = _lastSuccessfulReadAt?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.LastSuccessfulReadPunchTime = _lastSuccessfulReadPunchTime?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.ReadSuccessCount = _readSuccessCount;
                            info.ReadFailureCount = _readFailureCount;
                            info.ConsecutiveReadFailures = _consecutiveReadFailures;
                            info.LastReadError = _lastReadError;
                            info.LastReadErrorAt = _lastReadErrorAt?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.ConnectionAttempts = _connectionAttempts;
                            info.SuccessfulConnections = _successfulConnections;
                            info.FailedConnections = _failedConnections;
                            info.ReconnectCount = _reconnectCount;
                            info.LastSuccessfulConnection = _lastSuccessfulConnection?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.LastConnectionFailure = _lastConnectionFailure?.ToString("yyyy-MM-dd HH:mm:ss");
                            info.OverflowEnqueued = _overflowEnqueued;
                            info.OverflowDropped = _overflowDropped;
                            info.PrimaryWriteCount = _primaryWriteCount;
                            await _apiService.SendHeartbeatAsync(info);

                            // The count from device info replaces the last known count, so the
                            // next cycle compares against the device's own figure.
                            if (info.LogCount.HasValue && info.LogCount.Value >= 0)
                                _lastKnownLogCount = info.LogCount.Value;
                        }
                        else
                        {
                            LogEvent("GET_DEVICE_INFO_FAILED", $"error={_protocol.LastError} — heartbeat skipped", LogLevel.Warning);
                        }
                    }
                }

                // String hash codes are randomized per process in .NET, so the jitter is fixed for
                // one run and can differ between runs. It stays between 0 and 4999 milliseconds
                // and spreads devices that share a polling interval.
                var jitter = Math.Abs(_device.Ip.GetHashCode()) % 5000;
                await Task.Delay(TimeSpan.FromSeconds(_pollingInterval) + TimeSpan.FromMilliseconds(jitter), _cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; cleanup follows after the while.
                break;
            }
            catch (Exception ex)
            {
                // Any other error marks the device offline, stops the listener, drops the session
                // and counts both a retry and a read failure, so the next cycle reconnects from
                // scratch.
                _isOnline = false;
                _retryCount++;

                if (_protocol != null)
                    await _protocol.StopEventListenerAsync();
                _eventsActive = false;
                _state?.TransitionTo(DeviceState.Reconnecting, $"error: {ex.Message}");

                _lastError = ex.Message;
                _readFailureCount++;
                _consecutiveReadFailures++;
                _lastReadError = ex.Message;
                _lastReadErrorAt = DateTime.UtcNow;

                _protocol?.Dispose();
                _protocol = null;

                LogEvent("UNHANDLED_ERROR",
                    $"error={ex.Message} retry={_retryCount}/{_maxRetryAttempts}", LogLevel.Error);

                // The error heartbeat carries only identity, buffer counts and the message,
                // because the session is gone and device details are unavailable.
                await _apiService.SendHeartbeatAsync(new DeviceStatus
                {
                    DeviceIp = _device.Ip,
                    DevicePort = _device.Port,
                    Status = "error",
                    BufferCount = _bufferService.GetPendingCount(),
                    DroppedRecords = _bufferService.TotalDroppedUnsynced,
                    DeadLetterCount = _bufferService.GetDeadLetterCount(),
                    LastError = ex.Message
                });

                // _retryCount was just raised, so it is at least 1 here and the index stays in
                // range.
                var backoff = _retryCount <= _backoffSchedule.Length
                    ? _backoffSchedule[_retryCount - 1]
                    : _backoffSchedule[^1];

                // The backoff delay observes the token, so Stop during backoff ends the loop
                // through the cancellation catch on the next pass.
                await Task.Delay(backoff, _cts.Token);
            }
        }

        // Completing the writers lets pending reads on the channels finish. The drain loops then
        // exit on the cancelled token, and their errors are ignored while waiting.
        _protocol?.Dispose();
        _liveQueue.Writer.TryComplete();
        _overflowQueue.Writer.TryComplete();
        var drainTasks = new[] { _liveDrainTask, _overflowDrainTask, _uploadTask, _telemetryTask }
            .Where(t => t != null).Cast<Task>().ToArray();
        if (drainTasks.Length > 0)
        {
            try { await Task.WhenAll(drainTasks); }
            catch { }
        }
    }

    /// <summary>
    /// Runs beside the polling loop and works only from the persisted buffer, so uploads continue
    /// while the device is offline. Each pass takes up to 200 pending rows for this device, sends
    /// them as one batch, and handles full acceptance, partial rejection, transient failure and
    /// permanent failure differently.
    /// </summary>
    private async Task UploadBufferedLogsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The marker is normally cleared after each batch, so it is stale here only when a
                // previous pass ended without clearing it. Rows left in the sending state for more
                // than two minutes are returned to pending.
                if (_lastUploadBatchStartUtc != DateTime.MinValue &&
                    (DateTime.UtcNow - _lastUploadBatchStartUtc).TotalSeconds > UploadBatchStuckSeconds)
                {
                    var reset = _bufferService.ResetStuckSending(_device.Ip, _device.Port, stuckMinutes: 2);
                    if (reset > 0)
                    {
                        LogEvent("RESET_STUCK_SENDING", $"Reset {reset} stuck SENDING records (batch stuck >{UploadBatchStuckSeconds}s)", LogLevel.Information);
                    }
                    _lastUploadBatchStartUtc = DateTime.MinValue;
                }

                // Malformed rows are dead-lettered by the buffer service while fetching; the count
                // comes back only for logging.
                var (pending, poisonCount) = _bufferService.GetPendingLogs(
                    _device.Ip,
                    _device.Port,
                    limit: 200);

                if (poisonCount > 0)
                {
                    LogEvent("POISON_RECORDS", $"Dead-lettered {poisonCount} malformed records, continuing with {pending.Count} valid", LogLevel.Warning);
                }

                if (pending.Count == 0)
                {
                    // An empty buffer is polled every five seconds.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    continue;
                }

                var logs = pending.Select(p => p.Log).ToList();
                var rowIds = pending.Select(p => p.RowId).ToList();

                _lastUploadBatchStartUtc = DateTime.UtcNow;
                _logger.LogInformation("[{Ip}] Uploading {Count} buffered logs (device-isolated)", _device.Ip, logs.Count);
                var result = await _apiService.SendBatchLogsAsync(logs);

                if (result.IsValidAck)
                {
                    // Server-reported indices refer to positions in the batch as sent, and rowIds
                    // is in the same order, so index i maps to rowIds[i].
                    var rejectedIndices = result.RejectedRecords?.Select(r => r.Index).ToHashSet() ?? new HashSet<int>();
                    if (rejectedIndices.Count > 0)
                    {
                        var acceptedIds = new List<long>();
                        var rejectedRowIds = new List<long>();
                        for (int i = 0; i < rowIds.Count; i++)
                        {
                            if (rejectedIndices.Contains(i))
                                rejectedRowIds.Add(rowIds[i]);
                            else
                                acceptedIds.Add(rowIds[i]);
                        }
                        if (acceptedIds.Count > 0) _bufferService.MarkAsSent(acceptedIds);
                        if (rejectedRowIds.Count > 0)
                            _bufferService.MoveToDeadLetter(rejectedRowIds, "permanent_rejection");
                        LogEvent("PARTIAL_ACK", $"imported={result.Imported} quarantined={rejectedRowIds.Count} sent={acceptedIds.Count}", LogLevel.Information);
                        // From here on, rowIds holds only accepted rows, so the cursor below
                        // counts only those as uploaded.
                        rowIds = acceptedIds;
                    }
                    else
                    {
                        _bufferService.MarkAsSent(rowIds);
                    }
                    _lastSuccessfulSync = DateTime.UtcNow;
                    _lastError = null;
                    _lastUploadBatchStartUtc = DateTime.MinValue;

                    // Punch times more than 30 minutes ahead of the current UTC time are ignored.
                    // A batch made only of such records sends no sync state and does not advance
                    // the cursor.
                    var maxTime = MaxValidPunchTime(logs);
                    if (maxTime.HasValue)
                    {
                        if (!_lastSentMaxPunch.HasValue || maxTime > _lastSentMaxPunch)
                            _lastSentMaxPunch = maxTime;
                        await _apiService.UpdateSyncStateAsync(_device.Id, maxTime.Value, logs.Count);
                    }

                    if (_cursorService != null && maxTime.HasValue && rowIds.Count > 0)
                    {
                        // The hash comes from the last record in the batch order, which need not
                        // be the one holding maxTime.
                        var recordHash = ComputeRecordHash(logs[^1]);
                        await _cursorService.UpdateAfterUploadAsync(_device.Ip, _device.Port, rowIds.Count);
                        await _cursorService.AdvanceCursorPositionAsync(_device.Ip, _device.Port, maxTime.Value.ToUniversalTime(), recordHash);
                        LogEvent("CURSOR_ADVANCED", $"upload confirmed: {rowIds.Count} records, cursor advanced to {maxTime.Value:O}", LogLevel.Information);
                    }

                    _logger.LogInformation("[{Ip}] {Count} buffered logs uploaded successfully", _device.Ip, logs.Count);
                }
                else
                {
                    var rejectedIndices = result.RejectedRecords?.Select(r => r.Index).ToHashSet() ?? new HashSet<int>();
                    // A reply that names rejected records is an answer, even when nothing was
                    // imported: rejected rows go to dead letter with a different reason and the
                    // rest are marked sent, so a wholly rejected batch is not retried forever.
                    if (rejectedIndices.Count > 0)
                    {
                        var acceptedIds = new List<long>();
                        var rejectedRowIds = new List<long>();
                        for (int i = 0; i < rowIds.Count; i++)
                        {
                            if (rejectedIndices.Contains(i))
                                rejectedRowIds.Add(rowIds[i]);
                            else
                                acceptedIds.Add(rowIds[i]);
                        }
                        if (acceptedIds.Count > 0) _bufferService.MarkAsSent(acceptedIds);
                        if (rejectedRowIds.Count > 0)
                            _bufferService.MoveToDeadLetter(rejectedRowIds, "server_rejected");
                        LogEvent("PARTIAL_ACK", $"imported={result.Imported} dead_letter={rejectedRowIds.Count} sent={acceptedIds.Count}", LogLevel.Information);
                        // As in the accepted branch, the list is narrowed to accepted rows; this
                        // pass then returns to the loop with no delay.
                        rowIds = acceptedIds;
                    }
                    else if (result.IsTransient)
                    {
                        // A transient failure resets the attempt counts, so outages do not push
                        // rows toward the retry limit, and the whole batch waits 30 seconds.
                        _bufferService.ResetAttemptCount(rowIds);
                        _lastError = result.ErrorMessage;
                        _logger.LogWarning(
                            "[{Ip}] Transient upload failure (records preserved): {Error}", _device.Ip, result.ErrorMessage);
                        _lastUploadBatchStartUtc = DateTime.MinValue;
                        await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    }
                    else
                    {
                        // Rows already failed five or more times, per the buffer service's count,
                        // go to dead letter; the rest are marked failed to be retried.
                        var overMaxRetry = _bufferService.GetRecordsOverMaxRetry(rowIds, 5);
                        if (overMaxRetry.Count > 0)
                        {
                            _bufferService.MoveToDeadLetter(overMaxRetry, "max_retries_exceeded");
                            var remainingIds = rowIds.Except(overMaxRetry).ToList();
                            if (remainingIds.Count > 0)
                                _bufferService.MarkAsFailed(remainingIds, result.ErrorMessage);
                            LogEvent("DLQ_MOVE", $"Moved {overMaxRetry.Count} records to DLQ after max retries, {remainingIds.Count} remaining for retry", LogLevel.Information);
                        }
                        else
                        {
                            _bufferService.MarkAsFailed(rowIds, result.ErrorMessage);
                        }
                        _lastError = result.ErrorMessage;
                        _logger.LogWarning(
                            "[{Ip}] Permanent upload failure: {Error}", _device.Ip, result.ErrorMessage);
                        _lastUploadBatchStartUtc = DateTime.MinValue;
                        // The delay doubles with the loop's connection retry count and is capped
                        // at 30 seconds: a count of 0 waits 5 seconds, 1 waits 10, 2 waits 20, and
                        // 3 or more waits 30.
                        var backoffSeconds = Math.Min(30, 5 * (int)Math.Pow(2, Math.Min(_retryCount, 4)));
                        await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), ct);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Ip}] Upload worker error", _device.Ip);
                _lastError = ex.Message;
                _lastUploadBatchStartUtc = DateTime.MinValue;
                // An unexpected error pauses the worker for ten seconds. The marker was already
                // cleared, so the stuck-row reset does not run on the next pass.
                await Task.Delay(10000, ct);
            }
        }
    }

    /// <summary>
    /// Keeps records at or after the cutoff, comparing in UTC. Local or unspecified punch times are
    /// converted with the machine's time zone before the comparison.
    /// </summary>
    private List<AttendanceLog> FilterForSend(List<AttendanceLog> logs)
    {
        var result = logs.Where(l => l.PunchTime.ToUniversalTime() >= _syncCutoff).ToList();
        var dropped = logs.Count - result.Count;
        if (dropped > 0)
        {
            _logger.LogInformation("[{Ip}] {Dropped} old logs skipped (before {Cutoff})",
                _device.Ip, dropped, _syncCutoff);
        }
        return result;
    }

    /// <summary>
    /// Returns the newest punch time in the batch, ignoring any more than 30 minutes after the
    /// current UTC time, or null when the list is empty or every entry is ignored.
    /// </summary>
    private static DateTime? MaxValidPunchTime(List<AttendanceLog> logs)
    {
        DateTime? max = null;
        foreach (var log in logs)
        {
            if (log.PunchTime > DateTime.UtcNow.AddMinutes(30))
                continue;
            if (!max.HasValue || log.PunchTime > max.Value)
                max = log.PunchTime;
        }
        return max;
    }

    /// <summary>
    /// Waits for live events, takes up to 500 at a time, drops those before the cutoff and buffers
    /// the rest. Buffered events skip FilterForSend, so old ones are dropped here without a log
    /// line.
    /// </summary>
    private async Task DrainLiveQueueAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The returned bool is not checked; once the channel is completed and empty, the
                // loop keeps coming back here until the token is cancelled.
                await _liveQueue.Reader.WaitToReadAsync(ct);
                var batch = new List<AttendanceLog>();
                while (batch.Count < 500 && _liveQueue.Reader.TryRead(out var log))
                    batch.Add(log);
                if (batch.Count == 0) continue;
                var validBatch = batch.Where(l => l.PunchTime.ToUniversalTime() >= _syncCutoff).ToList();
                if (validBatch.Count == 0) continue;
                _logger.LogInformation("[{Ip}] {Count} LIVE punch(es) buffered", _device.Ip, validBatch.Count);
                foreach (var log in validBatch)
                {
                    var result = _bufferService.BufferLog(log, null, 1);
                    if (result == BufferResult.CapacityFull)
                    {
                        Interlocked.Increment(ref _totalDroppedCapacityFull);
                        LogEvent("BUFFER_FULL", $"LIVE event REJECTED (capacity): {log.PersonnelCode} @ {log.PunchTime:O}", LogLevel.Warning);
                    }
                }
                if (_cursorService != null && validBatch.Count > 0)
                {
                    // The cursor records an event batch only when at least one event passed the
                    // cutoff, even if every one was then rejected for capacity.
                    await _cursorService.UpdateAfterEventAsync(_device.Ip, _device.Port);
                }
                // The display time is taken from this batch alone and can move backward if a later
                // batch holds older punches.
                _lastPunchTime = validBatch.Max(l => l.PunchTime).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Ip}] Live queue drain error", _device.Ip);
                await Task.Delay(1000, ct);
            }
        }
    }

    /// <summary>
    /// Same steps as the live drain, applied to the overflow queue, so events that spilled over
    /// still reach the buffer in batches of up to 500.
    /// </summary>
    private async Task DrainOverflowQueueAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _overflowQueue.Reader.WaitToReadAsync(ct);
                var batch = new List<AttendanceLog>();
                while (batch.Count < 500 && _overflowQueue.Reader.TryRead(out var log))
                    batch.Add(log);
                if (batch.Count == 0) continue;
                var validBatch = batch.Where(l => l.PunchTime.ToUniversalTime() >= _syncCutoff).ToList();
                if (validBatch.Count == 0) continue;
                _logger.LogInformation("[{Ip}] {Count} OVERFLOW punch(es) buffered", _device.Ip, validBatch.Count);
                foreach (var log in validBatch)
                {
                    var result = _bufferService.BufferLog(log, null, 1);
                    if (result == BufferResult.CapacityFull)
                    {
                        Interlocked.Increment(ref _totalDroppedCapacityFull);
                        LogEvent("BUFFER_FULL", $"OVERFLOW event REJECTED (capacity): {log.PersonnelCode} @ {log.PunchTime:O}", LogLevel.Warning);
                    }
                }
                if (_cursorService != null && validBatch.Count > 0)
                {
                    await _cursorService.UpdateAfterEventAsync(_device.Ip, _device.Port);
                }
                _lastPunchTime = validBatch.Max(l => l.PunchTime).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Ip}] Overflow queue drain error", _device.Ip);
                await Task.Delay(1000, ct);
            }
        }
    }

    /// <summary>
    /// Every 30 seconds, swaps the three live-queue counters to zero and logs them only when
    /// anything went to overflow or was dropped, at warning level if anything was dropped. The
    /// primary count is reset even when nothing is logged.
    /// </summary>
    private async Task TelemetryFlushAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                // Exchange reads and clears in one step, so increments from the event callback
                // land in either this window or the next and none are lost.
                var enq = Interlocked.Exchange(ref _overflowEnqueued, 0);
                var drop = Interlocked.Exchange(ref _overflowDropped, 0);
                var prim = Interlocked.Exchange(ref _primaryWriteCount, 0);
                if (enq > 0 || drop > 0)
                {
                    LogEvent("LIVE_TELEMETRY",
                        $"primary={prim} overflow={enq} dropped={drop}",
                        drop > 0 ? LogLevel.Warning : LogLevel.Information);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Always discards the current session first, so a call on a live session reconnects. Success
    /// stores the new session and moves the state to catching up; failure disposes the new object
    /// and raises the retry count the main loop uses for backoff and restart.
    /// </summary>
    private async Task ConnectToDeviceAsync(CancellationToken ct)
    {
        _protocol?.Dispose();
        _protocol = null;
        // The attempt number is shown as count plus one before the increment, so the state message
        // and the start log show the same number.
        _state?.TransitionTo(DeviceState.Connecting, $"attempt #{_connectionAttempts + 1}");
        _connectionAttempts++;
        LogEvent("CONNECT_START", $"attempt #{_connectionAttempts} to {_device.Ip}:{_device.Port}");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var protocol = new ZKTecoProtocol(
            _device.Ip,
            _device.Port,
            _device.CommKey ?? 0,
            machineNumber: 1,
            connectTimeoutMs: _connectTimeoutMs,
            readTimeoutMs: _readTimeoutMs,
            logger: _protocolLogger,
            deviceTimeNormalizer: _deviceTimeNormalizer);

        // The session is assigned to _protocol only after ConnectAsync succeeds, so _protocol
        // never points at a failed attempt.
        var connected = await protocol.ConnectAsync(ct);

        if (connected)
        {
            sw.Stop();
            _protocol = protocol;
            // Wired on each new session so reader enumeration failures from the protocol are
            // written out as snapshots.
            _protocol.OnReaderEnumerationFailure = OnReaderEnumerationFailure;
            _successfulConnections++;
            _lastSuccessfulConnection = DateTime.UtcNow;
            _isOnline = true;
            _state?.TransitionTo(DeviceState.CatchingUp, "connected, starting catch-up read");
            LogEvent("CONNECT_SUCCESS", $"Connected ({_device.Model}) duration={sw.ElapsedMilliseconds}ms");
        }
        else
        {
            sw.Stop();
            _failedConnections++;
            _lastConnectionFailure = DateTime.UtcNow;
            _retryCount++;
            protocol.Dispose();
            _isOnline = false;
            _state?.TransitionTo(DeviceState.Reconnecting, $"connect failed: {protocol.LastError}");
            LogEvent("CONNECT_FAILED", $"duration={sw.ElapsedMilliseconds}ms error={protocol.LastError} retry={_retryCount}", LogLevel.Warning);
        }
    }

    /// <summary>
    /// Builds a fingerprint from the device endpoint and the record's identifying fields, with the
    /// punch time in round-trip format. SHA-256 gives 32 bytes, or 64 hex characters, of which the
    /// first 16 characters, that is 8 bytes, are kept.
    /// </summary>
    private static string ComputeRecordHash(AttendanceLog log)
    {
        var content = $"{log.DeviceIp}:{log.DevicePort}:{log.PersonnelCode}:{log.PunchTime:O}:{log.PunchType}:{log.VerifyMode}:{log.WorkCode}";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content));
        return Convert.ToHexString(hash)[..16];
    }

    /// <summary>
    /// Writes to the optional file logger and then to the main logger. The file write is wrapped so
    /// a failure there cannot stop the main log line.
    /// </summary>
    private void LogEvent(string operation, string message, LogLevel level = LogLevel.Information)
    {
        try
        {
            if (_fileLogger != null)
                _fileLogger.LogInformation($"[{{{_device.Ip}:{_device.Port}}}] [{operation}] {message}");
        }
        catch { }

        _logger.Log(level, "[{Ip}:{Port}] [{Operation}] {Message}",
            _device.Ip, _device.Port, operation, message);
    }

    /// <summary>
    /// Called by the protocol on a reader failure: logs a critical summary, then serializes the
    /// whole snapshot as indented JSON into a failure_snapshots folder under the application
    /// directory. Any error while saving is logged, not thrown, so the protocol call is not
    /// interrupted.
    /// </summary>
    private void OnReaderEnumerationFailure(ReaderFailureSnapshot snapshot)
    {
        try
        {
            LogEvent("READER_ENUMERATION_FAILURE",
                $"TRAP={snapshot.TrapId} GetLogCount={snapshot.Failure.GetLogCount} " +
                $"ReadErr={snapshot.Failure.ReadGeneralGetLastError} SSR_FIRST_ERR={snapshot.Failure.SsrFirstGetLastError} " +
                $"COM={snapshot.ComSession.ComInstanceId}",
                LogLevel.Critical);

            var dir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "failure_snapshots");
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // Dots in the address become underscores, and a UTC timestamp to the second keeps
            // names distinct across failures in different seconds.
            var fileName = $"reader_failure_snapshot_{_device.Ip.Replace(".", "_")}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.json";
            var filePath = System.IO.Path.Combine(dir, fileName);

            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            var json = System.Text.Json.JsonSerializer.Serialize(snapshot, options);
            System.IO.File.WriteAllText(filePath, json);

            LogEvent("FAILURE_SNAPSHOT_SAVED", $"path={filePath}", LogLevel.Critical);
        }
        catch (Exception ex)
        {
            LogEvent("FAILURE_SNAPSHOT_ERROR", $"Failed to save snapshot: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Recovery that keeps the same session object: disconnect, wait a second, connect again and
    /// run one full read whose records are discarded. It returns true only when that read reports
    /// more than zero records; a missing session, a failed connect or an exception returns false.
    /// </summary>
    public async Task<bool> RecoverE1Async(CancellationToken ct = default)
    {
        if (_protocol == null)
        {
            LogEvent("RECOVER_E1", "No protocol instance", LogLevel.Warning);
            return false;
        }

        LogEvent("RECOVER_E1", "Starting same-instance recovery (Disconnect → Connect → Read → SSR)", LogLevel.Information);

        try
        {
            _protocol.Disconnect();
            await Task.Delay(1000, ct);

            var connected = await _protocol.ConnectAsync(ct);
            if (!connected)
            {
                LogEvent("RECOVER_E1", $"Connect failed: {_protocol.LastError}", LogLevel.Warning);
                return false;
            }

            // The no-op callback means records read here are never buffered; the count only serves
            // as the success test.
            var readCount = _protocol.ReadAllLogsIncremental(_ => { }, ct);
            var ssrOk = readCount > 0;

            LogEvent("RECOVER_E1", $"Result: connected={_protocol.IsConnected} read={readCount} ssr_ok={ssrOk}", LogLevel.Information);
            return ssrOk;
        }
        catch (Exception ex)
        {
            LogEvent("RECOVER_E1", $"Exception: {ex.Message}", LogLevel.Warning);
            return false;
        }
    }

    /// <summary>
    /// Recovery that replaces the session: dispose the old one, wait a second, build and connect a
    /// new one, then run one discarding read. The new session becomes current only after it
    /// connects; on failure _protocol stays null and the polling loop will reconnect.
    /// </summary>
    public async Task<bool> RecoverE2Async(CancellationToken ct = default)
    {
        LogEvent("RECOVER_E2", "Starting dispose/recreate recovery (new COM → Connect → Read → SSR)", LogLevel.Information);

        try
        {
            _protocol?.Dispose();
            _protocol = null;
            await Task.Delay(1000, ct);

            var protocol = new ZKTecoProtocol(
                _device.Ip,
                _device.Port,
                _device.CommKey ?? 0,
                machineNumber: 1,
                connectTimeoutMs: _connectTimeoutMs,
                readTimeoutMs: _readTimeoutMs,
                logger: _protocolLogger,
                deviceTimeNormalizer: _deviceTimeNormalizer);

            // Set before connecting so a failure during this recovery's read still produces a
            // snapshot.
            protocol.OnReaderEnumerationFailure = OnReaderEnumerationFailure;

            var connected = await protocol.ConnectAsync(ct);
            if (!connected)
            {
                LogEvent("RECOVER_E2", $"Connect failed: {protocol.LastError}", LogLevel.Warning);
                protocol.Dispose();
                return false;
            }

            _protocol = protocol;

            var readCount = _protocol.ReadAllLogsIncremental(_ => { }, ct);
            var ssrOk = readCount > 0;

            LogEvent("RECOVER_E2", $"Result: connected={_protocol.IsConnected} read={readCount} ssr_ok={ssrOk}", LogLevel.Information);
            return ssrOk;
        }
        catch (Exception ex)
        {
            LogEvent("RECOVER_E2", $"Exception: {ex.Message}", LogLevel.Warning);
            return false;
        }
    }

    /// <summary>
    /// MinValue makes the first check report a read as due.
    /// </summary>
    private DateTime _lastFullReadAtUtc = DateTime.MinValue;

    /// <summary>
    /// True when more than three minutes have passed since the last bulk read finished; with the
    /// default value it is always true.
    /// </summary>
    private bool IsFullResyncDue()
    {
        return (DateTime.UtcNow - _lastFullReadAtUtc) > TimeSpan.FromMinutes(FullResyncMinutes);
    }

    /// <summary>
    /// Cancels the linked source, which ends StartAsync's loop and all four workers, and
    /// disconnects the device at once. Completing the channel writers is harmless if StartAsync's
    /// cleanup completes them again, because TryComplete only succeeds once.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _protocol?.Disconnect();
        _isOnline = false;
        _liveQueue.Writer.TryComplete();
        _overflowQueue.Writer.TryComplete();
    }

    /// <summary>
    /// Stops first so the workers see cancellation, then disposes the session and the per-device
    /// read lock.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _protocol?.Dispose();
        _deviceReadLock.Dispose();
    }
}
