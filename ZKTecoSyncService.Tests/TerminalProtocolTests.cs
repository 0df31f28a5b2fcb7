using System.Net;
using TerminalStandIn;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Protocol;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// The terminal side: the --test tool over ZKTecoClient, and ZKTecoProtocol over the SDK stand-in,
/// each against the terminal stand-in on a free port.
/// </summary>
public class TerminalProtocolTests : IDisposable
{
    /// <summary>
    /// Two check-ins (state 0) and one check-out (state 1). Only the second record sets Verify: 15,
    /// which the protocol test expects as "face"; the other two, left at their default, are
    /// expected as "fingerprint".
    /// </summary>
    private static readonly Punch[] StoredPunches =
    [
        new(1001, new DateTime(2026, 12, 1, 8, 0, 5), 0),
        new(1002, new DateTime(2026, 12, 1, 8, 2, 40), 0, Verify: 15),
        new(1001, new DateTime(2026, 12, 1, 17, 1, 12), 1),
    ];

    /// <summary>
    /// Port 0 lets the system pick a free port, which the tests read back from _terminal.Port.
    /// </summary>
    private readonly Terminal _terminal = new(IPAddress.Loopback, 0, 0, StoredPunches);

    public TerminalProtocolTests() => _terminal.Start();

    public void Dispose() => _terminal.Dispose();

    /// <summary>
    /// Console.SetOut is process-wide, so the old writer is restored in finally even when Main
    /// throws.
    /// </summary>
    private static async Task<string> RunTestToolAsync(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { await Program.Main(["--test", .. args]); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    [Fact]
    public async Task TestTool_PrintsEveryStoredRecord()
    {
        var output = await RunTestToolAsync("127.0.0.1", _terminal.Port.ToString());

        Assert.Contains("Log Count: 3", output);
        Assert.Contains("Records fetched: 3", output);
        // Device times are read as local time and printed in UTC; the last record is the one a
        // 20-byte stride dropped.
        foreach (var p in StoredPunches)
            Assert.Contains($"{p.Pin,-10} {p.Time.ToUniversalTime():yyyy-MM-dd HH:mm:ss}  {(p.State == 1 ? "out" : "in ")}", output);
    }

    [Fact]
    public async Task TestTool_WrongCommKey_StopsAtConnect()
    {
        // This terminal is built with 123 as its third argument, and the tool is given "124", so
        // the key does not match.
        using var locked = new Terminal(IPAddress.Loopback, 0, 123, StoredPunches);
        locked.Start();

        var output = await RunTestToolAsync("127.0.0.1", locked.Port.ToString(), "124");

        // Other tests print in parallel, so only whole lines are matched.
        Assert.Contains("Error: CONNECT rejected", output);
        // "[2/6]" is the tool's next step header, so its absence shows the run ended at connect.
        Assert.DoesNotContain("[2/6]", output);
    }

    [Fact]
    public void Packet_CutShortOfItsStatedLength_ParsesAsNull()
    {
        var packet = ZKTecoPacket.Build(ZKTecoPacket.CMD_READ_LOG, new byte[20]);

        Assert.NotNull(ZKTecoPacket.Parse(packet));
        // The first 30 bytes stop short of the length the header states, so Parse returns null
        // rather than reading past the end.
        Assert.Null(ZKTecoPacket.Parse(packet[..30]));
    }

    [Fact]
    public void Protocol_ReadsAllStoredPunches()
    {
        using var protocol = new ZKTecoProtocol("127.0.0.1", _terminal.Port);
        Assert.True(protocol.Connect());

        var logs = protocol.ReadAllLogs();

        Assert.Equal(["1001", "1002", "1001"], logs.Select(l => l.PersonnelCode));
        Assert.Equal(["in", "in", "out"], logs.Select(l => l.PunchType));
        Assert.Equal(["fingerprint", "face", "fingerprint"], logs.Select(l => l.VerifyMode));
        // Device times are compared in UTC, the same conversion the test tool applies.
        Assert.Equal(StoredPunches.Select(p => p.Time.ToUniversalTime()), logs.Select(l => l.PunchTime));
    }

    [Fact]
    public void Protocol_PassesLivePunchToCallback()
    {
        using var protocol = new ZKTecoProtocol("127.0.0.1", _terminal.Port);
        Assert.True(protocol.Connect());
        var received = new TaskCompletionSource<AttendanceLog>();

        // TrySetResult keeps any later punch from throwing on a task that is already completed.
        Assert.True(protocol.EnableRealTimeEvents(log => received.TrySetResult(log)));
        var punch = _terminal.Punch(2002, 1);

        // The bounded wait makes a missing event fail the test instead of hanging it.
        Assert.True(received.Task.Wait(5000), "no live punch reached the callback");
        Assert.Equal("2002", received.Task.Result.PersonnelCode);
        Assert.Equal("out", received.Task.Result.PunchType);
        Assert.Equal(punch.Time.ToUniversalTime(), received.Task.Result.PunchTime);
        Assert.True(protocol.IsEventListenerRunning);
    }

    [Fact]
    public void Protocol_LiveAndStoredReadsOfAPunch_AgreeOnItsType()
    {
        using var protocol = new ZKTecoProtocol("127.0.0.1", _terminal.Port);
        Assert.True(protocol.Connect());
        var received = new TaskCompletionSource<AttendanceLog>();
        Assert.True(protocol.EnableRealTimeEvents(log => received.TrySetResult(log)));

        // State 4 is an overtime check-in.
        _terminal.Punch(2004, 4);
        Assert.True(received.Task.Wait(5000), "no live punch reached the callback");
        // The live punch is stored after the three seeded records, so Last() is its stored copy.
        var stored = protocol.ReadAllLogs().Last();

        Assert.Equal(("2004", "in"), (stored.PersonnelCode, stored.PunchType));
        Assert.Equal(stored.PunchType, received.Task.Result.PunchType);
    }

    [Fact]
    public void Protocol_Disconnect_StopsListenerAndTellsOnce()
    {
        using var protocol = new ZKTecoProtocol("127.0.0.1", _terminal.Port);
        // Without a connection, registration returns false before any handler is attached.
        Assert.False(protocol.EnableRealTimeEvents(_ => { }), "registered without a connection");
        Assert.True(protocol.Connect());
        var stops = 0;
        var punches = 0;
        protocol.SetEventListenerStoppedCallback(() => stops++);
        Assert.True(protocol.EnableRealTimeEvents(_ => punches++));

        protocol.Disconnect();
        // Both teardown calls run, yet the count below must stay at one. DisableRealTimeEvents
        // notifies only when _eventListenerActive was still true.
        protocol.DisableRealTimeEvents();
        _terminal.Punch(2003, 0);
        // The pause gives a stray event time to reach the callback before the counts are checked.
        Thread.Sleep(300);

        Assert.Equal(1, stops);
        Assert.Equal(0, punches);
        Assert.False(protocol.IsEventListenerRunning);
    }
}
