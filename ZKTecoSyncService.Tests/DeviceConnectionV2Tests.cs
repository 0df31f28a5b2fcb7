/*
 * Models a two-tier hand-off for attendance events: a bounded primary channel of 10,000, a bounded
 * overflow channel of 1,000, and a drop counter once both are full. CreateCallback builds that
 * hand-off over a pair of channels and a shared CallbackCounters, raising exactly one counter per
 * event. The tests prefill the channels to force each branch. Other tests cover drain loops that
 * empty the overflow channel on cancellation or completion, and a non-blocking SemaphoreSlim used
 * as a read lock. The remaining tests check channel capacities and counter arithmetic.
 */
using ZKTecoSyncService.Models;
using System.Diagnostics;
using System.Threading.Channels;

namespace ZKTecoSyncService.Tests;

public class DeviceConnectionV2Tests : IDisposable
{
    /// <summary>
    /// Logs differ only by personnel code and the current UTC time. Channels do not deduplicate, so
    /// repeated codes still each take a slot.
    /// </summary>
    private static AttendanceLog CreateLog(string code = "1001") => new()
    {
        DeviceIp = "192.168.1.1",
        DevicePort = 4370,
        PersonnelCode = code,
        PunchTime = DateTime.UtcNow,
        PunchType = "in",
        VerifyMode = "fingerprint",
        WorkCode = 0
    };

