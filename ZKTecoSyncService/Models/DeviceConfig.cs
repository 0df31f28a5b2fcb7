/*
 * Holds one device entry that Newtonsoft.Json maps from snake_case keys such as comm_key. Port
 * stays 4370 when the JSON omits that key.
 */
using Newtonsoft.Json;

namespace ZKTecoSyncService.Models;

public class DeviceConfig
{
    /// <summary>Primary key — unique per device.</summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("ip")]
    public string Ip { get; set; } = string.Empty;

    [JsonProperty("port")]
    public int Port { get; set; } = 4370;

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("model")]
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Null when comm_key is absent or explicitly null.
    /// </summary>
    [JsonProperty("comm_key")]
    public int? CommKey { get; set; }
}
