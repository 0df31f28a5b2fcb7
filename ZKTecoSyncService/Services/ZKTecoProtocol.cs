using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using zkemkeeper;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;

// Implementação do protocolo ZKTeco via COM (zkemkeeper / CZKEMClass).
// Estratégia: COM-first (sem implementação proprietária de protocolo TCP).
//
// Leitura incremental:
// - Cada chunk de 500 é despachado a partir de um thread STA dedicado; enumeração
//   e parse rodam no mesmo thread STA (COM interop exige threading STA).
// - Cancelamento suportado via CancellationToken.
namespace ZKTecoSyncService.Services;

public partial class ZKTecoProtocol : IDisposable
{
    private zkemkeeper.CZKEMClass? _zkem;
    private readonly string _ip;
    private readonly int _port;
    private readonly int _commKey;
    private readonly int _machineNumber;
    private readonly int _connectTimeoutMs;
    private readonly int _readTimeoutMs;
    private readonly ProtocolLogger? _logger;
    private readonly DeviceTimeNormalizer _deviceTimeNormalizer;
    private readonly object _sessionLock = new();
    private volatile bool _connected;
    private Action<AttendanceLog>? _onLivePunch;
    private bool _eventListenerActive;
    private Action? _onEventListenerStopped;

    // ── Reader Enumeration Failure ──
    public Action<ReaderFailureSnapshot>? OnReaderEnumerationFailure { get; set; }

    // ── Session metrics (exposed for status snapshot) ──
    public DateTime? LastConnectionSuccessAt { get; private set; }
    public DateTime? LastSuccessfulReadAt { get; private set; }
    public int ConsecutiveConnectionFailures { get; private set; }
    public int ConsecutiveReadFailures { get; private set; }
    public long ParseFailureCount { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastErrorAt { get; private set; }

    public bool IsConnected => _connected && _zkem is not null;

    public DateTime? LastEventReceivedAt { get; private set; }

    public bool IsEventListenerRunning => _eventListenerActive && _connected && _zkem is not null;

    public ZKTecoProtocol(
        string ip,
        int port,
        int commKey = 0,
        int machineNumber = 1,
        int connectTimeoutMs = 5000,
        int readTimeoutMs = 10000,
        ProtocolLogger? logger = null,
        DeviceTimeNormalizer? deviceTimeNormalizer = null)
    {
        _ip = ip;
        _port = port;
        _commKey = commKey;
        _machineNumber = machineNumber;
        _connectTimeoutMs = connectTimeoutMs;
        _readTimeoutMs = readTimeoutMs;
        _logger = logger;
        // Usa o normalizer injetado ou um default (Local, backward compatible)
        _deviceTimeNormalizer = deviceTimeNormalizer
            ?? new DeviceTimeNormalizer("Local", null, null);
    }

    /// <summary>
    /// Executa um delegate com timeout em thread STA dedicada.
    /// COM interop funciona melhor num STA thread explícito que captura exceções internamente.
    /// </summary>
    private bool RunOnStaThread(Action action, int timeoutMs)
    {
        // The worker thread writes captured and the caller reads it only after done is set, so the
        // wait orders the two accesses.
        Exception? captured = null;
        var done = new ManualResetEventSlim(false);

        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { captured = ex; }
            finally { done.Set(); }
        });

        thread.TrySetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // On timeout the worker keeps running; Interrupt only wakes it from a blocking wait, so a
        // stuck COM call may still finish later on its own.
        if (!done.Wait(timeoutMs))
        {
            try { thread.Interrupt(); } catch { }
            return false; // timeout
        }

        // Rethrowing with throw captured resets the stack trace to this frame; the original trace
        // is lost.
        if (captured is not null)
            throw captured;