    /// <summary>
    /// FullMode Wait affects only WriteAsync. TryWrite on a full bounded channel returns false at
    /// once, which is what keeps the callback synchronous.
    /// </summary>
    private static Channel<AttendanceLog> CreatePrimary() =>
        Channel.CreateBounded<AttendanceLog>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });

    private static Channel<AttendanceLog> CreateOverflow() =>
        Channel.CreateBounded<AttendanceLog>(new BoundedChannelOptions(1_000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });

    /// <summary>
    /// These are public fields so they can be passed by ref to Interlocked.
    /// </summary>
    private class CallbackCounters
    {
        public long PrimaryWriteCount;
        public long OverflowEnqueued;
        public long OverflowDropped;
    }

    private static Action<AttendanceLog> CreateCallback(
        Channel<AttendanceLog> primary,
        Channel<AttendanceLog> overflow,
        CallbackCounters c)
    {
        // Overflow is tried only after primary refuses, and a drop is counted only after both
        // refuse. Nothing blocks, so events are lost rather than stalling the caller.
        return log =>
        {
            if (primary.Writer.TryWrite(log))
            {
                Interlocked.Increment(ref c.PrimaryWriteCount);
            }
            else if (overflow.Writer.TryWrite(log))
            {
                Interlocked.Increment(ref c.OverflowEnqueued);
            }
            else
            {
                Interlocked.Increment(ref c.OverflowDropped);
            }
        };
    }

    public void Dispose() { }

    [Fact]
    public void PrimaryFull_OverflowAcceptsEvent()
    {
        var primary = CreatePrimary();
        var overflow = CreateOverflow();
        var counters = new CallbackCounters();

        // Filling primary to its 10,000 capacity forces the next event onto the overflow branch.
        for (int i = 0; i < 10_000; i++)
            Assert.True(primary.Writer.TryWrite(CreateLog($"A{i}")));

        var callback = CreateCallback(primary, overflow, counters);
        callback(CreateLog("B1"));

        Assert.Equal(0, Interlocked.Read(ref counters.PrimaryWriteCount));
        Assert.Equal(1, Interlocked.Read(ref counters.OverflowEnqueued));
        Assert.Equal(0, Interlocked.Read(ref counters.OverflowDropped));

        // Reading the event back shows the log itself reached overflow, not just a counter.
        Assert.True(overflow.Reader.TryRead(out var drained));
        Assert.Equal("B1", drained!.PersonnelCode);
    }

    [Fact]
    public void BothQueuesFull_NonBlockingRejection()
    {
        var primary = CreatePrimary();
        var overflow = CreateOverflow();
        var counters = new CallbackCounters();

        for (int i = 0; i < 10_000; i++) Assert.True(primary.Writer.TryWrite(CreateLog($"P{i}")));
        for (int i = 0; i < 1_000; i++) Assert.True(overflow.Writer.TryWrite(CreateLog($"O{i}")));

        var callback = CreateCallback(primary, overflow, counters);
        // With 10,000 and 1,000 slots taken, both events fall through to the drop branch: 0
        // primary, 0 overflow, 2 dropped.
        callback(CreateLog("D1"));
        callback(CreateLog("D2"));

        Assert.Equal(0, Interlocked.Read(ref counters.PrimaryWriteCount));
        Assert.Equal(0, Interlocked.Read(ref counters.OverflowEnqueued));
        Assert.Equal(2, Interlocked.Read(ref counters.OverflowDropped));
    }

    [Fact]
    public void BothQueuesFull_TryWriteReturnsImmediately()
    {
        var primary = CreatePrimary();
        var overflow = CreateOverflow();

        for (int i = 0; i < 10_000; i++) primary.Writer.TryWrite(CreateLog($"P{i}"));
        for (int i = 0; i < 1_000; i++) overflow.Writer.TryWrite(CreateLog($"O{i}"));

        // The 100 ms bound only separates an immediate refusal from a blocking wait.
        var sw = Stopwatch.StartNew();
        bool pw = primary.Writer.TryWrite(CreateLog("X"));
        bool ow = overflow.Writer.TryWrite(CreateLog("Y"));
        sw.Stop();

        Assert.False(pw);
        Assert.False(ow);
        Assert.True(sw.ElapsedMilliseconds < 100);
    }

    [Fact]
    public async Task DrainTask_ExitsOnCancellation()
    {
        var overflow = CreateOverflow();
        using var cts = new CancellationTokenSource();

        var drained = 0L;
        // The token passed to Task.Run prevents the start only if cancellation comes first. Here
        // the cancel comes 100 ms later, after the loop is waiting.
        var drainTask = Task.Run(async () =>
        {
            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation surfaces here as OperationCanceledException, and the catch
                    // turns it into a clean exit rather than a faulted task.
                    await overflow.Reader.WaitToReadAsync(cts.Token);
                    while (overflow.Reader.TryRead(out _))
                        Interlocked.Increment(ref drained);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, cts.Token);

        overflow.Writer.TryWrite(CreateLog("C1"));
        await Task.Delay(100);
        cts.Cancel();

        // The 2,000 ms delay acts as a timeout: Assert.Same fails if the drain task had not
        // finished first.
        var completed = await Task.WhenAny(drainTask, Task.Delay(2_000));
        Assert.Same(drainTask, completed);
        Assert.False(drainTask.IsFaulted);
    }

    [Fact]
    public async Task DrainTask_DrainsPendingItemsBeforeExit()
    {
        var overflow = CreateOverflow();
        using var cts = new CancellationTokenSource();

        for (int i = 0; i < 5; i++) overflow.Writer.TryWrite(CreateLog($"D{i}"));
        // Completing the writer lets ReadAllAsync end after the five buffered items. Without it
        // the loop would wait forever, because the token is never cancelled.
        overflow.Writer.TryComplete();

        var drained = new System.Collections.Concurrent.ConcurrentBag<AttendanceLog>();
        await foreach (var item in overflow.Reader.ReadAllAsync(cts.Token))
            drained.Add(item);

        Assert.Equal(5, drained.Count);
    }

    [Fact]
    public void DeviceReadLock_SecondWaitReturnsFalse()
    {
        using var semaphore = new SemaphoreSlim(1, 1);

        // Wait(0) takes the lock without blocking, so a second caller is turned away instead of
        // queued.
        Assert.True(semaphore.Wait(0));
        Assert.False(semaphore.Wait(0));
        semaphore.Release();
        Assert.True(semaphore.Wait(0));
        // Each Release follows a successful Wait. A Release beyond the maximum of 1 throws
        // SemaphoreFullException.
        semaphore.Release();
    }

    [Fact]
    public async Task DeviceReadLock_ReleasesInFinally_EvenOnException()
    {
        using var readLock = new SemaphoreSlim(1, 1);

        await Task.Run(() =>
        {
            Assert.True(readLock.Wait(0));
            try
            {
                // The exception is swallowed inside the try, so the finally block is the only path
                // that releases the lock.
                try { throw new InvalidOperationException("test"); }
                catch { }
            }
            finally
            {
                readLock.Release();
            }
        });

        Assert.True(readLock.Wait(0));
        readLock.Release();
    }

    [Fact]
    public void CallbackLambda_IsSynchronous_NoAwait()
    {
        var primary = CreatePrimary();
        var overflow = CreateOverflow();
        var counters = new CallbackCounters();
        var callback = CreateCallback(primary, overflow, counters);

        var sw = Stopwatch.StartNew();
        // Exactly 10,000 events fit the empty primary channel, so all take the first branch and
        // none overflow.
        for (int i = 0; i < 10_000; i++) callback(CreateLog($"S{i}"));
        sw.Stop();

        Assert.Equal(10_000, Interlocked.Read(ref counters.PrimaryWriteCount));
        Assert.Equal(0, Interlocked.Read(ref counters.OverflowEnqueued));
        Assert.Equal(0, Interlocked.Read(ref counters.OverflowDropped));
        Assert.True(sw.ElapsedMilliseconds < 1_000);
    }

    [Fact]
    public void Callback_OverflowPath_WorksEndToEnd()
    {
        var primary = CreatePrimary();
        var overflow = CreateOverflow();
        var counters = new CallbackCounters();

        for (int i = 0; i < 10_000; i++) primary.Writer.TryWrite(CreateLog($"P{i}"));

        var callback = CreateCallback(primary, overflow, counters);
        // Five events on a full primary all go to overflow, far below its 1,000 capacity, and are
        // then read back synchronously.
        for (int i = 0; i < 5; i++) callback(CreateLog($"O{i}"));

        Assert.Equal(0, Interlocked.Read(ref counters.PrimaryWriteCount));
        Assert.Equal(5, Interlocked.Read(ref counters.OverflowEnqueued));
        Assert.Equal(0, Interlocked.Read(ref counters.OverflowDropped));

        var drainList = new List<AttendanceLog>();
        while (overflow.Reader.TryRead(out var item))
            drainList.Add(item);

        Assert.Equal(5, drainList.Count);
    }

    [Fact]
    public void OverflowChannel_CapacityIsExactly1000()
    {
        var overflow = CreateOverflow();
        int count = 0;
        // Writes until the first refusal, so the count equals the channel's capacity.
        while (overflow.Writer.TryWrite(CreateLog($"C{count}")))
            count++;
        Assert.Equal(1000, count);
    }

    [Fact]
    public void PrimaryChannel_CapacityIsExactly10000()
    {
        var primary = CreatePrimary();
        int count = 0;
        while (primary.Writer.TryWrite(CreateLog($"C{count}")))
            count++;
        Assert.Equal(10_000, count);
    }

    [Fact]
    public void InterlockedCounters_AreThreadSafe()
    {
        var counter = 0L;
        // 100 tasks × 1,000 increments gives 100,000; Interlocked keeps concurrent increments from
        // being lost.
        var tasks = Enumerable.Range(0, 100).Select(_ => Task.Run(() =>
        {
            for (int i = 0; i < 1000; i++) Interlocked.Increment(ref counter);
        })).ToArray();
        Task.WaitAll(tasks);
        Assert.Equal(100_000, Interlocked.Read(ref counter));
    }

    [Fact]
    public void OverflowDroppedCounter_AccumulatesCorrectly()
    {
        var primary = CreatePrimary();
        var overflow = CreateOverflow();
        var counters = new CallbackCounters();

        for (int i = 0; i < 10_000; i++) primary.Writer.TryWrite(CreateLog($"P{i}"));
        for (int i = 0; i < 1_000; i++) overflow.Writer.TryWrite(CreateLog($"O{i}"));

        var callback = CreateCallback(primary, overflow, counters);
        // The drop counter has no cap: each of the 100 events that meets both full channels adds
        // one.
        for (int i = 0; i < 100; i++) callback(CreateLog($"D{i}"));

        Assert.Equal(100, Interlocked.Read(ref counters.OverflowDropped));
    }

    [Fact]
    public async Task ChannelCompletion_UnblocksDrainLoop()
    {
        var overflow = CreateOverflow();
        using var cts = new CancellationTokenSource();
        var drainCompleted = false;

        // No token is passed here, so the delegate always runs. Cancelled before it starts, it
        // skips the loop and sets the flag at once; otherwise WaitToReadAsync throws and the catch
        // breaks out.
        var drainTask = Task.Run(async () =>
        {
            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    await overflow.Reader.WaitToReadAsync(cts.Token);
                    while (overflow.Reader.TryRead(out _)) { }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            drainCompleted = true;
        });

        cts.Cancel();
        // The WhenAny result is not checked; the flag assertion is what fails if the loop did not
        // exit within 2,000 ms.
        await Task.WhenAny(drainTask, Task.Delay(2_000));
        Assert.True(drainCompleted);
    }
}
