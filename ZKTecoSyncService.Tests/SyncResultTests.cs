/*
 * Checks SyncResult's acknowledgement rule and its transient flag. IsValidAck must hold only when
 * Success and Ack are both true, checked over all four combinations. IsTransient starts true on a
 * new instance and stays false once it is set to false.
 */
using ZKTecoSyncService.Models;
using Xunit;

namespace ZKTecoSyncService.Tests;

public class SyncResultTests
{
    [Fact]
    public void IsValidAck_RequiresBothSuccessAndAck()
    {
        var r = new SyncResult { Success = true, Ack = true };
        Assert.True(r.IsValidAck);

        r = new SyncResult { Success = true, Ack = false };
        Assert.False(r.IsValidAck);

        r = new SyncResult { Success = false, Ack = true };
        Assert.False(r.IsValidAck);

        r = new SyncResult { Success = false, Ack = false };
        Assert.False(r.IsValidAck);
    }

    [Fact]
    public void IsTransient_DefaultsToTrue()
    {
        var r = new SyncResult();
        Assert.True(r.IsTransient);
    }

    [Fact]
    public void IsTransient_CanBeSetToFalse()
    {
        var r = new SyncResult { IsTransient = false };
        Assert.False(r.IsTransient);
    }
}
