/*
 * Lists Raw, Local, UTC and ConfiguredTimeZone as the choices for handling device time.
 */
namespace ZKTecoSyncService.Protocol;

public enum DeviceTimeMode
{
    Raw,
    Local,
    UTC,
    ConfiguredTimeZone
}
