namespace ZKTecoSyncService.Models;

/// <summary>
/// Device connection state machine.
/// Encapsulates transitions from Disconnected -> Connecting -> CatchingUp -> Live.
/// Prevents the scattered null/flag checks throughout the polling loop.
/// </summary>
public class DeviceStateMachine
{
    /// <summary>
    /// Identity is kept only for the caller's information; transition messages do not include it.
    /// </summary>
    private readonly string _deviceIp;
    private readonly int _devicePort;
    private readonly Action<string> _logTransition;
    private DateTime _lastTransitionUtc = DateTime.UtcNow;

    public DeviceState CurrentState => _currentState;
    public DateTime LastTransitionUtc => _lastTransitionUtc;
    public TimeSpan TimeInCurrentState => DateTime.UtcNow - _lastTransitionUtc;

    /// <summary>
    /// The enum default is the first declared DeviceState member until the first transition.
    /// </summary>
    private DeviceState _currentState;

    /// <summary>
    /// The callback runs synchronously on every real state change, on the caller's thread.
    /// </summary>
    public DeviceStateMachine(string deviceIp, int devicePort, Action<string> logTransition)
    {
        _deviceIp = deviceIp;
        _devicePort = devicePort;
        _logTransition = logTransition;
    }

    /// <summary>
    /// There is no check on which transitions are allowed, so any state can move to any other
    /// state.
    /// </summary>
    public void TransitionTo(DeviceState newState, string reason = "")
    {
        // Re-entering the current state is a no-op, so the timer keeps running and nothing is
        // logged.
        if (_currentState == newState) return;

        var oldState = _currentState;
        var timeInState = TimeInCurrentState;
        _currentState = newState;
        _lastTransitionUtc = DateTime.UtcNow;

        // The duration is measured before the timestamp is reset, so it covers the state being
        // left.
        var msg = $"[STATE] {oldState} → {newState} (spent {timeInState.TotalSeconds:F1}s in {oldState})";
        if (!string.IsNullOrEmpty(reason))
            msg += $" reason={reason}";

        _logTransition(msg);
    }

    /// <summary>Logs can be read only while the device is live.</summary>
    public bool CanReadLogs => _currentState == DeviceState.Live;

    /// <summary>Is connected (live or events enabled)?</summary>
    public bool IsConnected => _currentState is DeviceState.Live or DeviceState.EventsEnabled;

    /// <summary>Is offline or retrying?</summary>
    public bool IsDisconnected => _currentState is DeviceState.Disconnected or DeviceState.Reconnecting;
}
