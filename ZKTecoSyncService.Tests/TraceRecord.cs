/*
 * Traces one punch through the service's SQLite buffer file and prints what it finds. The first
 * query reads the newest rows for one device from buffered_punches. The second reads the newest
 * rows from dead_letter_punches. Each row is checked against the target personnel code, day and
 * minute, and a summary names where the punch turned up. The test only writes to the console, so
 * reading its output is the whole result.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace ZKTecoSyncService.Tests;

public class TraceRecord
{
    /// <summary>
    /// Relative path to the published service's buffer database, worked out once per test instance
    /// from the test's output folder.
    /// </summary>
    private readonly string _dbPath;

    /// <summary>
    /// The path goes four levels up from the build output folder and then into the service
    /// project's publish folder. It is not checked here; the test method checks that the file
    /// exists before opening it.
    /// </summary>
    public TraceRecord()
    {
        // Get production directory from test assembly location
        var testDir = AppContext.BaseDirectory;
        // ZKTecoSyncService/ZKTecoSyncService/ZKTecoSyncService.Tests/bin/Release/net10.0
        // -> ZKTecoSyncService/ZKTecoSyncService/ZKTecoSyncService/publish
        _dbPath = Path.Combine(testDir, "..", "..", "..", "..", "ZKTecoSyncService", "publish", "offline_buffer.db");
    }

    /// <summary>
    /// There are no assertions, so this fact passes whether or not the punch is found. A failure
    /// would only come from an exception, such as a missing table or column.
    /// </summary>
    [Fact]
    public void Trace_Record_97355_20260916()
    {
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        Console.WriteLine("RECORD TRACE INVESTIGATION");
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        Console.WriteLine($"Device IP:      172.20.30.220");
        Console.WriteLine($"PersonnelCode:  97355");
        Console.WriteLine($"Punch Time:     2026-09-16 23:35");
        Console.WriteLine($"Database:       {_dbPath}");
        Console.WriteLine("═══════════════════════════════════════════════════════════════\n");

        // A missing database prints an error and returns early, so the test still passes without
        // running either query.
        if (!File.Exists(_dbPath))
        {
            Console.WriteLine("[ERROR] Database not found: " + _dbPath);
            return;
        }

        Console.WriteLine("[STEP 1] Checking buffered_punches table...\n");

        // Query 1: Search in buffered_punches (SQLite)
        using var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();

        using var cmd = conn.CreateCommand();
        // The reads below use column ordinals, so they rely on this SELECT order. For example, 8
        // is status, 11 is first_seen_at and 17 is updated_at; reordering the list would shift
        // them.
        cmd.CommandText = @"
                SELECT id, device_ip, device_port, personnel_code, punch_time,
                       punch_type, verify_mode, work_code, status, priority,
                       attempt_count, first_seen_at, last_attempt_at, sent_at,
                       last_error, batch_id, created_at, updated_at
                FROM buffered_punches
                WHERE device_ip = $ip AND punch_time < $until
                ORDER BY punch_time DESC
                LIMIT 20";
        // The bound is a bare day string. When punch_time holds ISO-style text, any time on the
        // day before the bound differs from it at the day digits, sorts lower and is kept.
        cmd.Parameters.AddWithValue("$ip", "172.20.30.220");
        // Rows after the target's day are left out, so later punches cannot push it past the limit.
        cmd.Parameters.AddWithValue("$until", "2026-09-17");

        using var reader = cmd.ExecuteReader();
        // count is the number of rows returned, so with LIMIT 20 it never goes above 20 even if
        // the device has more buffered punches.
        var count = 0;
        var found = false;

        Console.WriteLine("Recent records for device 172.20.30.220:");
        Console.WriteLine("─────────────────────────────────────────────────────────────────");
        Console.WriteLine($"{"ID",-8} {"Personnel",-12} {"PunchTime",-22} {"Status",-10} {"Priority",-8} {"Attempts",-8}");
        Console.WriteLine("─────────────────────────────────────────────────────────────────");

        // The 20 newest punches for the device up to the target's day are read (LIMIT 20, newest
        // first).
        while (reader.Read())
        {
            count++;
            var id = reader.GetInt64(0);
            var personnel = reader.GetString(3);
            var punchTime = reader.GetString(4);
            var status = reader.GetString(8);
            var priority = reader.GetInt32(9);
            var attempts = reader.GetInt32(10);

            // Matches the target's date at the start of punch_time and the text "23:35" in it.
            var isTarget = personnel == "97355" && punchTime.StartsWith("2026-09-16") && punchTime.Contains("23:35");
            // The marker is appended to the table row, and the same flag drives the detail block
            // below.
            var marker = isTarget ? " <<< TARGET" : "";

            Console.WriteLine($"{id,-8} {personnel,-12} {punchTime,-22} {status,-10} {priority,-8} {attempts,-8}{marker}");

            // In the detail block, columns 12 to 15 are checked for NULL before reading because
            // those stages may not have happened yet. first_seen_at, created_at and updated_at are
            // read directly as strings.
            if (isTarget)
            {
                found = true;
                Console.WriteLine($"\n[FOUND TARGET RECORD]");
                Console.WriteLine($"  ID:              {id}");
                Console.WriteLine($"  Status:          {status}");
                Console.WriteLine($"  Priority:        {priority}");
                Console.WriteLine($"  Attempt Count:   {attempts}");
                Console.WriteLine($"  First Seen:      {reader.GetString(11)}");
                Console.WriteLine($"  Last Attempt:    {(reader.IsDBNull(12) ? "NULL" : reader.GetString(12))}");
                Console.WriteLine($"  Sent At:         {(reader.IsDBNull(13) ? "NULL" : reader.GetString(13))}");
                Console.WriteLine($"  Last Error:      {(reader.IsDBNull(14) ? "NULL" : reader.GetString(14))}");
                Console.WriteLine($"  Batch ID:        {(reader.IsDBNull(15) ? "NULL" : reader.GetString(15))}");
                Console.WriteLine($"  Created At:      {reader.GetString(16)}");
                Console.WriteLine($"  Updated At:      {reader.GetString(17)}");
            }
        }

        Console.WriteLine("─────────────────────────────────────────────────────────────────");
        // Despite the wording, this is the row count of the limited query, not every row stored
        // for the device.
        Console.WriteLine($"Total records for device: {count}\n");

        if (!found)
        {
            Console.WriteLine("[TARGET RECORD NOT FOUND IN buffered_punches]\n");
        }

        Console.WriteLine("[STEP 2] Checking dead_letter_punches table...\n");

        // Query 2: Search in dead_letter_punches (DLQ)
        using var dlqCmd = conn.CreateCommand();
        // The dead-letter table is queried with its own shorter column list, so its ordinals
        // differ from step 1: personnel is 2, punch time is 3, reason is 4 and created_at is 5.
        dlqCmd.CommandText = @"
                SELECT id, device_ip, personnel_code, punch_time,
                       rejection_reason, created_at
                FROM dead_letter_punches
                WHERE device_ip = $ip AND punch_time < $until
                ORDER BY punch_time DESC
                LIMIT 10";
        dlqCmd.Parameters.AddWithValue("$ip", "172.20.30.220");
        dlqCmd.Parameters.AddWithValue("$until", "2026-09-17");

        using var dlqReader = dlqCmd.ExecuteReader();
        var dlqCount = 0;
        var dlqFound = false;

        // As in step 1: the 10 newest rejected rows up to the target's day are scanned.
        while (dlqReader.Read())
        {
            dlqCount++;
            var personnel = dlqReader.GetString(2);
            var punchTime = dlqReader.GetString(3);

            if (personnel == "97355" && punchTime.StartsWith("2026-09-16") && punchTime.Contains("23:35"))
            {
                dlqFound = true;
                Console.WriteLine($"[FOUND IN DEAD LETTER QUEUE]");
                Console.WriteLine($"  ID:              {dlqReader.GetInt64(0)}");
                Console.WriteLine($"  Personnel:       {personnel}");
                Console.WriteLine($"  Punch Time:      {punchTime}");
                Console.WriteLine($"  Rejection Reason:{dlqReader.GetString(4)}");
                Console.WriteLine($"  Created At:      {dlqReader.GetString(5)}");
            }
        }

        // There are three outcomes: no rows at all, some rows without the target, or the target
        // printed in the loop. Nothing extra is printed when the target was found.
        if (!dlqFound && dlqCount == 0)
        {
            Console.WriteLine("No records in dead_letter_punches for this device.");
        }
        else if (!dlqFound)
        {
            Console.WriteLine($"Found {dlqCount} records in DLQ, but not our target.");
        }

        Console.WriteLine("");
        Console.WriteLine("═══════════════════════════════════════════════════════════════");
        Console.WriteLine("TRACE SUMMARY");
        Console.WriteLine("═══════════════════════════════════════════════════════════════");

        // A hit in buffered_punches takes precedence, so the dead-letter message only appears when
        // the buffer scan missed. If both matched, only the buffer branch prints.
        if (found)
        {
            Console.WriteLine("Record found in SQLite: YES");
            Console.WriteLine("Status: See above");
            Console.WriteLine("\nNext investigation:");
            Console.WriteLine("  - If PENDING: Check upload worker logs");
            Console.WriteLine("  - If SENDING: Check HTTP response from Laravel");
            Console.WriteLine("  - If SENT: Check MySQL (record may be there)");
            Console.WriteLine("  - If QUARANTINED: Check last_error for rejection reason");
        }
        else if (dlqFound)
        {
            Console.WriteLine("Record found in DEAD LETTER QUEUE");
            Console.WriteLine("This means the record was rejected after multiple failures.");
        }
        else
        {
            // The causes and steps below are fixed text. This method checks none of them, and they
            // print the same way on every miss.
            Console.WriteLine("Record NOT FOUND in SQLite");
            Console.WriteLine("\nPossible causes:");
            Console.WriteLine("  A. TryWrite failed AND DurableBufferLiveEvent failed");
            Console.WriteLine("  B. Record was filtered by syncCutoff");
            Console.WriteLine("  C. DrainLiveQueueAsync filtered it");
            Console.WriteLine("  D. BufferLog returned CapacityFull");
            Console.WriteLine("  E. COM callback never reached production code");
            Console.WriteLine("\nInvestigation needed:");
            Console.WriteLine("  1. Check production logs for LIVE_FALLBACK or BUFFER_FULL");
            Console.WriteLine("  2. Check if TEST1 received callback at same time");
            Console.WriteLine("  3. Verify syncCutoff value vs punch time");
        }
    }
}
