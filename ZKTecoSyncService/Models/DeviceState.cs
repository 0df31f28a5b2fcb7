/*
 * Names the connection states a device can be in, from Disconnected through Faulted.
 */
namespace ZKTecoSyncService.Models;

public enum DeviceState
{
    Disconnected,
    Connecting,
    CatchingUp,
    EventsEnabled,
    Live,
    Reconnecting,
    Faulted
}
