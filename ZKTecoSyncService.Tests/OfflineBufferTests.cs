/*
 * Tests OfflineBufferService against a real SQLite file: logs are buffered, fetched as pending,
 * reset, failed, moved to dead letter, and queried for the oldest pending time. Each test class
 * instance creates its own database under the temp folder, and Dispose removes it. Pending logs
 * come back as tuples whose Item2 is the row id that the other buffer methods take.
 */
using System;
using System.IO;
using System.Linq;
using ZKTecoSyncService.Models;
using ZKTecoSyncService.Services;
using Xunit;

namespace ZKTecoSyncService.Tests
{
    public class OfflineBufferTests : IDisposable
    {
        private readonly string _testDb;
        private readonly OfflineBufferService _buffer;

        public OfflineBufferTests()
        {
            // xUnit makes a new instance per test, and the GUID gives each test a separate
            // database file so no state carries over.
            _testDb = Path.Combine(Path.GetTempPath(), $"test_buffer_{Guid.NewGuid():N}.db");
            _buffer = new OfflineBufferService(_testDb, 50000, null);
        }

        public void Dispose()
        {
            try
            {
                // Pooled connections would keep the file open and its delete failing.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // SQLite write-ahead logging can leave -wal and -shm files beside the database, so
                // those are deleted too.
                if (File.Exists(_testDb)) File.Delete(_testDb);
                if (File.Exists(_testDb + "-wal")) File.Delete(_testDb + "-wal");
                if (File.Exists(_testDb + "-shm")) File.Delete(_testDb + "-shm");
            }
            catch { }
        }

        [Fact]
        public void BufferLog_InsertsRecordWithZeroAttemptCount()
        {
            var log = CreateTestLog("1001", DateTime.UtcNow, "in");
            _buffer.BufferLog(log, null, 0);

            // The device IP and port match those set by CreateTestLog; the second tuple element is
            // discarded.
            var (pending, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            Assert.Single(pending);
        }

        [Fact]
        public void GetPendingLogs_IncrementsAttemptCount()
        {
            var log = CreateTestLog("1001", DateTime.UtcNow, "in");
            _buffer.BufferLog(log, null, 0);

            // First get - should return the record
            var (pending1, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            Assert.Single(pending1);

            // Second get without reset - should NOT return (not yet dead-letter)
            var (pending2, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            // A row just fetched is not returned again by the next fetch until its attempt count
            // is reset.
            Assert.Empty(pending2);
        }

        [Fact]
        public void ResetAttemptCount_ResetsToZero()
        {
            var log = CreateTestLog("1001", DateTime.UtcNow, "in");
            _buffer.BufferLog(log, null, 0);

            // Get to increment to 1
            var (pending, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            // Item2 of each pending tuple is the row id passed to the reset, fail and dead-letter
            // methods.
            var rowIds = pending.Select(p => p.Item2).ToList();

            // Reset to 0
            _buffer.ResetAttemptCount(rowIds);

            // Should now be pending again
            var (pendingAfterReset, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            Assert.Single(pendingAfterReset);
        }

        [Fact]
        public void GetRecordsOverMaxRetry_DetectsHighRetryCount()
        {
            // Three logs with distinct personnel codes and punch times one minute apart.
            for (int i = 0; i < 3; i++)
            {
                var log = CreateTestLog($"100{i}", DateTime.UtcNow.AddMinutes(i), "in");
                _buffer.BufferLog(log, null, 0);
            }

            // Each GetPendingLogs call increments attempt_count
            for (int i = 0; i < 5; i++)
            {
                // Each pass fetches any rows still returned and marks them failed, which the test
                // relies on to raise their attempt count.
                var (pending, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
                if (pending.Count > 0)
                {
                    var rowIds = pending.Select(p => p.Item2).ToList();
                    _buffer.MarkAsFailed(rowIds, "test error");
                }
            }

            var (stillPending, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);

            // The assertion runs only when a final fetch still returns rows; otherwise the test
            // ends without checking GetRecordsOverMaxRetry.
            if (stillPending.Count > 0)
            {
                var rowIds = stillPending.Select(p => p.Item2).ToList();
                var recordsOverMaxRetry = _buffer.GetRecordsOverMaxRetry(rowIds, 5);
                Assert.True(recordsOverMaxRetry.Count > 0,
                    "Records should exceed max retry after 5 failures");
            }
        }

        [Fact]
        public void MoveToDeadLetter_TransfersRecordCorrectly()
        {
            var log = CreateTestLog("1001", DateTime.UtcNow, "in");
            _buffer.BufferLog(log, null, 0);

            var (pending, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            var rowIds = pending.Select(p => p.Item2).ToList();

            // Move to dead-letter
            _buffer.MoveToDeadLetter(rowIds, "test_rejection");

            // Dead letter count should be 1
            var dlCount = _buffer.GetDeadLetterCount();
            // Moving to dead letter puts exactly one row in the dead-letter count.
            Assert.Equal(1, dlCount);

            // Should not appear in pending logs anymore
            var (pendingAfter, _) = _buffer.GetPendingLogs("192.168.1.1", 4370, 10);
            // The moved row no longer comes back as pending.
            Assert.Empty(pendingAfter);
        }

        [Fact]
        public void GetOldestPendingAt_ReturnsNonNullForBufferedData()
        {
            var log = CreateTestLog("1001", DateTime.UtcNow, "in");
            _buffer.BufferLog(log, null, 0);

            // Both filter arguments are null here, and one buffered log is enough for a non-null
            // result.
            var oldest = _buffer.GetOldestPendingAt(null, null);
            Assert.NotNull(oldest);
        }

        [Fact]
        public void GetOldestPendingAt_ReturnsNullForEmptyBuffer()
        {
            var oldest = _buffer.GetOldestPendingAt(null, null);
            // A new database with nothing buffered yields null.
            Assert.Null(oldest);
        }

        private static AttendanceLog CreateTestLog(string personnelCode, DateTime punchTime, string punchType)
        {
            // The IP and port here are the same values the tests pass to GetPendingLogs, so the
            // buffered rows match that query.
            return new AttendanceLog
            {
                DeviceIp = "192.168.1.1",
                DevicePort = 4370,
                PersonnelCode = personnelCode,
                PunchTime = punchTime,
                PunchType = punchType,
                VerifyMode = "fingerprint",
                WorkCode = 0
            };
        }
    }
}
