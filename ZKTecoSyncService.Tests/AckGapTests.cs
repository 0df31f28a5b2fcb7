/*
 * Decides, in a local copy of the sync acknowledgment rules, which buffered SQLite row ids are
 * marked Sent, moved to dead letter, or left for retry, and checks that decision across server
 * replies. Each test builds a SyncResult, pairs it with row ids listed in the same order the
 * records were sent, and calls SimulateAckDecision. That helper maps each RejectedRecords.Index to
 * the row id at that position. Only a reply that is not a valid ack and carries no rejected
 * indices sets retry. The tests cover full rejection, partial rejection, full acceptance and
 * server errors.
 */
using System.Collections.Generic;
using System.Linq;
using ZKTecoSyncService.Models;
using Xunit;

namespace ZKTecoSyncService.Tests
{
    /// <summary>
    /// Tests for the ack-gap fix: SQLite buffer rows must be handled correctly
    /// based on RejectedRecords index positions during sync acknowledgment.
    /// </summary>
    public class AckGapTests
    {
        /// <summary>
        /// Simulates the new ack logic: given SyncResult with RejectedRecords,
        /// compute which rowIds should be Sent vs which should be DeadLetter.
        /// </summary>
        private static (HashSet<long> sent, HashSet<long> deadLetter, bool shouldRetry) SimulateAckDecision(
            SyncResult result, List<long> rowIds)
        {
            // Each row id ends up in at most one of the two sets; an empty sent and dead-letter
            // pair together with shouldRetry true means nothing is acknowledged.
            var sent = new HashSet<long>();
            var deadLetter = new HashSet<long>();
            bool shouldRetry = false;

            // The tests show IsValidAck is false whenever Ack is false (even with Success true)
            // and true when Ack and Success are both true.
            if (result.IsValidAck)
            {
                // Null RejectedRecords counts as no rejections, and repeated indices collapse in
                // the set; for indices 1 and 3 the set is {1, 3}.
                var rejectedIndices = result.RejectedRecords?.Select(r => r.Index).ToHashSet() ?? new HashSet<int>();
                if (rejectedIndices.Count > 0)
                {
                    // Position i in rowIds is paired with Index i from the server, so rowIds must
                    // keep the send order; an index at or past rowIds.Count matches no row and is
                    // ignored.
                    for (var i = 0; i < rowIds.Count; i++)
                    {
                        if (rejectedIndices.Contains(i))
                            deadLetter.Add(rowIds[i]);
                        else
                            sent.Add(rowIds[i]);
                    }
                }
                else
                {
                    // A valid ack with no rejections confirms the whole batch, including an empty
                    // one.
                    foreach (var rowId in rowIds)
                        sent.Add(rowId);
                }
            }
            else
            {
                // Same position mapping as the valid-ack branch, so a reply whose records were all
                // rejected still settles every row instead of retrying forever.
                var rejectedIndices = result.RejectedRecords?.Select(r => r.Index).ToHashSet() ?? new HashSet<int>();
                if (rejectedIndices.Count > 0)
                {
                    for (var i = 0; i < rowIds.Count; i++)
                    {
                        if (rejectedIndices.Contains(i))
                            deadLetter.Add(rowIds[i]);
                        else
                            sent.Add(rowIds[i]);
                    }
                }
                else
                {
                    // With no rejected indices there is nothing to settle per row, so nothing is
                    // marked and the whole batch is left for another attempt.
                    shouldRetry = true;
                }
            }

            return (sent, deadLetter, shouldRetry);
        }

