/*
 * Checks that heartbeat-style JSON keeps the dead_letter_count and stale_buffer_count fields,
 * including when they are zero. Each test fills a DeviceStatus and copies chosen fields into an
 * anonymous object with snake_case member names. It serializes that object with Newtonsoft.Json
 * and reads it back as a dictionary, so field presence and values can be checked by key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Tests;

public class HeartbeatPayloadTests
{
    [Fact]
    public void HeartbeatPayload_IncludesDeadLetterCount()
    {
        // Arrange
        var status = new DeviceStatus
        {
            DeviceIp = "192.168.1.1",
            DevicePort = 4370,
            DeadLetterCount = 42,
            StaleBufferCount = 7,
            BufferCount = 100,
            DroppedRecords = 3
        };

        var payload = new
        {
            device_ip = status.DeviceIp,
            device_port = status.DevicePort,
            buffer_count = status.BufferCount,
            dropped_records = status.DroppedRecords,
            dead_letter_count = status.DeadLetterCount,
            stale_buffer_count = status.StaleBufferCount
        };

        // Act
        var json = JsonConvert.SerializeObject(payload);
        // With object as the value type, Newtonsoft.Json reads JSON integers back as Int64, so the
        // assertions compare against long literals; a boxed int 42 would not equal a boxed 42L.
        var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(json)!;

        // Assert
        Assert.True(result.ContainsKey("dead_letter_count"), "dead_letter_count missing from payload");
        Assert.True(result.ContainsKey("stale_buffer_count"), "stale_buffer_count missing from payload");
        Assert.Equal(42L, result["dead_letter_count"]);
        Assert.Equal(7L, result["stale_buffer_count"]);
    }

    [Fact]
    public void HeartbeatPayload_ZeroValues_Included()
    {
        // Arrange
        var status = new DeviceStatus
        {
            DeviceIp = "192.168.1.1",
            DevicePort = 4370,
            DeadLetterCount = 0,
            StaleBufferCount = 0
        };

        var payload = new
        {
            device_ip = status.DeviceIp,
            device_port = status.DevicePort,
            dead_letter_count = status.DeadLetterCount,
            stale_buffer_count = status.StaleBufferCount
        };

        // Act
        var json = JsonConvert.SerializeObject(payload);
        // A missing key would make the indexer throw KeyNotFoundException, so these lookups also
        // prove that zero-valued fields were written under default serializer settings.
        var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(json)!;

        // Assert — zero is valid, not omitted
        Assert.Equal(0L, result["dead_letter_count"]);
        Assert.Equal(0L, result["stale_buffer_count"]);
    }
}
