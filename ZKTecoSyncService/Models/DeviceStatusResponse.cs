namespace ZKTecoSyncService.Models;

/// <summary>
/// Backend response listing the configured devices, including comm_key when
/// the ZKTeco device has a password set.
/// </summary>
public class DeviceStatusResponse
{
    [Newtonsoft.Json.JsonProperty("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("devices")]
    public List<DeviceConfig> Devices { get; set; } = new();
}