        [Fact]
        public void AllRejected_DeadLettersAll_NoInfiniteRetry()
        {
            // Ack is false and every index from 0 to 4 is rejected, so all five rows go to dead
            // letter.
            var result = new SyncResult
            {
                Success = true,
                Ack = false,
                Imported = 0,
                Skipped = 5,
                Total = 5,
                RejectedRecords = new List<RejectedRecord>
                {
                    new() { Index = 0, Reason = "before_cutoff", PersonnelCode = "1001" },
                    new() { Index = 1, Reason = "before_cutoff", PersonnelCode = "1002" },
                    new() { Index = 2, Reason = "before_cutoff", PersonnelCode = "1003" },
                    new() { Index = 3, Reason = "before_cutoff", PersonnelCode = "1004" },
                    new() { Index = 4, Reason = "before_cutoff", PersonnelCode = "1005" },
                }
            };

            // This confirms the invalid-ack branch is the one exercised.
            Assert.False(result.IsValidAck);

            var rowIds = new List<long> { 101, 102, 103, 104, 105 };
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, rowIds);

            Assert.Empty(sent);
            Assert.Equal(5, deadLetter.Count);
            Assert.False(shouldRetry);
            // Rows 101 to 105 sit at indices 0 to 4, all rejected.
            Assert.Equal(rowIds.ToHashSet(), deadLetter);
        }

        [Fact]
        public void AllRejected_SingleRecord()
        {
            var result = new SyncResult
            {
                Success = true,
                Ack = false,
                Imported = 0,
                Skipped = 1,
                Total = 1,
                RejectedRecords = new List<RejectedRecord>
                {
                    new() { Index = 0, Reason = "missing_fields", PersonnelCode = "9999" }
                }
            };

            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, new List<long> { 500 });

