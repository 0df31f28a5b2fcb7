/*
 * Names the possible outcomes of a buffering attempt, from Inserted through FallbackSaved.
 */
namespace ZKTecoSyncService.Services;

public enum BufferResult
{
    Inserted,
    Duplicate,
    CapacityFull,
    DeadLetter,
    FallbackSaved
}
