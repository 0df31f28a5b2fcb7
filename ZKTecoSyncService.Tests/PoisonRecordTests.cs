/*
 * Tests how OfflineBufferService handles poison records, using a throwaway SQLite file for each
 * test instance. Each test seeds buffered_punches through raw SQL, so rows whose punch_time text
 * cannot be parsed can exist. It then calls GetPendingLogs and checks the returned valid rows, the
 * poison count, and the table state read back through separate count queries. The expected
 * contract is that valid rows move from PENDING to SENDING and malformed rows land in
 * dead_letter_punches and leave the pending pool, with neither kind blocking the other. Some tests
 * chain ResetStuckSending or MarkAsSent to show those paths still work alongside quarantine.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Xunit;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Services;

namespace ZKTecoSyncService.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own database file and buffer,
/// and Dispose tears them down afterwards.
/// </summary>
public class PoisonRecordTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps tests that run in parallel from sharing a file.
    /// </summary>
    private readonly string _testDb;
    private readonly OfflineBufferService _buffer;

    public PoisonRecordTests()
    {
        _testDb = Path.Combine(Path.GetTempPath(), $"test_poison_{Guid.NewGuid():N}.db");
        // Built before any InsertRaw call, because the raw inserts and count queries need
        // buffered_punches and dead_letter_punches to already exist in this file. No logger is
        // passed.
        _buffer = new OfflineBufferService(_testDb, 50000, (ILogger<OfflineBufferService>?)null);
    }

    public void Dispose()
    {
        // Failures are swallowed so that a bad dispose neither skips the pool clearing and file
        // delete below nor replaces the test's own outcome.
        try { _buffer.Dispose(); } catch { }
        // Pooled connections would keep the file open and its delete failing.
        SqliteConnection.ClearAllPools();
        try { if (File.Exists(_testDb)) File.Delete(_testDb); } catch { }
    }

    private void InsertRaw(string personnelCode, string punchTime, string status = "PENDING", int priority = 0)
    {
        using var conn = new SqliteConnection($"Data Source={_testDb}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The UTC ISO form with milliseconds and Z matches the shape of the valid punch times used
        // in the tests.
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        cmd.CommandText = @"
            INSERT INTO buffered_punches
            (device_ip, device_port, personnel_code, punch_time, punch_type,
             verify_mode, work_code, status, attempt_count, first_seen_at, created_at, updated_at, priority)
            VALUES ('192.168.1.1', 4370, $pin, $time, 'in', 'fingerprint', 0, $status, 0, $now, $now, $now, $priority)";
        cmd.Parameters.AddWithValue("$pin", personnelCode);
        cmd.Parameters.AddWithValue("$time", punchTime);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$now", now);
        cmd.Parameters.AddWithValue("$priority", priority);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens its own connection, so it reads what the service has written rather than any state
    /// held inside it.
    /// </summary>
    private int CountByStatus(string status)
    {
        using var conn = new SqliteConnection($"Data Source={_testDb}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM buffered_punches WHERE status = $s";
        cmd.Parameters.AddWithValue("$s", status);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Counts every quarantined row regardless of device, which is how tests catch duplicates
    /// across repeated calls.
    /// </summary>
    private int DeadLetterCount()
    {
        using var conn = new SqliteConnection($"Data Source={_testDb}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dead_letter_punches";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// OFFSET picks the index-th dead letter in id order. Index 0 is the first quarantined row.
    /// </summary>
    private string? GetDeadLetterTime(int index = 0)
    {
        using var conn = new SqliteConnection($"Data Source={_testDb}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT punch_time FROM dead_letter_punches ORDER BY id LIMIT 1 OFFSET $idx";
        cmd.Parameters.AddWithValue("$idx", index);
        var result = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row exists at that offset, and the method then returns
        // null.
        return result?.ToString();
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 1: FULL BATCH — ALL VALID, ALL UPLOADED
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void A_FullBatchValid_AllBecomeSending()
    {
        for (int i = 0; i < 5; i++)
            InsertRaw($"P{i:000}", "2026-09-14T10:00:00.000Z");

        // The limit of 200 is well above the row count, so every pending row for this device is
        // considered in one call.
        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(5, batch.Count);
        Assert.Equal(0, poison);
        Assert.Equal(0, CountByStatus("PENDING"));
        Assert.Equal(5, CountByStatus("SENDING"));
        Assert.Equal(0, DeadLetterCount());
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 2: ONE POISON AT START, 3 VALID FOLLOW
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void B_PoisonAtStart_ValidStillProcessed()
    {
        // A poison row first in line must not stop the rows queued behind it.
        InsertRaw("POISON", "NOT_A_DATE");
        for (int i = 0; i < 3; i++)
            InsertRaw($"P{i:000}", "2026-09-14T10:00:00.000Z");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(3, batch.Count);
        Assert.Equal(1, poison);
        Assert.Equal(0, CountByStatus("PENDING"));
        Assert.Equal(3, CountByStatus("SENDING"));
        Assert.Equal(1, DeadLetterCount());
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 3: POISON IN MIDDLE — VALID BOTH BEFORE AND AFTER
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void C_PoisonInMiddle_AllValidBeforeAndAfter()
    {
        for (int i = 0; i < 2; i++)
            InsertRaw($"P{i:000}", "2026-09-14T10:00:00.000Z");
        // Quarantine has to continue past the bad row: two valid rows before it and two after give
        // 4 in the batch.
        InsertRaw("POISON", "NOT_A_DATE");
        for (int i = 2; i < 4; i++)
            InsertRaw($"P{i:000}", "2026-09-14T10:00:00.000Z");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(4, batch.Count);
        Assert.Equal(1, poison);
        Assert.Equal(4, CountByStatus("SENDING"));
        Assert.Equal(1, DeadLetterCount());

        // The dead letter keeps the raw text exactly as stored, not a parsed or blanked value.
        var badTime = GetDeadLetterTime(0);
        Assert.Equal("NOT_A_DATE", badTime);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 4: POISON AT END — ALL VALID BEFORE IT
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void D_PoisonAtEnd_AllValidBeforeIt()
    {
        for (int i = 0; i < 3; i++)
            InsertRaw($"P{i:000}", "2026-09-14T10:00:00.000Z");
        // This text contains digits and an offset-like fragment but still has to be rejected.
        InsertRaw("POISON", "BAD+0330TIME");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(3, batch.Count);
        Assert.Equal(1, poison);
        Assert.Equal(3, CountByStatus("SENDING"));
        Assert.Equal(1, DeadLetterCount());
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 5: MULTIPLE POISONS — ALL QUARANTINED
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void E_MultiplePoisons_AllQuarantined()
    {
        InsertRaw("P1", "2026-09-14T10:00:00.000Z");
        InsertRaw("BAD1", "NOT_A_DATE");
        // Valid and bad rows alternate, so each bad row must be skipped on its own: 3 valid plus 2
        // poison make 5 rows.
        InsertRaw("P2", "2026-09-14T10:01:00.000Z");
        InsertRaw("BAD2", "ALSO_NOT_A_DATE");
        InsertRaw("P3", "2026-09-14T10:02:00.000Z");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(3, batch.Count);
        Assert.Equal(2, poison);
        Assert.Equal(3, CountByStatus("SENDING"));
        Assert.Equal(2, DeadLetterCount());
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 6: EXACT CONTENT VERIFICATION
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void F_ValidBeforeAndAfterPoison_ExactTimestamps()
    {
        InsertRaw("P1", "2026-09-14T10:00:00.000Z");
        InsertRaw("P2", "2026-09-14T10:01:00.000Z");
        InsertRaw("BAD", "GARBAGE");
        InsertRaw("P3", "2026-09-14T10:02:00.000Z");
        InsertRaw("P4", "2026-09-14T10:03:00.000Z");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(4, batch.Count);
        Assert.Equal(1, poison);

        // Order survives the removal of the bad row. The four valid times come back as 10:00,
        // 10:01, 10:02, 10:03 with the gap closed.
        var times = batch.Select(v => v.Log.PunchTime.ToString("HH:mm")).ToList();
        Assert.Equal(new[] { "10:00", "10:01", "10:02", "10:03" }, times);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 7: VARIOUS POISON FORMATS — EXHAUSTIVE
    // ═══════════════════════════════════════════════════════════

    [Theory]
    [InlineData("NOT_A_DATE")]
    [InlineData("2026-09-14+033009:29:42.00012600")]
    [InlineData("14-09-2026T10:00:00Z")]
    [InlineData("")]
    [InlineData("2026-13-01T10:00:00Z")]
    [InlineData("hello-world")]
    public void G_VariousMalformedFormats_AllDetected(string badTime)
    {
        // Each malformed value is paired with one good row, so a correct run yields exactly one
        // batch entry and one poison. The cases include an empty string, month 13 and a day-first
        // date.
        InsertRaw("BAD", badTime);
        InsertRaw("GOOD", "2026-09-14T10:00:00.000Z");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Single(batch);
        Assert.Equal(1, poison);
        Assert.Equal("GOOD", batch[0].Log.PersonnelCode);
    }

    /// <summary>
    /// Both the Z suffix and explicit offsets must parse, with or without fractional seconds. For
    /// example, 10:00:00+03:30 is the same instant as 06:30:00+00:00.
    /// </summary>
    [Theory]
    [InlineData("2026-09-14T10:00:00Z")]
    [InlineData("2026-09-14T10:00:00.000Z")]
    [InlineData("2026-09-14T10:00:00.123Z")]
    [InlineData("2026-09-14T06:30:00.000+00:00")]
    [InlineData("2026-09-14T10:00:00+03:30")]
    public void G_ValidTimestampFormats_AllAccepted(string goodTime)
    {
        InsertRaw("GOOD", goodTime);

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Single(batch);
        Assert.Equal(0, poison);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 8: RESET STUCK + QUARANTINE COEXIST
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void H_ResetStuckSending_WorksWithPoison()
    {
        // STUCK starts in SENDING and is not fetchable until ResetStuckSending returns it to the
        // pending pool.
        InsertRaw("STUCK", "2026-09-14T10:00:00.000Z", "SENDING");
        InsertRaw("BAD", "NOT_A_DATE", "PENDING");
        InsertRaw("GOOD", "2026-09-14T10:01:00.000Z", "PENDING");

        // The single SENDING row is reset. The fetch that follows then sees STUCK and GOOD as
        // valid and BAD as poison, giving 2 and 1.
        var reset = _buffer.ResetStuckSending("192.168.1.1", 4370, 0);
        Assert.Equal(1, reset);

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);
        Assert.Equal(2, batch.Count);
        Assert.Equal(1, poison);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 9: CALLED TWICE — SECOND CALL NO DUPLICATES
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void I_GetPendingLogsTwice_NoPoisonDuplicate()
    {
        InsertRaw("P1", "2026-09-14T10:00:00.000Z");
        InsertRaw("BAD", "NOT_A_DATE");

        // The first call quarantines BAD and claims P1, so nothing stays pending for the next
        // call.
        var (batch1, poison1) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);
        Assert.Single(batch1);
        Assert.Equal(1, poison1);

        // The second call finds no rows, and the dead-letter count stays at 1, which shows the bad
        // row is not quarantined again.
        var (batch2, poison2) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);
        Assert.Empty(batch2);
        Assert.Equal(0, poison2);

        Assert.Equal(1, DeadLetterCount());
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 10: EMPTY BATCH — EDGE CASE
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void J_EmptyBatch_ReturnsEmpty()
    {
        // With an empty table the result is an empty list and zero poison, not an error.
        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);
        Assert.Empty(batch);
        Assert.Equal(0, poison);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 11: DIFFERENT DEVICE — NO CROSS CONTAMINATION
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void K_DifferentDevices_Isolated()
    {
        InsertRaw("P1", "2026-09-14T10:00:00.000Z");
        InsertRaw("BAD", "NOT_A_DATE");

        // Rows are selected by device address and port. A different device sees neither the valid
        // row nor the poison row, and nothing is quarantined on its behalf.
        var (batch1, poison1) = _buffer.GetPendingLogs("10.0.0.1", 9999, 200);
        Assert.Empty(batch1);
        Assert.Equal(0, poison1);

        var (batch2, poison2) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);
        Assert.Single(batch2);
        Assert.Equal(1, poison2);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 12: 10 VALID + 1 POISON, THEN MARKED SENT
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void L_PoisonCountDoesNotAffectValidUpload()
    {
        for (int i = 0; i < 10; i++)
            InsertRaw($"P{i:000}", "2026-09-14T10:00:00.000Z");
        InsertRaw("BAD", "NOT_A_DATE");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(10, batch.Count);
        Assert.Equal(1, poison);

        // Only the RowIds of valid rows are marked sent. The dead letter has no entry in the batch
        // and is left as it is.
        var ids = batch.Select(v => v.RowId).ToList();
        _buffer.MarkAsSent(ids);
        Assert.Equal(0, CountByStatus("SENDING"));
        Assert.Equal(10, CountByStatus("SENT"));
        Assert.Equal(1, DeadLetterCount());
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 13: ATOMIC TRANSACTION VERIFICATION
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void M_AtomicTransaction_PoisonAndValidInSameCommit()
    {
        InsertRaw("P1", "2026-09-14T10:00:00.000Z");
        InsertRaw("BAD", "NOT_A_DATE");
        InsertRaw("P2", "2026-09-14T10:01:00.000Z");

        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 200);

        Assert.Equal(2, batch.Count);
        Assert.Equal(1, poison);

        // These three checks together show that one call both claims the valid rows and records
        // the poison one, with nothing left PENDING.
        Assert.Equal(0, CountByStatus("PENDING"));
        Assert.Equal(2, CountByStatus("SENDING"));
        Assert.Equal(1, DeadLetterCount());

        var deadTime = GetDeadLetterTime(0);
        Assert.Equal("NOT_A_DATE", deadTime);
    }

    // ═══════════════════════════════════════════════════════════
    //  SCENARIO 14: PRIORITY SEMANTICS PRESERVED
    // ═══════════════════════════════════════════════════════════

    [Fact]
    public void N_PriorityPreserved_PoisonDoesNotStarveLive()
    {
        InsertRaw("BACKLOG1", "2026-09-14T09:00:00.000Z", priority: 0);
        InsertRaw("BACKLOG2", "2026-09-14T09:01:00.000Z", priority: 0);
        InsertRaw("BAD", "NOT_A_DATE", priority: 0);
        InsertRaw("LIVE1", "2026-09-14T10:00:00.000Z", priority: 1);
        InsertRaw("LIVE2", "2026-09-14T10:01:00.000Z", priority: 1);

        // The limit of 5 equals the row count, yet only 4 come back because the poison row is
        // counted toward the fetch and then removed.
        var (batch, poison) = _buffer.GetPendingLogs("192.168.1.1", 4370, 5);

        Assert.Equal(4, batch.Count);
        Assert.Equal(1, poison);

        var codes = batch.Select(v => v.Log.PersonnelCode).ToList();
        // Priority 1 rows come ahead of the older priority 0 backlog, and a poison row in the
        // backlog does not delay them.
        Assert.Equal("LIVE1", codes[0]);
        Assert.Equal("LIVE2", codes[1]);
    }
}
