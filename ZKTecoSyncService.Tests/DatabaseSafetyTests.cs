/*
 * Tests for the storage side: deduplication in the SQLite offline punch buffer, the buffer
 * service's handling of an older table, and a text scan of the project's migration scripts. The
 * two SQLite tests each use a uniquely named database file in the temp folder. Each clears
 * SQLite's connection pools before deleting its file. The migration test finds the project root by
 * walking up from the test binaries. It is tagged External because it reads files outside the test
 * output.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;

namespace ZKTecoSyncService.Tests;

public class DatabaseSafetyTests
{
    [Fact]
    public void BufferedPunches_ShouldDeduplicateSamePunchType()
    {
        string dbPath = Path.Combine(Path.GetTempPath(), $"test_safety_{Guid.NewGuid():N}.db");

        try
        {
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    // The schema is built inline, so this test checks SQLite's unique-index
                    // behaviour on this column set rather than the service's own setup.
                    cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS buffered_punches (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    device_ip TEXT NOT NULL,
                    device_port INTEGER NOT NULL,
                    personnel_code TEXT NOT NULL,
                    punch_time TEXT NOT NULL,
                    punch_type TEXT NOT NULL,
                    verify_mode TEXT DEFAULT '',
                    work_code INTEGER DEFAULT 0,
                    status TEXT NOT NULL DEFAULT 'PENDING',
                    attempt_count INTEGER DEFAULT 0,
                    first_seen_at TEXT NOT NULL DEFAULT (datetime('now')),
                    created_at TEXT NOT NULL DEFAULT (datetime('now')),
                    updated_at TEXT NOT NULL DEFAULT (datetime('now'))
                )";
                    cmd.ExecuteNonQuery();

                    // The key covers device, person, time, type, verify mode and work code, but
                    // not status, attempt count or timestamps. A repeat of the same punch is
                    // therefore a duplicate even when it carries later timestamps.
                    cmd.CommandText = @"
                CREATE UNIQUE INDEX IF NOT EXISTS uq_buffer_dedup
                ON buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code)";
                    cmd.ExecuteNonQuery();

                    // INSERT OR IGNORE returns the number of rows affected. That is 1 when the row
                    // is added, and 0 when the unique index rejects it without raising an error.
                    cmd.CommandText = @"INSERT OR IGNORE INTO buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code, status, first_seen_at, created_at, updated_at) VALUES ('192.168.1.1', 4370, '1001', '2026-09-14 10:00:00', 'in', 'fingerprint', 0, 'PENDING', datetime('now'), datetime('now'), datetime('now'))";
                    var result1 = cmd.ExecuteNonQuery();
                    Assert.Equal(1, result1);

                    cmd.CommandText = @"INSERT OR IGNORE INTO buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code, status, first_seen_at, created_at, updated_at) VALUES ('192.168.1.1', 4370, '1001', '2026-09-14 10:00:00', 'in', 'fingerprint', 0, 'PENDING', datetime('now'), datetime('now'), datetime('now'))";
                    var result2 = cmd.ExecuteNonQuery();
                    Assert.Equal(0, result2);

                    // This row matches the first insert except for punch_type 'out', so the index
                    // treats it as a distinct punch. The table ends with 2 rows.
                    cmd.CommandText = @"INSERT OR IGNORE INTO buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code, status, first_seen_at, created_at, updated_at) VALUES ('192.168.1.1', 4370, '1001', '2026-09-14 10:00:00', 'out', 'fingerprint', 0, 'PENDING', datetime('now'), datetime('now'), datetime('now'))";
                    var result3 = cmd.ExecuteNonQuery();
                    Assert.Equal(1, result3);

                    cmd.CommandText = "SELECT COUNT(*) FROM buffered_punches";
                    var count = Convert.ToInt32(cmd.ExecuteScalar());
                    Assert.Equal(2, count);
                }
            }
        }
        finally
        {
            // Cleanup errors are swallowed so that a locked temp file cannot fail an otherwise
            // passing test.
            try
            {
                // Pooled connections would keep the file open and its delete failing.
                SqliteConnection.ClearAllPools();
                if (File.Exists(dbPath))
                    File.Delete(dbPath);
            }
            catch
            {
            }
        }
    }

    [Fact]
    public void OfflineBuffer_MigratesAnOlderTableWithoutTimestampColumns()
    {
        string dbPath = Path.Combine(Path.GetTempPath(), $"test_safety_{Guid.NewGuid():N}.db");
        try
        {
            // This older table has no status, verify_mode, work_code, first_seen_at or updated_at
            // columns. Opening the service over it must cope with that.
            SyncHarness.Sql(dbPath, @"
                CREATE TABLE buffered_punches (id INTEGER PRIMARY KEY AUTOINCREMENT, device_ip TEXT NOT NULL,
                    device_port INTEGER NOT NULL, personnel_code TEXT NOT NULL, punch_time TEXT NOT NULL,
                    punch_type TEXT NOT NULL, created_at TEXT NOT NULL);
                INSERT INTO buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, created_at)
                VALUES ('192.168.1.1', 4370, '1001', '2026-12-01T08:00:05.000Z', 'in', '2026-12-01T08:00:06.000Z')");

            // Constructing the service on the existing file is the step under test; nothing else
            // touches the table before the query.
            using var buffer = new ZKTecoSyncService.Services.OfflineBufferService(dbPath, 100);

            // The row waits as pending, first seen when it was created.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 6), buffer.GetOldestPendingAt());
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            // File.Delete does not throw for a missing file, so no existence check is needed.
            File.Delete(dbPath);
        }
    }

    [Fact]
    [Trait("Category", "External")]
    public void MigrationGuard_OnUpdateRemoved()
    {
        var migrationsDir = Path.Combine(FindProjectRoot(), "database", "migrations");
        if (!Directory.Exists(migrationsDir))
        {
            Assert.Fail("Migrations directory not found");
            return;
        }

        // Scripts are chosen by file-name pattern. A file matching both patterns is checked twice,
        // which only repeats the same check.
        var migrationFiles = Directory.GetFiles(migrationsDir, "*raw_attendance*")
            .Concat(Directory.GetFiles(migrationsDir, "*punch_time*"))
            .OrderBy(f => f)
            .ToList();

        foreach (var file in migrationFiles)
        {
            var content = File.ReadAllText(file);
            // The match is exact and case-sensitive. A script containing MODIFY anywhere passes
            // even if it also contains the ON UPDATE clause.
            if (content.Contains("ON UPDATE current_timestamp()") && !content.Contains("MODIFY"))
            {
                Assert.Fail($"Migration {Path.GetFileName(file)} may re-introduce ON UPDATE current_timestamp()");
            }
        }

        // Sorting names in descending order makes the last-named match the script checked, and it
        // must contain MODIFY. With no match, this check is skipped.
        var removeFile = Directory.GetFiles(migrationsDir, "*remove_on_update*")
            .Concat(Directory.GetFiles(migrationsDir, "*punch_time*"))
            .OrderByDescending(f => f)
            .FirstOrDefault();

        if (removeFile != null)
        {
            var content = File.ReadAllText(removeFile);
            Assert.Contains("MODIFY", content);
        }
    }

    private static string FindProjectRoot()
    {
        // Walks up to the first directory holding both a database and an app folder. GetParent
        // returns null at the filesystem root, which ends the loop.
        var current = AppContext.BaseDirectory;
        while (current != null)
        {
            if (Directory.Exists(Path.Combine(current, "database")) &&
                Directory.Exists(Path.Combine(current, "app")))
                return current;
            current = Directory.GetParent(current)?.FullName;
        }
        // The fallbacks are a fixed directory and then the working directory, each accepted only
        // if it has database/migrations. If all fail, the working directory is returned and the
        // caller's Directory.Exists check fails the test.
        var candidates = new[] { @"G:\WEB-SERVER\htdocs\AttendanceHub", Directory.GetCurrentDirectory() };
        foreach (var c in candidates)
        {
            if (Directory.Exists(Path.Combine(c, "database", "migrations")))
                return c;
        }
        return Directory.GetCurrentDirectory();
    }
}
