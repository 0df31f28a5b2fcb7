using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Services;

/// <summary>
/// Real-time punches: registration of the SDK's OnAttTransactionEx event and its teardown.
/// </summary>
public partial class ZKTecoProtocol
{
    /// <summary>
    /// Subscribes to live punches and registers every event type (mask 65535) with the device.
    /// Returns false when not connected, or when RegEvent fails or times out; the handler is then
    /// detached again.
    /// </summary>
    public bool EnableRealTimeEvents(Action<AttendanceLog> onLivePunch)
    {
        lock (_sessionLock)
        {
            if (!IsConnected || _zkem is null) return false;

            var zkem = _zkem;
            _onLivePunch = onLivePunch;
            // Detaching first keeps a repeated registration from attaching the handler twice.
            zkem.OnAttTransactionEx -= OnAttTransactionExHandler;
            zkem.OnAttTransactionEx += OnAttTransactionExHandler;

            string? failure = null;
            try
            {
                var (completed, registered) = RunOnStaThread(() => zkem.RegEvent(_machineNumber, 65535), _readTimeoutMs);
                if (!completed) failure = $"RegEvent timeout ({_readTimeoutMs}ms)";
                else if (!registered) failure = "RegEvent returned false";
            }
            catch (Exception ex)
            {
                failure = "RegEvent error: " + ex.Message;
            }

            _eventListenerActive = failure is null;
            if (_eventListenerActive)
            {
                _logger?.LogEvent(_ip, _port, "RegEvent(65535) registered — real-time events enabled");
            }
            else
            {
                zkem.OnAttTransactionEx -= OnAttTransactionExHandler;
                _logger?.LogError(_ip, _port, failure!);
            }
            return _eventListenerActive;
        }
    }

    /// <summary>
    /// Detaches the live punch handler and clears the callback. When a running listener ends this
    /// way, the callback given to SetEventListenerStoppedCallback is told.
    /// </summary>
    public void DisableRealTimeEvents()
    {
        lock (_sessionLock)
        {
            var wasRunning = _eventListenerActive;
            if (_zkem is not null)
                _zkem.OnAttTransactionEx -= OnAttTransactionExHandler;
            _eventListenerActive = false;
            _onLivePunch = null;

            if (wasRunning)
            {
                _logger?.LogEvent(_ip, _port, "Real-time event listener stopped");
                _onEventListenerStopped?.Invoke();
            }
        }
    }
}