        return true; // action completed
    }

    /// <summary>
    /// Executa uma função com timeout em thread STA dedicada, retornando resultado.
    /// </summary>
    private (bool Completed, T Result) RunOnStaThread<T>(Func<T> func, int timeoutMs)
    {
        // default! is returned only alongside Completed=false, so callers must check Completed
        // before using Result.
        T result = default!;
        Exception? captured = null;
        var done = new ManualResetEventSlim(false);

        var thread = new Thread(() =>
        {
            try { result = func(); }
            catch (Exception ex) { captured = ex; }
            finally { done.Set(); }
        });

        thread.TrySetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        if (!done.Wait(timeoutMs))
        {
            try { thread.Interrupt(); } catch { }
            return (false, default!);
        }

        if (captured is not null)
            throw captured;

        return (true, result);
    }

    /// <summary>
    /// Conecta ao relógio ponto. Retorna true se sucesso.
    /// </summary>
    public bool Connect()
    {
        lock (_sessionLock)
        {
            // Any previous COM object is released before a new one is created, so a session is
            // never leaked by a repeated Connect.
            DisconnectInternal();

            try
            {
                _zkem = new zkemkeeper.CZKEMClass();

                // A key of zero or below skips SetCommPassword and the SDK default is used.
                if (_commKey > 0)
                    _zkem.SetCommPassword(_commKey);

                // Connect_Net roda em thread STA dedicada
                var (completed, connected) = RunOnStaThread(() =>
                    _zkem.Connect_Net(_ip, _port),
                    _connectTimeoutMs + 1000); // +1s margem sobre o timeout do SDK

                // Both the timeout and the false result count as a connection failure and drop the
                // COM object without releasing it.
                if (!completed || !connected)
                {
                    _connected = false;
                    LastError = completed ? "Connect_Net returned false" : $"Connect_Net timeout ({_connectTimeoutMs}ms)";
                    LastErrorAt = DateTime.UtcNow;
                    ConsecutiveConnectionFailures++;
                    DisposeSessionUnsafe();
                    return false;
                }

                // Reached only when connected is true, so the else branch below cannot run here.
                _connected = connected;
                if (connected)
                {
                    LastConnectionSuccessAt = DateTime.UtcNow;
                    ConsecutiveConnectionFailures = 0;
                    LastError = null;
                }
                else
                {
                    ConsecutiveConnectionFailures++;
                    LastError = "Connect_Net returned false";
                    LastErrorAt = DateTime.UtcNow;
                }

                return _connected;
            }
            catch (Exception ex)
            {
                _connected = false;
                ConsecutiveConnectionFailures++;
                LastError = ex.Message;
                LastErrorAt = DateTime.UtcNow;
                DisposeSessionUnsafe();
                return false;
            }
        }
    }

    /// <summary>
    /// Runs synchronously on the calling thread; the token is not observed.
    /// </summary>
    public Task<bool> ConnectAsync(CancellationToken ct = default) => Task.FromResult(Connect());

    /// <summary>
    /// Desconecta do relógio ponto.
    /// </summary>
    public void Disconnect()
    {
        lock (_sessionLock)
        {
            // Events are detached before the COM object is released so no handler runs against a
            // released object.
            DisableRealTimeEvents();
            DisconnectInternal();
        }
    }

    public Task DisconnectAsync()
    {
        Disconnect();
        return Task.CompletedTask;
    }

    private void DisconnectInternal()
    {
        _connected = false;
        if (_zkem is not null)
        {
            // ReleaseComObject decrements the RCW count right away; failures are swallowed because
            // the object may already be gone.
            try { Marshal.ReleaseComObject(_zkem); } catch { }
            _zkem = null;
        }
    }

    /// <summary>
    /// Must be called with _sessionLock held; it only clears references and leaves COM release to
    /// the GC, unlike DisconnectInternal.
    /// </summary>
    private void DisposeSessionUnsafe()
    {
        DisableRealTimeEvents();
        _connected = false;
        // NÃO chama Marshal.ReleaseComObject para evitar RCW apontando para
        // objeto sem instância ativa existente. O GC do .NET tratará a finalização.
        _zkem = null;
    }

    /// <summary>
    /// Lê registros de acesso do relógio ponto incrementalmente em thread STA
    /// dedicada (COM interop).
    ///
    /// Chama <paramref name="onBatch"/> para cada chunk de até 500 registros.
    /// Não acumula todos os registros em memória.
    /// </summary>
    public int ReadAllLogsIncremental(Action<List<AttendanceLog>> onBatch, CancellationToken ct = default)
    {
        lock (_sessionLock)
        {
            // A dropped session returns 0, which is indistinguishable from a device with no
            // records.
            if (!IsConnected || _zkem is null) return 0;

            var totalRead = 0;
            Exception? readException = null;
            var enumerationFailed = false;
            var readComplete = new ManualResetEventSlim(false);
            // Taken before the read thread starts, so SessionAgeMs in the snapshot measures time
            // since this read began, not since Connect.
            var sessionStarted = DateTime.UtcNow;
            // The read thread keeps to this session's object, and its token is cancelled once the
            // caller gives up on the read, so it hands on no batch and touches no newer session
            // after the lock is released.
            var zkem = _zkem;
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var readToken = readCts.Token;

            // Execute everything on STA thread
            var readThread = new Thread(() =>
            {
                try
                {
                    // ReadGeneralLogData pode retornar true sem carregar registros;
                    // a primeira chamada a SSR_GetGeneralLogData confirma a leitura (isReadGL)
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Every SDK call in this delegate runs on the new STA thread while the caller
                    // holds _sessionLock, so no other session call can interleave.
                    var readStatus = zkem.ReadGeneralLogData(_machineNumber);
                    sw.Stop();

                    // -999 marks that GetLastError did not overwrite the value.
                    var readGetLastError = -999;
                    zkem.GetLastError(ref readGetLastError);
                    // A failed read with an error code (negative) is a lost or refused session,
                    // not an empty device, so it takes the read-exception path that drops it.
                    if (!readStatus && readGetLastError < 0)
                        throw new IOException($"ReadGeneralLogData failed (error {readGetLastError})");

                    // Carrega o primeiro registro do buffer de leitura
                    var firstRecordSw = System.Diagnostics.Stopwatch.StartNew();
                    var enrollNumber = ""; var verifyMode = 0;
                    var inOutMode = 0; var year = 0; var month = 0;
                    var day = 0; var hour = 0; var minute = 0;
                    var second = 0; var workCode = 0;
                    // When readStatus is false the first SSR call is skipped and isReadGL stays
                    // false; the loop below then tries SSR itself.
                    var isReadGL = readStatus && zkem.SSR_GetGeneralLogData(
                        _machineNumber, out enrollNumber, out verifyMode, out inOutMode,
                        out year, out month, out day, out hour, out minute, out second, ref workCode);
                    firstRecordSw.Stop();

                    var getLastError = -999;
                    zkem.GetLastError(ref getLastError);

                    // CASO CRÍTICO: readStatus=true mas SSR=false → reader falhou em carregar dados
                    if (readStatus && !isReadGL)
                    {
                        var deviceLogCount = 0;
                        // Status index 6 is the log count, as GetLogCount also uses it.
                        zkem.GetDeviceStatus(_machineNumber, 6, ref deviceLogCount);

                        // Se há logs no dispositivo, registrar falha crítica
                        if (deviceLogCount > 0)
                        {
                            // The snapshot is built only when the device reports records yet
                            // enumeration returned none; with zero records the path falls through
                            // to an empty loop.
                            var snapNow = DateTime.UtcNow;
                            var threadId = Environment.CurrentManagedThreadId;
                            var apartmentState = Thread.CurrentThread.GetApartmentState().ToString();
                            // Combines the possibly overridden GetHashCode with the identity hash
                            // so two RCWs can be told apart in logs.
                            var comInstanceId = $"COM_{zkem.GetHashCode()}(0x{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(zkem):X8})";

                            // Captura dados ricos do dispositivo
                            var firmware = ""; var mac = ""; var platform = ""; var serial = "";
                            var userCount = 0;
                            // Any throw here leaves the remaining fields at their empty defaults
                            // instead of aborting the snapshot.
                            try
                            {
                                zkem.GetFirmwareVersion(_machineNumber, ref firmware);
                                zkem.GetDeviceMAC(_machineNumber, ref mac);
                                zkem.GetPlatform(_machineNumber, ref platform);
                                zkem.GetSerialNumber(_machineNumber, out serial);
                                zkem.GetDeviceStatus(_machineNumber, 2, ref userCount); // USER_CNT
                            }
                            catch { /* Best-effort device info */ }

                            var snapshot = new ReaderFailureSnapshot
                            {
                                SchemaVersion = "1.0",
                                TrapId = $"TRAP_{snapNow:yyyyMMdd_HHmmss}_{_ip.Replace(".", "")}",
                                Device = new SnapshotDevice
                                {
                                    Ip = _ip,
                                    Port = _port,
                                    Firmware = firmware,
                                    Platform = platform,
                                    Serial = serial,
                                    Mac = mac,
                                    UserCount = userCount
                                },
                                Failure = new SnapshotFailure
                                {
                                    Signature = "GetLogCount>0 AND ReadGeneralLogData=TRUE AND SSR_FIRST=FALSE",
                                    DetectedAtUtc = snapNow,
                                    GetLogCount = deviceLogCount,
                                    ReadGeneralResult = true,
                                    ReadGeneralGetLastError = readGetLastError,
                                    SsrFirstResult = false,
                                    SsrFirstGetLastError = getLastError,
                                    IsEnumerationFailure = true,
                                },
                                ComSession = new SnapshotComSession
                                {
                                    ComInstanceId = comInstanceId,
                                    ComHashCode = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(zkem),
                                    ThreadId = threadId,
                                    ApartmentState = apartmentState,
                                    SessionAgeMs = (long)(snapNow - sessionStarted).TotalMilliseconds,
                                    ConnectionState = _connected ? "CONNECTED" : "DISCONNECTED",
                                    IsConnected = _connected,
                                    EventListenerRunning = _eventListenerActive,
                                    SessionStartUtc = sessionStarted
                                },
                                ReadDiagnostics = new SnapshotReadDiagnostics
                                {
                                    ReadDurationMs = sw.ElapsedMilliseconds,
                                    SsrFirstDurationMs = firstRecordSw.ElapsedMilliseconds,
                                    LastReadSuccessAtUtc = LastSuccessfulReadAt,
                                    LastReadPunchTime = null,
                                    ReadSuccessCount = 0,
                                    ReadFailureCount = 1,
                                    ConsecutiveReadFailures = ConsecutiveReadFailures + 1,
                                    LastReadError = $"READER_ENUMERATION_FAILURE: Read=TRUE({readGetLastError}) SSR_FIRST=FALSE({getLastError}) LogCount={deviceLogCount}",
                                    LastReadErrorAt = snapNow,
                                    ParseFailureCount = ParseFailureCount,
                                },
                                LiveCorrelation = new SnapshotLiveCorrelation
                                {
                                    LastEventReceivedAt = LastEventReceivedAt,
                                    LastEnrollNumber = "",
                                    LastEventDeviceTime = "",
                                    EventsActive = _eventListenerActive,
                                    ConsecutiveEventFailures = 0,
                                    TotalDroppedCapacityFull = 0,
                                },
                                ProductionState = new SnapshotProductionState
                                {
                                    IsOnline = _connected,
                                    ReconnectCount = 0,
                                    LastSuccessfulConnection = LastConnectionSuccessAt,
                                    LastSuccessfulSync = null,
                                    LastPunchTime = "",
                                    InitialReadPending = true,
                                    StateMachine = "Faulted"
                                },
                                Environment = new SnapshotEnvironment
                                {
                                    TimestampUtc = snapNow,
                                    OsVersion = Environment.OSVersion.ToString(),
                                    DotnetVersion = Environment.Version.ToString(),
                                    ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                                    MachineName = Environment.MachineName,
                                }
                            };

                            // Dispara callback
                            try
                            {
                                // Invoked on the STA read thread while _sessionLock is held by the
                                // waiting caller; a handler that calls back into this class on
                                // another thread will block.
                                OnReaderEnumerationFailure?.Invoke(snapshot);
                            }
                            catch { /* Best-effort, não quebra o fluxo */ }

                            // Registra no estado do protocolo
                            LastError = snapshot.Failure.Signature;
                            LastErrorAt = snapNow;

                            // Retorna 0 (não conseguiu ler, mas não é erro de conexão)
                            enumerationFailed = true;
                            return;
                        }
                    }
                    var allRecords = new List<AttendanceLog>(500);
                    var firstConsumed = false;

                    while (true)
                    {
                        // O primeiro registro já foi carregado pela chamada SSR acima
                        if ((!isReadGL || firstConsumed) && !zkem.SSR_GetGeneralLogData(_machineNumber,
                            out enrollNumber, out verifyMode, out inOutMode,
                            out year, out month, out day, out hour, out minute, out second, ref workCode))
                        {
                            break;
                        }

                        firstConsumed = true;

                        // Checked after each record is loaded, so cancellation can drop the
                        // current record and the unsent partial batch.
                        readToken.ThrowIfCancellationRequested();

                        var normalizedTime = _deviceTimeNormalizer.NormalizeToUtc(
                            year, month, day, hour, minute, second);

                        allRecords.Add(new AttendanceLog
                        {
                            DeviceIp = _ip,
                            DevicePort = _port,
                            PersonnelCode = enrollNumber?.Trim() ?? string.Empty,
                            PunchTime = normalizedTime,
                            PunchType = inOutMode == 1 ? "out" : "in",
                            VerifyMode = MapVerifyMode(verifyMode),
                            WorkCode = workCode,
                        });

                        // Chunking: emite batch a cada 500 registros
                        if (allRecords.Count >= 500)
                        {
                            // onBatch runs on the STA thread inside the session lock; it must not
                            // block on anything that needs this lock.
                            onBatch(allRecords);
                            // totalRead counts only records handed to onBatch, so a mid-read
                            // exception returns how many were already delivered.
                            totalRead += allRecords.Count;
                            allRecords = new List<AttendanceLog>(500); // New list — evita aliasing com a referência de onBatch
                        }
                    }

                    // Envia batch final parcial
                    readToken.ThrowIfCancellationRequested();
                    if (allRecords.Count > 0)
                    {
                        onBatch(allRecords);
                        totalRead += allRecords.Count;
                    }
                }
                catch (Exception ex)
                {
                    readException = ex;
                }
                finally
                {
                    readComplete.Set();
                }
            });

            readThread.TrySetApartmentState(ApartmentState.STA);
            readThread.IsBackground = true;
            readThread.Start();

            // Wait for completion with 5s polling, supporting cancellation. Each batch handed on
            // starts the read timeout (with the 2 s margin of the other calls) again, so only a
            // read that stalls times out.
            var deadline = DateTime.UtcNow.AddMilliseconds(_readTimeoutMs + 2000);
            var readAtDeadline = 0;
            try
            {
                // Cancellation is polled only every 5 s, so a cancel can take up to that long to
                // be seen.
                while (!readComplete.Wait(5000))
                {
                    ct.ThrowIfCancellationRequested();
                    if (totalRead != readAtDeadline)
                        (readAtDeadline, deadline) = (totalRead, DateTime.UtcNow.AddMilliseconds(_readTimeoutMs + 2000));
                    else if (DateTime.UtcNow > deadline)
                    {
                        readCts.Cancel();
                        readException = new TimeoutException($"ReadAllLogs timeout ({_readTimeoutMs}ms)");
                        break;
                    }
                }
                // A cancellation that the read thread saw first ends the read the same way.
                if (readException is OperationCanceledException) ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // The read thread stops at its next record; waiting for it keeps a batch it is
                // still handing on inside the lock.
                readComplete.Wait(_readTimeoutMs + 2000);
                LastError = "ReadAllLogs cancelled";
                LastErrorAt = DateTime.UtcNow;
                // totalRead is written by the read thread without synchronization, so the value
                // seen here may lag behind batches already delivered.
                return totalRead;
            }

            if (readException is not null)
            {
                ConsecutiveReadFailures++;
                LastError = readException.Message;
                LastErrorAt = DateTime.UtcNow;
                // A read exception drops the session; the caller must Connect again before the
                // next read.
                DisposeSessionUnsafe(); // SDK locked in error state
                return totalRead;
            }

            // The enumeration failure keeps its signature in LastError and counts as a failed read;
            // the session stays.
            if (enumerationFailed)
            {
                ConsecutiveReadFailures++;
                return totalRead;
            }

            LastSuccessfulReadAt = DateTime.UtcNow;
            ConsecutiveReadFailures = 0;
            LastError = null;
            return totalRead;
        }
    }

    /// <summary>
    /// Legacy method — reads all logs into a single list. SLOW for large device logs.
    /// Kept for backward compatibility. Prefer ReadAllLogsIncremental.
    /// </summary>
    public List<AttendanceLog> ReadAllLogs()
    {
        var allLogs = new List<AttendanceLog>();
        // All batches are accumulated, so memory grows with the device log size.
        ReadAllLogsIncremental(batch => allLogs.AddRange(batch), CancellationToken.None);
        return allLogs;
    }

    public Task<List<AttendanceLog>> ReadAllLogsAsync(CancellationToken ct = default)
        => Task.FromResult(ReadAllLogs());

    /// <summary>
    /// Registra o callback chamado quando o listener de eventos em tempo real para.
    /// </summary>
    public void SetEventListenerStoppedCallback(Action callback)
    {
        _onEventListenerStopped = callback;
    }

    public Task<bool> EnableRealTimeEventsAsync(Action<AttendanceLog> onLivePunch, CancellationToken ct = default)
        => Task.FromResult(EnableRealTimeEvents(onLivePunch));

    public Task StopEventListenerAsync()
    {
        DisableRealTimeEvents();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Invoked by the SDK when a live punch arrives; any exception, including from the callback, is
    /// swallowed so the listener keeps running.
    /// </summary>
    private void OnAttTransactionExHandler(
        string enrollNumber,
        int isInValid,
        int attState,
        int verifyMethod,
        int year,
        int month,
        int day,
        int hour,
        int minute,
        int second,
        int workCode)
    {
        try
        {
            // Updated before parsing, so it records event arrival even when normalization throws.
            LastEventReceivedAt = DateTime.UtcNow;
            var normalizedTime = _deviceTimeNormalizer.NormalizeToUtc(
                year, month, day, hour, minute, second);
            var log = new AttendanceLog
            {
                DeviceIp = _ip,
                DevicePort = _port,
                PersonnelCode = enrollNumber?.Trim() ?? string.Empty,
                PunchTime = normalizedTime,
                PunchType = attState == 1 ? "out" : "in",
                VerifyMode = MapVerifyMode(verifyMethod),
                WorkCode = workCode,
            };

            _onLivePunch?.Invoke(log);
        }
        catch
        {
            // Best effort — falha no processamento do evento não interrompe o listener
        }
    }

    /// <summary>
    /// Obtém informações do dispositivo via COM.
    /// </summary>
    public DeviceStatus? GetDeviceInfo()
    {
        lock (_sessionLock)
        {
            // Returns null when not connected but an "error" status on failure, so callers must
            // handle both.
            if (!IsConnected || _zkem is null) return null;

            try
            {
                var (completed, status) = RunOnStaThread(() =>
                {
                    var firmwareVersion = "";
                    var mac = "";
                    var platform = "";
                    var deviceSerial = "";
                    _zkem.GetFirmwareVersion(_machineNumber, ref firmwareVersion);
                    _zkem.GetDeviceMAC(_machineNumber, ref mac);
                    _zkem.GetPlatform(_machineNumber, ref platform);
                    _zkem.GetSerialNumber(_machineNumber, out deviceSerial);

                    var userCount = 0;
                    _zkem.GetDeviceStatus(_machineNumber, 2, ref userCount);

                    var logCount = 0;
                    _zkem.GetDeviceStatus(_machineNumber, 6, ref logCount);

                    return new DeviceStatus
                    {
                        DeviceIp = _ip,
                        DevicePort = _port,
                        DeviceSerial = deviceSerial,
                        Status = "online",
                        FirmwareVersion = firmwareVersion,
                        UserCount = userCount,
                        LogCount = logCount
                    };
                }, _readTimeoutMs + 2000);

                if (!completed)
                {
                    LastError = $"GetDeviceInfo timeout ({_readTimeoutMs}ms)";
                    LastErrorAt = DateTime.UtcNow;
                    DisposeSessionUnsafe();
                    return new DeviceStatus { DeviceIp = _ip, DevicePort = _port, Status = "error" };
                }

                return status;
            }
            catch
            {
                DisposeSessionUnsafe();
                return new DeviceStatus { DeviceIp = _ip, DevicePort = _port, Status = "error" };
            }
        }
    }

    public Task<DeviceStatus?> GetDeviceInfoAsync(CancellationToken ct = default)
        => Task.FromResult(GetDeviceInfo());

    /// <summary>
    /// Retorna o número de registros no relógio via GetDeviceStatus(6) (LOG_CNT).
    /// -1 se falhar. Executa em thread STA com timeout.
    /// </summary>
    public int GetLogCount()
    {
        lock (_sessionLock)
        {
            if (!IsConnected || _zkem is null) return -1;

            try
            {
                // -1 means either an SDK false result or a failure; a timeout also counts as a
                // read failure, an exception does not.
                var (completed, count) = RunOnStaThread(() =>
                {
                    var logCount = 0;
                    if (!_zkem.GetDeviceStatus(_machineNumber, 6, ref logCount))
                        return -1;
                    return logCount;
                }, _readTimeoutMs + 2000);

                if (!completed)
                {
                    ConsecutiveReadFailures++;
                    LastError = $"GetLogCount timeout ({_readTimeoutMs}ms)";
                    LastErrorAt = DateTime.UtcNow;
                    DisposeSessionUnsafe();
                    return -1;
                }

                return count;
            }
            catch
            {
                DisposeSessionUnsafe();
                return -1;
            }
        }
    }

    public Task<int> GetLogCountAsync(CancellationToken ct = default)
        => Task.FromResult(GetLogCount());

    /// <summary>
    /// Testa se a conexão COM está ativa via GetSerialNumber.
    /// </summary>
    public bool TestConnection()
    {
        lock (_sessionLock)
        {
            if (!IsConnected || _zkem is null) return false;
            try
            {
                var (completed, result) = RunOnStaThread(() =>
                {
                    var serial = "";
                    return _zkem.GetSerialNumber(_machineNumber, out serial);
                }, _readTimeoutMs + 2000);

                if (!completed || !result)
                {
                    LastError = completed ? "TestConnection returned false" : $"TestConnection timeout ({_readTimeoutMs}ms)";
                    LastErrorAt = DateTime.UtcNow;
                    DisposeSessionUnsafe();
                    return false;
                }

                LastConnectionSuccessAt = DateTime.UtcNow;
                return true;
            }
            catch (Exception ex)
            {
                LastError = "TestConnection error: " + ex.Message;
                LastErrorAt = DateTime.UtcNow;
                DisposeSessionUnsafe();
                return false;
            }
        }
    }

    public Task<bool> TestConnectionAsync(CancellationToken ct = default)
        => Task.FromResult(TestConnection());

    /// <summary>
    /// Limpa os registros de log do relógio ponto via SDK.
    /// </summary>
    public bool CleanLogData()
    {
        lock (_sessionLock)
        {
            if (!IsConnected || _zkem is null) return false;

            try
            {
                // Unlike the other calls, a timeout or exception here keeps the session.
                var (completed, result) = RunOnStaThread(() =>
                    _zkem.ClearData(_machineNumber, 1),
                    _readTimeoutMs + 2000);

                if (!completed)
                {
                    LastError = $"CleanData timeout ({_readTimeoutMs}ms)";
                    LastErrorAt = DateTime.UtcNow;
                    return false;
                }

                return result;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastErrorAt = DateTime.UtcNow;
                return false;
            }
        }
    }

    /// <summary>
    /// Descarta a sessão COM atual e zera as falhas de leitura consecutivas.
    /// </summary>
    public void ResetSession()
    {
        lock (_sessionLock)
        {
            DisposeSessionUnsafe();
            ConsecutiveReadFailures = 0;
            // ConsecutiveConnectionFailures deliberadamente NÃO resetado
        }
    }

    /// <summary>
    /// Reabilita o dispositivo via EnableDevice.
    /// </summary>
    public void EnableDevice()
    {
        if (_zkem is not null && _connected)
        {
            try
            {
                _zkem.EnableDevice(_machineNumber, true);
            }
            catch
            {
                // Best effort — falha é aceitável
            }
        }
    }

    public void Dispose()
    {
        lock (_sessionLock)
        {
            DisableRealTimeEvents();
            // The COM object is not released here; it is left to the GC.
            DisposeSessionUnsafe();
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Unlisted codes keep their number, e.g. 4 becomes "mode_4".
    /// </summary>
    private static string MapVerifyMode(int mode) => mode switch
    {
        0 => "password",
        1 => "fingerprint",
        2 => "card",
        3 => "fingerprint_password",
        15 => "face",
        25 => "face_card",
        _ => $"mode_{mode}"
    };
}
