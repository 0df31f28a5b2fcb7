/*
 * Exercises DeviceTimeNormalizer.NormalizeToUtc, which takes a mode string plus separate year,
 * month, day, hour, minute and second values and returns a DateTime. Each test builds a fresh
 * normalizer with a null second argument and no logger, so no logging setup is needed. It then
 * checks the result's Kind and, where the mode fixes them, the clock fields.
 */
using Microsoft.Extensions.Logging;
using Xunit;
using ZKTecoSyncService.Protocol;

namespace ZKTecoSyncService.Tests;

public class DeviceTimeNormalizerTests
{
    [Fact]
    public void RawMode_ReturnsUtcKind()
    {
        var normalizer = new DeviceTimeNormalizer("Raw", null, logger: null);

        var result = normalizer.NormalizeToUtc(2026, 9, 13, 14, 30, 0);

        Assert.Equal(DateTimeKind.Utc, result.Kind);
        Assert.Equal(2026, result.Year);
        Assert.Equal(9, result.Month);
        Assert.Equal(13, result.Day);
        Assert.Equal(14, result.Hour);
        Assert.Equal(30, result.Minute);
    }

    [Fact]
    public void RawMode_DoesNotShiftTime()
    {
        var normalizer = new DeviceTimeNormalizer("Raw", null, logger: null);

        // With 10:15:30 passed in, Raw mode must give back 10:15:30 exactly; seconds are checked
        // here, which the previous test leaves out.
        var result = normalizer.NormalizeToUtc(2026, 9, 13, 10, 15, 30);

        Assert.Equal(10, result.Hour);
        Assert.Equal(15, result.Minute);
        Assert.Equal(30, result.Second);
    }

    [Fact]
    public void UTCMode_ReturnsUtcKind()
    {
        var normalizer = new DeviceTimeNormalizer("UTC", null, logger: null);

        var result = normalizer.NormalizeToUtc(2026, 9, 13, 14, 30, 0);

        Assert.Equal(DateTimeKind.Utc, result.Kind);
        Assert.Equal(14, result.Hour);
    }

    [Fact]
    public void LocalMode_ConvertsToUtc()
    {
        var normalizer = new DeviceTimeNormalizer("Local", null, logger: null);

        var result = normalizer.NormalizeToUtc(2026, 9, 13, 14, 30, 0);

        // Only Kind is checked, so the test passes whatever offset the host machine's time zone
        // has.
        Assert.Equal(DateTimeKind.Utc, result.Kind);
    }

    [Fact]
    public void InvalidMode_FallsBackToLocal()
    {
        // An unrecognised mode string must not throw in the constructor or in the call; the
        // assertion only requires a Utc-kind result.
        var normalizer = new DeviceTimeNormalizer("InvalidMode", null, logger: null);

        var result = normalizer.NormalizeToUtc(2026, 9, 13, 14, 30, 0);

        Assert.Equal(DateTimeKind.Utc, result.Kind);
    }

    [Fact]
    public void FarFutureTimestamp_DoesNotThrow()
    {
        var normalizer = new DeviceTimeNormalizer("Raw", null, logger: null);

        // xUnit fails a test on any exception, so reaching the assertions is itself the no-throw
        // check; the year must also come through unchanged.
        var result = normalizer.NormalizeToUtc(2033, 12, 3, 11, 11, 9);

        Assert.Equal(2033, result.Year);
        Assert.Equal(DateTimeKind.Utc, result.Kind);
    }

    [Fact]
    public void FarPastTimestamp_DoesNotThrow()
    {
        var normalizer = new DeviceTimeNormalizer("Raw", null, logger: null);

        var result = normalizer.NormalizeToUtc(2020, 1, 1, 0, 0, 0);

        Assert.Equal(2020, result.Year);
        Assert.Equal(DateTimeKind.Utc, result.Kind);
    }
}