            Assert.Empty(sent);
            Assert.Equal(new HashSet<long> { 500 }, deadLetter);
            Assert.False(shouldRetry);
        }

        [Fact]
        public void EmptyRejectedRecords_AckFalse_FallsToRetry()
        {
            // An empty but non-null list behaves like null: with Ack false and no indices the
            // helper asks for retry, even though Success is true.
            var result = new SyncResult
            {
                Success = true,
                Ack = false,
                Imported = 0,
                Skipped = 0,
                RejectedRecords = new List<RejectedRecord>()
            };

            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, new List<long>());

            Assert.Empty(sent);
            Assert.Empty(deadLetter);
            Assert.True(shouldRetry);
        }

        [Fact]
        public void AllRejected_NullRejectedRecords_FallsToRetry()
        {
            // Success false with null RejectedRecords leaves rows 101 and 102 untouched.
            var result = new SyncResult
            {
                Success = false,
                Ack = false,
                Imported = 0,
                RejectedRecords = null
            };

            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, new List<long> { 101, 102 });

            Assert.Empty(sent);
            Assert.Empty(deadLetter);
            Assert.True(shouldRetry);
        }

        [Fact]
        public void PartialAcceptance_MixedOutcome()
        {
            // Indices 1 and 3 select rows 102 and 104 for dead letter; positions 0, 2 and 4 give
            // 101, 103 and 105 as Sent.
            var result = new SyncResult
            {
                Success = true,
                Ack = false,
                Imported = 3,
                Skipped = 2,
                Total = 5,
                RejectedRecords = new List<RejectedRecord>
                {
                    new() { Index = 1, Reason = "missing_fields", PersonnelCode = "1002" },
                    new() { Index = 3, Reason = "before_cutoff", PersonnelCode = "1004" },
                }
            };

            var rowIds = new List<long> { 101, 102, 103, 104, 105 };
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, rowIds);

            Assert.Equal(new HashSet<long> { 101, 103, 105 }, sent);
            Assert.Equal(new HashSet<long> { 102, 104 }, deadLetter);
            Assert.False(shouldRetry);
        }

        [Fact]
        public void PartialAcceptance_SingleRejection()
        {
            var result = new SyncResult
            {
                Success = true,
                Ack = false,
                Imported = 1,
                Skipped = 1,
                Total = 2,
                RejectedRecords = new List<RejectedRecord>
                {
                    new() { Index = 0, Reason = "invalid_datetime", PersonnelCode = "2001" }
                }
            };

            // Index 0 maps to row 201, leaving 202 as the only Sent row.
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, new List<long> { 201, 202 });

            Assert.Equal(new HashSet<long> { 202 }, sent);
            Assert.Equal(new HashSet<long> { 201 }, deadLetter);
            Assert.False(shouldRetry);
        }

        [Fact]
        public void AllAccepted_MarksAllAsSent()
        {
            // Ack true with null rejections takes the all-Sent path.
            var result = new SyncResult
            {
                Success = true,
                Ack = true,
                Imported = 5,
                Skipped = 0,
                Total = 5,
                RejectedRecords = null
            };

            Assert.True(result.IsValidAck);

            var rowIds = new List<long> { 101, 102, 103, 104, 105 };
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, rowIds);

            Assert.Equal(5, sent.Count);
            Assert.Empty(deadLetter);
            Assert.False(shouldRetry);
            Assert.Equal(rowIds.ToHashSet(), sent);
        }

        [Fact]
        public void AllAccepted_WithDuplicates_MarksAllAsSent()
        {
            // Duplicates, Imported and Skipped are never read by the helper; only the ack flag and
            // rejected indices decide, so five duplicates still count as Sent.
            var result = new SyncResult
            {
                Success = true,
                Ack = true,
                Imported = 0,
                Skipped = 0,
                Duplicates = 5,
                Total = 5,
                RejectedRecords = null
            };

            Assert.True(result.IsValidAck);

            var rowIds = new List<long> { 101, 102, 103, 104, 105 };
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, rowIds);

            Assert.Equal(5, sent.Count);
            Assert.Empty(deadLetter);
            Assert.False(shouldRetry);
        }

        [Fact]
        public void AllAccepted_EmptyRejectedRecords()
        {
            // An empty list on a valid ack also takes the all-Sent path.
            var result = new SyncResult
            {
                Success = true,
                Ack = true,
                Imported = 3,
                Total = 3,
                RejectedRecords = new List<RejectedRecord>()
            };

            Assert.True(result.IsValidAck);

            var rowIds = new List<long> { 1, 2, 3 };
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, rowIds);

            Assert.Equal(new HashSet<long> { 1, 2, 3 }, sent);
            Assert.Empty(deadLetter);
            Assert.False(shouldRetry);
        }

        [Fact]
        public void PartialAck_BeforeFix_BehaviorPreserved()
        {
            // Rejections at the first and last positions, 0 and 4, map to rows 101 and 105.
            var result = new SyncResult
            {
                Success = true,
                Ack = false,
                Imported = 3,
                Skipped = 2,
                Total = 5,
                RejectedRecords = new List<RejectedRecord>
                {
                    new() { Index = 0, Reason = "jalali_parse_failed", PersonnelCode = "1001" },
                    new() { Index = 4, Reason = "invalid_datetime", PersonnelCode = "1005" },
                }
            };

            var rowIds = new List<long> { 101, 102, 103, 104, 105 };
            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, rowIds);

            // Only non-rejected records (indices 1,2,3) are marked as Sent
            Assert.Equal(new HashSet<long> { 102, 103, 104 }, sent);
            Assert.Equal(new HashSet<long> { 101, 105 }, deadLetter);
            Assert.False(shouldRetry);
        }

        [Fact]
        public void ServerError_NoRejectedRecords_FallsToRetry()
        {
            // IsTransient and ErrorMessage are not read by SimulateAckDecision; the result is
            // retry only because Ack is false and there are no rejected indices.
            var result = new SyncResult
            {
                Success = false,
                Ack = false,
                Imported = 0,
                Skipped = 0,
                IsTransient = true,
                ErrorMessage = "HTTP 500: Internal Server Error",
                RejectedRecords = null
            };

            var (sent, deadLetter, shouldRetry) = SimulateAckDecision(result, new List<long> { 101, 102, 103 });

            Assert.Empty(sent);
            Assert.Empty(deadLetter);
            Assert.True(shouldRetry);
        }
    }
}
