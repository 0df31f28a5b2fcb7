/*
 * Keeps a durable SQLite queue of attendance punches per device, so records survive restarts and
 * outages until the server accepts them. A row enters as PENDING through BufferLog or
 * DurableBufferLiveEvent. GetPendingLogs claims it as SENDING, and the send result then marks it
 * SENT, returns it to PENDING, or marks it QUARANTINED, or MoveToDeadLetter moves it into
 * dead_letter_punches. RequeueFromDeadLetter puts dead rows back as PENDING, and ResetStuckSending
 * frees claims left in SENDING. Every public method that touches the database waits on one shared
 * semaphore and opens its own short-lived connection. The constructor creates and migrates the
 * schema, so no other call may run before it finishes.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using ZKTecoSyncService.Models;

namespace ZKTecoSyncService.Services;

/// <summary>
/// Create one instance per database file; the constructor does blocking schema work, and the
/// instance holds no connection between calls.
/// </summary>
public sealed class OfflineBufferService : IDisposable
{
    /// <summary>
    /// Every operation builds a fresh connection string from this path, so all calls share the same
    /// file but no connection object.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Limit on rows in PENDING or SENDING together; SENT, QUARANTINED and dead-letter rows do not
    /// count toward it.
    /// </summary>
    private readonly int _maxBufferSize;
    private readonly ILogger<OfflineBufferService>? _logger;
    /// <summary>
    /// Counts records refused for capacity by either buffering method since this instance was
    /// built; it lives in memory only and starts at zero each run.
    /// </summary>
    private int _totalDroppedUnsynced;
    /// <summary>
    /// Single-slot gate that serialises database work inside this process; it is not re-entrant, so
    /// private helpers called under it must not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Readable without the semaphore because writers only change the field through
    /// Interlocked.Increment.
    /// </summary>
    public int TotalDroppedUnsynced => _totalDroppedUnsynced;

    /// <summary>
    /// Any SQLite error during schema setup or migration is thrown from here, so the object is
    /// never handed out half-initialised.
    /// </summary>
    public OfflineBufferService(string dbPath = "offline_buffer.db", int maxBufferSize = 50_000, ILogger<OfflineBufferService>? logger = null)
    {
        _dbPath = dbPath;
        _maxBufferSize = maxBufferSize;
        _logger = logger;
        InitializeDatabase();
    }

    // ── Initialization ──────────────────────────────────────────────────

    private void InitializeDatabase()
    {
        // A throwaway connection used only for setup; later calls open their own.
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        connection.Open();

        // WAL mode is stored in the database file, so it applies to every later connection and
        // lets readers proceed while one writer commits.
        ExecutePragma(connection, "PRAGMA journal_mode=WAL");
        // Waits up to 5000 ms for a lock instead of failing at once with SQLITE_BUSY; this setting
        // is per connection, which is why OpenConnection sets it again.
        ExecutePragma(connection, "PRAGMA busy_timeout=5000");
        // With WAL, NORMAL syncs at checkpoints rather than at every commit, trading a little
        // durability on power loss for faster writes.
        ExecutePragma(connection, "PRAGMA synchronous=NORMAL");

        // The create statement has no priority column; on a fresh file MigrateSchema adds it
        // straight after, so the table always ends up with it.
        ExecuteNonQuery(connection, @"
            CREATE TABLE IF NOT EXISTS buffered_punches (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                device_ip TEXT NOT NULL,
                device_port INTEGER NOT NULL,
                device_serial TEXT,
                personnel_code TEXT NOT NULL,
                punch_time TEXT NOT NULL,
                punch_type TEXT NOT NULL,
                verify_mode TEXT DEFAULT '',
                work_code INTEGER DEFAULT 0,
                raw_payload TEXT,
                status TEXT NOT NULL DEFAULT 'PENDING',
                attempt_count INTEGER DEFAULT 0,
                first_seen_at TEXT NOT NULL,
                last_attempt_at TEXT,
                sent_at TEXT,
                last_error TEXT,
                batch_id TEXT,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            )");

        // Must run before the index statements below, because idx_buffer_pending_priority names
        // the priority column and would fail to create on a table that lacks it.
        MigrateSchema(connection);

        // MigrateSchema has already built this index, so this statement normally does nothing and
        // only guards the definition.
        ExecuteNonQuery(connection, @"
            CREATE UNIQUE INDEX IF NOT EXISTS uq_buffer_dedup
            ON buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code)");

        // Supports queries that filter by status alone, such as the global counts and
        // GetActiveCount.
        ExecuteNonQuery(connection, @"
            CREATE INDEX IF NOT EXISTS idx_buffer_status
            ON buffered_punches (status, created_at)");

        // Supports per-device status counts and the device-filtered ResetStuckSending and
        // stale-count queries.
        ExecuteNonQuery(connection, @"
            CREATE INDEX IF NOT EXISTS idx_buffer_device_status
            ON buffered_punches (device_ip, device_port, status)");

        // Partial index holding only PENDING rows, which keeps it small while most rows are SENT.
        ExecuteNonQuery(connection, @"
            CREATE INDEX IF NOT EXISTS idx_buffer_pending_device
            ON buffered_punches (device_ip, device_port, status, id)
            WHERE status = 'PENDING'");

        // Matches the ORDER BY priority DESC, id ASC in GetPendingLogs, so a device's next batch
        // can be read in index order without a sort.
        ExecuteNonQuery(connection, @"
            CREATE INDEX IF NOT EXISTS idx_buffer_pending_priority
            ON buffered_punches (device_ip, device_port, status, priority DESC, id ASC)
            WHERE status = 'PENDING'");

        // Rows here are copies taken out of buffered_punches; punch_time keeps the text exactly as
        // it was buffered, so BufferLog can compare it string for string.
        ExecuteNonQuery(connection, @"
            CREATE TABLE IF NOT EXISTS dead_letter_punches (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                device_ip TEXT NOT NULL,
                device_port INTEGER NOT NULL,
                personnel_code TEXT NOT NULL,
                punch_time TEXT NOT NULL,
                punch_type TEXT NOT NULL,
                verify_mode TEXT DEFAULT '',
                work_code INTEGER DEFAULT 0,
                rejection_reason TEXT,
                original_batch_id TEXT,
                created_at TEXT NOT NULL
            )");

        // BufferLog looks a punch up here before buffering it.
        ExecuteNonQuery(connection, @"
            CREATE INDEX IF NOT EXISTS idx_dead_letter_punch
            ON dead_letter_punches (device_ip, device_port, personnel_code, punch_time)");
    }

    /// <summary>
    /// Adds any column an older file lacks, then rebuilds the dedup index; each step checks before
    /// it changes anything, so running it again on a current schema changes no columns.
    /// </summary>
    private void MigrateSchema(SqliteConnection connection)
    {
        // Column name to SQL type and default, used verbatim in ALTER TABLE, so each value must be
        // valid after ADD COLUMN name.
        var requiredColumns = new Dictionary<string, string>
        {
            ["device_serial"] = "TEXT",
            ["verify_mode"] = "TEXT DEFAULT ''",
            ["work_code"] = "INTEGER DEFAULT 0",
            ["raw_payload"] = "TEXT",
            ["status"] = "TEXT NOT NULL DEFAULT 'PENDING'",
            ["attempt_count"] = "INTEGER DEFAULT 0",
            ["first_seen_at"] = "TEXT NOT NULL DEFAULT ''",
            ["last_attempt_at"] = "TEXT",
            ["sent_at"] = "TEXT",
            ["last_error"] = "TEXT",
            ["batch_id"] = "TEXT",
            ["updated_at"] = "TEXT NOT NULL DEFAULT ''",
            ["priority"] = "INTEGER DEFAULT 0"
        };

        var existingColumns = new HashSet<string>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(buffered_punches)";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                existingColumns.Add(reader.GetString(1));
        }

        // Columns are added one at a time because SQLite's ALTER TABLE adds only one column per
        // statement.
        foreach (var (column, type) in requiredColumns)
        {
            if (existingColumns.Contains(column))
                continue;

            ExecuteNonQuery(connection, $"ALTER TABLE buffered_punches ADD COLUMN {column} {type}");
            // SQLite adds a NOT NULL column only with a default; rows from before a timestamp
            // column then take their creation time.
            if (column is "first_seen_at" or "updated_at")
                ExecuteNonQuery(connection, $"UPDATE buffered_punches SET {column} = created_at");
            // Logged once per added column, so a fresh file logs priority here and an old file may
            // log several columns.
            _logger?.LogInformation("[Buffer] Added missing column: {Column}", column);
        }

        // Purge existing duplicate rows before recreating unique index
        ExecuteNonQuery(connection, @"
            DELETE FROM buffered_punches WHERE id NOT IN (
                SELECT MIN(id) FROM buffered_punches
                GROUP BY device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code
            )");

        // Drop the old index (if it exists without work_code) and recreate with work_code
        ExecuteNonQuery(connection, "DROP INDEX IF EXISTS uq_buffer_dedup");

        // The duplicate delete above must run first: if two older rows shared all seven key
        // values, creating the unique index would fail. For example, rows 4 and 9 with identical
        // keys leave only row 4.
        ExecuteNonQuery(connection, @"
            CREATE UNIQUE INDEX IF NOT EXISTS uq_buffer_dedup
            ON buffered_punches (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code)");
    }

    // ── Buffer (INSERT OR IGNORE — single transaction) ──────────────────

    public BufferResult BufferLog(AttendanceLog log, string? batchId = null, int priority = 0)
    {
        // Blocking wait; callers on other threads queue here until the current database call ends.
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            // The dead-letter check, capacity check and insert run in one transaction, so the
            // count and the insert see the same state.
            using var transaction = connection.BeginTransaction();

            // A punch already in dead letter is not buffered again, so a full read of the device
            // does not resend a record the server has refused. Punch times are stored as ISO 8601
            // UTC for consistent comparison with DB timestamps.
            var punchTimeUtc = log.PunchTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // Matches on all seven dedup columns, not only the four in
            // idx_buffer_dead_letter_punch; that index narrows the search and the remaining
            // columns are checked row by row.
            using (var deadCmd = connection.CreateCommand())
            {
                deadCmd.Transaction = transaction;
                deadCmd.CommandText = @"
                    SELECT COUNT(*) FROM dead_letter_punches
                    WHERE device_ip = $ip AND device_port = $port AND personnel_code = $pin AND punch_time = $time
                    AND punch_type = $type AND verify_mode = $verify AND work_code = $workcode";
                deadCmd.Parameters.AddWithValue("$ip", log.DeviceIp);
                deadCmd.Parameters.AddWithValue("$port", log.DevicePort);
                deadCmd.Parameters.AddWithValue("$pin", log.PersonnelCode);
                deadCmd.Parameters.AddWithValue("$time", punchTimeUtc);
                deadCmd.Parameters.AddWithValue("$type", log.PunchType);
                // A null verify mode is compared as empty text, the same value every insert in
                // this class stores for it.
                deadCmd.Parameters.AddWithValue("$verify", log.VerifyMode ?? "");
                deadCmd.Parameters.AddWithValue("$workcode", log.WorkCode);
                // Returning here leaves the transaction uncommitted; disposing it rolls back,
                // which is harmless because nothing has been written yet.
                if ((long)deadCmd.ExecuteScalar()! > 0)
                    return BufferResult.DeadLetter;
            }

            // Counts PENDING plus SENDING rows across all devices, not just this log's device.
            var activeCount = GetActiveCount(connection, transaction);

            // Example: with the default 50,000 cap and 50,000 active rows, this branch runs before
            // any insert is tried.
            if (activeCount >= _maxBufferSize)
            {
                // Deletes up to 1000 of the oldest SENT rows by id, inside the same transaction.
                var deleted = CleanupSentRecords(connection, transaction, batchSize: 1000);
                if (deleted > 0)
                {
                    _logger?.LogWarning("[Buffer] Cleaned {Deleted} sent records (capacity: {Count}/{Max})", deleted, activeCount, _maxBufferSize);
                    // Recounted only when something was deleted, since otherwise the earlier count
                    // still holds.
                    activeCount = GetActiveCount(connection, transaction);
                }

                if (activeCount >= _maxBufferSize)
                {
                    _logger?.LogCritical("[Buffer] Capacity full — record REJECTED. Count: {Count}/{Max}. Device: {Ip}:{Port}",
                        activeCount, _maxBufferSize, log.DeviceIp, log.DevicePort);
                    // Rolls back the cleanup too, so a rejected record leaves the table unchanged.
                    transaction.Rollback();
                    // The rejection is counted before returning, so TotalDroppedUnsynced includes
                    // this record.
                    Interlocked.Increment(ref _totalDroppedUnsynced);
                    return BufferResult.CapacityFull;
                }
            }

            // Same fixed-width UTC text format as punch_time, so these timestamps sort and compare
            // correctly as strings.
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // The unique index uq_buffer_dedup makes a repeat of the same seven key values a
            // silent no-op, whatever the status of the existing row.
            cmd.CommandText = @"
                INSERT OR IGNORE INTO buffered_punches
                (device_ip, device_port, personnel_code, punch_time, punch_type,
                 verify_mode, work_code, raw_payload, batch_id, status, priority, first_seen_at, created_at, updated_at)
                VALUES ($ip, $port, $pin, $time, $type, $verify, $workcode, $raw, $batchId, 'PENDING', $priority, $now, $now, $now)";
            cmd.Parameters.AddWithValue("$ip", log.DeviceIp);
            cmd.Parameters.AddWithValue("$port", log.DevicePort);
            cmd.Parameters.AddWithValue("$pin", log.PersonnelCode);
            cmd.Parameters.AddWithValue("$time", punchTimeUtc);
            cmd.Parameters.AddWithValue("$type", log.PunchType);
            cmd.Parameters.AddWithValue("$verify", log.VerifyMode ?? "");
            cmd.Parameters.AddWithValue("$workcode", log.WorkCode);
            // raw_payload is written as empty text rather than left NULL.
            cmd.Parameters.AddWithValue("$raw", "");
            // A missing batch id is stored as SQL NULL, not as empty text.
            cmd.Parameters.AddWithValue("$batchId", (object?)batchId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$priority", priority);
            cmd.Parameters.AddWithValue("$now", now);

            // ExecuteNonQuery returns 0 when INSERT OR IGNORE skipped the row, which becomes
            // BufferResult.Duplicate below.
            var rows = cmd.ExecuteNonQuery();
            transaction.Commit();
            return rows > 0 ? BufferResult.Inserted : BufferResult.Duplicate;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Durable fallback for live events when the in-memory queue is at capacity.
    /// Uses priority=1 so these records are dequeued before other pending records;
    /// the bounded table capacity still applies.
    /// </summary>
    public BufferResult DurableBufferLiveEvent(AttendanceLog log)
    {
        // Shares the same gate as BufferLog, so the two never interleave their count and insert
        // within this process.
        _semaphore.Wait();
        try
        {
            // No explicit transaction here: each statement commits on its own. Unlike BufferLog,
            // this method does not check dead_letter_punches.
            using var connection = OpenConnection();
            var activeCount = GetActiveCount(connection, null);

            if (activeCount >= _maxBufferSize)
            {
                // The number of deleted rows is not used; the fresh count below decides whether to
                // reject.
                CleanupSentRecords(connection, null, batchSize: 1000);
                activeCount = GetActiveCount(connection, null);
                if (activeCount >= _maxBufferSize)
                {
                    _logger?.LogCritical("[Buffer] Durable fallback: capacity full — record REJECTED. Device: {Ip}:{Port}",
                        log.DeviceIp, log.DevicePort);
                    Interlocked.Increment(ref _totalDroppedUnsynced);
                    return BufferResult.CapacityFull;
                }
            }

            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // Converted to UTC text in the same format as BufferLog, so a later buffered read of
            // the same punch hits the dedup index.
            var punchTimeUtc = log.PunchTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            using var cmd = connection.CreateCommand();
            // The batch id is fixed to LIVE_FALLBACK, and priority 1 puts these rows ahead of
            // priority-0 rows in GetPendingLogs.
            cmd.CommandText = @"
                INSERT OR IGNORE INTO buffered_punches
                (device_ip, device_port, personnel_code, punch_time, punch_type,
                 verify_mode, work_code, raw_payload, batch_id, status, priority, first_seen_at, created_at, updated_at)
                VALUES ($ip, $port, $pin, $time, $type, $verify, $workcode, $raw, 'LIVE_FALLBACK', 'PENDING', 1, $now, $now, $now)";
            cmd.Parameters.AddWithValue("$ip", log.DeviceIp);
            cmd.Parameters.AddWithValue("$port", log.DevicePort);
            cmd.Parameters.AddWithValue("$pin", log.PersonnelCode);
            cmd.Parameters.AddWithValue("$time", punchTimeUtc);
            cmd.Parameters.AddWithValue("$type", log.PunchType);
            cmd.Parameters.AddWithValue("$verify", log.VerifyMode ?? "");
            cmd.Parameters.AddWithValue("$workcode", log.WorkCode);
            cmd.Parameters.AddWithValue("$raw", "");
            cmd.Parameters.AddWithValue("$now", now);

            var rows = cmd.ExecuteNonQuery();
            // Inserted or Duplicate only; a capacity refusal has already returned above.
            return rows > 0 ? BufferResult.Inserted : BufferResult.Duplicate;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // ── GetPendingLogs ──────────────────────────────────────────────────

    public (List<(AttendanceLog Log, long RowId)> Items, int MalformedCount) GetPendingLogs(string deviceIp, int devicePort, int limit = 500)
    {
        // Reading, validating and claiming all happen under one semaphore hold, so another call in
        // this process cannot claim the same rows between the read and the update.
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();

            // Read raw data first, then validate timestamps before claiming
            var rawRows = new List<(long Id, string Ip, int Port, string Pin, string Time, string Type, string? Verify, int WorkCode, string? BatchId)>();

            // The read runs before the transaction opens; the claim below updates exactly the ids
            // read here.
            using (var selectCmd = connection.CreateCommand())
            {
                // Higher priority first, then insertion order. For example, a LIVE_FALLBACK row
                // with id 900 comes before a normal row with id 5.
                selectCmd.CommandText = @"
                    SELECT id, device_ip, device_port, personnel_code, punch_time,
                           punch_type, verify_mode, work_code, batch_id
                    FROM buffered_punches
                    WHERE status = 'PENDING' AND device_ip = $ip AND device_port = $port
                    ORDER BY priority DESC, id ASC LIMIT $limit";
                selectCmd.Parameters.AddWithValue("$ip", deviceIp);
                selectCmd.Parameters.AddWithValue("$port", devicePort);
                selectCmd.Parameters.AddWithValue("$limit", limit);

                using var reader = selectCmd.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL verify_mode becomes empty text so the rebuilt log matches what the
                    // dedup key stores.
                    rawRows.Add((
                        reader.GetInt64(0),
                        reader.GetString(1),
                        reader.GetInt32(2),
                        reader.GetString(3),
                        reader.GetString(4),
                        reader.GetString(5),
                        reader.IsDBNull(6) ? "" : reader.GetString(6),
                        reader.GetInt32(7),
                        reader.IsDBNull(8) ? null : reader.GetString(8)
                    ));
                }
            }

            // Nothing pending for this device: returns an empty list and zero malformed rows,
            // without opening a transaction.
            if (rawRows.Count == 0)
                return (new List<(AttendanceLog, long)>(), 0);

            // Separate valid from malformed timestamps BEFORE claiming
            var validRowIds = new List<long>();
            var validItems = new List<(AttendanceLog Log, long RowId)>();
            var malformedIds = new List<long>();

            foreach (var row in rawRows)
            {
                // Stored text such as the ISO form with a trailing Z parses to a UTC DateTime;
                // text with no zone is taken as UTC rather than local time.
                if (DateTime.TryParse(row.Time,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var parsedPunchTime))
                {
                    validRowIds.Add(row.Id);
                    // The returned log carries only the fields needed to resend it; the row id
                    // travels beside it so the caller can report the result per row.
                    validItems.Add((new AttendanceLog
                    {
                        DeviceIp = row.Ip,
                        DevicePort = row.Port,
                        PersonnelCode = row.Pin,
                        PunchTime = parsedPunchTime,
                        PunchType = row.Type,
                        VerifyMode = row.Verify,
                        WorkCode = row.WorkCode
                    }, row.Id));
                }
                else
                {
                    // Unparseable rows are not claimed and are not returned, so one bad timestamp
                    // cannot block the rest of the batch.
                    malformedIds.Add(row.Id);
                    _logger?.LogWarning("[Buffer] Poison record detected: id={Id} device={Ip}:{Port} time={Raw}",
                        row.Id, row.Ip, row.Port, row.Time);
                }
            }

            // Claim valid records and move malformed records to dead_letter in one transaction
            using var transaction = connection.BeginTransaction();

            // The claim and the dead-letter move share one transaction, so either both take effect
            // or neither does.
            if (validRowIds.Count > 0)
            {
                // One named parameter per id. For example, three ids build "$v0,$v1,$v2" for the
                // IN list.
                var idList = string.Join(",", validRowIds.Select((_, i) => $"$v{i}"));
                using var claimCmd = connection.CreateCommand();
                claimCmd.Transaction = transaction;
                // Each claim adds one to attempt_count; GetRecordsOverMaxRetry later compares that
                // total with the retry limit. last_attempt_at uses SQLite's own datetime text,
                // which ResetStuckSending compares against.
                claimCmd.CommandText = $@"
                    UPDATE buffered_punches SET
                        status = 'SENDING',
                        attempt_count = attempt_count + 1,
                        last_attempt_at = datetime('now'),
                        updated_at = datetime('now')
                    WHERE id IN ({idList})";
                // Parameter names match the placeholders by position, so validRowIds[i] binds to
                // $vi.
                for (int i = 0; i < validRowIds.Count; i++)
                    claimCmd.Parameters.AddWithValue($"$v{i}", validRowIds[i]);
                claimCmd.ExecuteNonQuery();
            }

            // The copy and the delete use the same id list, so each malformed row ends up in
            // exactly one of the two tables.
            if (malformedIds.Count > 0)
            {
                // Move malformed records to dead_letter
                const int malformedBatch = 100;
                // Batches of 100 keep each statement's parameter count bounded; 250 malformed ids
                // run as 100, 100 and 50.
                foreach (var batch in malformedIds.Chunk(malformedBatch))
                {
                    var dbInList = string.Join(",", batch.Select((_, i) => $"$p{i}"));
                    using (var dlCmd = connection.CreateCommand())
                    {
                        dlCmd.Transaction = transaction;
                        // Copies straight from the buffer with rejection_reason
                        // malformed_timestamp, keeping the original punch_time text as it was.
                        dlCmd.CommandText = $@"
                        INSERT INTO dead_letter_punches
                        (device_ip, device_port, personnel_code, punch_time, punch_type,
                         verify_mode, work_code, rejection_reason, original_batch_id, created_at)
                        SELECT device_ip, device_port, personnel_code, punch_time, punch_type,
                               verify_mode, work_code, 'malformed_timestamp', batch_id, datetime('now')
                        FROM buffered_punches WHERE id IN ({dbInList})";
                        for (int i = 0; i < batch.Length; i++)
                            dlCmd.Parameters.AddWithValue($"$p{i}", batch[i]);
                        dlCmd.ExecuteNonQuery();

                        // Deletes only after the copy, in the same transaction, so a failure
                        // between the two rolls both back.
                        using var delCmd = connection.CreateCommand();
                        delCmd.Transaction = transaction;
                        delCmd.CommandText = $"DELETE FROM buffered_punches WHERE id IN ({dbInList})";
                        for (int i = 0; i < batch.Length; i++)
                            delCmd.Parameters.AddWithValue($"$p{i}", batch[i]);
                        delCmd.ExecuteNonQuery();
                    }
                }
            }

            // If the commit throws, neither the claims nor the dead-letter moves persist, and the
            // caller gets the exception instead of items.
            transaction.Commit();
            // The count covers only rows moved to dead letter here; the valid items are the rows
            // now in SENDING.
            return (validItems, malformedIds.Count);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // ── MarkAsSent / MarkAsFailed (row-id based) ────────────────────────

    public int MarkAsSent(IReadOnlyList<long> rowIds)
    {
        // Returns before taking the semaphore, so an empty list costs no database work.
        if (rowIds.Count == 0) return 0;

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var totalRows = 0;

            // Ids are sent in groups of 100; the returned total adds the rows each group updated.
            foreach (var batch in rowIds.Chunk(100))
            {
                using var cmd = connection.CreateCommand();
                var paramList = new List<SqliteParameter>();
                var inClause = new List<string>();
                for (int i = 0; i < batch.Length; i++)
                {
                    var p = new SqliteParameter($"$id{i}", batch[i]);
                    paramList.Add(p);
                    inClause.Add($"$id{i}");
                }
                // Only rows still in SENDING change, so a row that ResetStuckSending has already
                // returned to PENDING is not marked and is left out of the returned count.
                cmd.CommandText = $@"
                    UPDATE buffered_punches SET
                        status = 'SENT',
                        sent_at = $now,
                        updated_at = $now
                    WHERE id IN ({string.Join(",", inClause)}) AND status = 'SENDING'";
                cmd.Parameters.AddWithValue("$now", now);
                cmd.Parameters.AddRange(paramList.ToArray());
                // The total can be lower than rowIds.Count when ids are missing or no longer in
                // SENDING.
                totalRows += cmd.ExecuteNonQuery();
            }
            return totalRows;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns the subset of the given ids whose attempt_count has reached maxRetries, whatever
    /// their current status. With the default 5, a row on its fifth claim has attempt_count 5 and
    /// is included.
    /// </summary>
    public List<long> GetRecordsOverMaxRetry(IReadOnlyList<long> rowIds, int maxRetries = 5)
    {
        if (rowIds.Count == 0) return new List<long>();

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            var result = new List<long>();

            foreach (var batch in rowIds.Chunk(100))
            {
                var inClause = string.Join(",", batch.Select((_, i) => $"$id{i}"));
                using var cmd = connection.CreateCommand();
                // Ids not present in the table simply produce no row, so the result never holds
                // ids absent from the buffer.
                cmd.CommandText = $"SELECT id FROM buffered_punches WHERE id IN ({inClause}) AND attempt_count >= $max";
                for (int i = 0; i < batch.Length; i++)
                    cmd.Parameters.AddWithValue($"$id{i}", batch[i]);
                // The same $max value is bound for every batch; only the id parameters change.
                cmd.Parameters.AddWithValue("$max", maxRetries);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    result.Add(reader.GetInt64(0));
            }
            // Result order follows the order rows come back from each batch, not the input order.
            return result;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns claimed rows to PENDING for another attempt without resetting attempt_count, so each
    /// retry moves the row closer to the retry limit.
    /// </summary>
    public int MarkAsFailed(IReadOnlyList<long> rowIds, string? error = null)
    {
        if (rowIds.Count == 0) return 0;

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            var totalRows = 0;

            foreach (var batch in rowIds.Chunk(100))
            {
                using var cmd = connection.CreateCommand();
                var paramList = new List<SqliteParameter>();
                var inClause = new List<string>();
                for (int i = 0; i < batch.Length; i++)
                {
                    var p = new SqliteParameter($"$id{i}", batch[i]);
                    paramList.Add(p);
                    inClause.Add($"$id{i}");
                }
                // The SENDING guard makes a repeated call for the same ids update nothing the
                // second time.
                cmd.CommandText = $@"
                    UPDATE buffered_punches SET
                        status = 'PENDING',
                        last_error = $error,
                        updated_at = datetime('now')
                    WHERE id IN ({string.Join(",", inClause)}) AND status = 'SENDING'";
                // A null error clears last_error to SQL NULL, replacing any earlier message.
                cmd.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
                cmd.Parameters.AddRange(paramList.ToArray());
                totalRows += cmd.ExecuteNonQuery();
            }
            return totalRows;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Resets attempt_count to 0 for the given SENDING row IDs and returns them to PENDING
    /// for the next cycle.
    /// </summary>
    public int ResetAttemptCount(IReadOnlyList<long> rowIds)
    {
        // Empty input returns 0 without waiting on the semaphore.
        if (rowIds.Count == 0) return 0;

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            var totalRows = 0;

            foreach (var batch in rowIds.Chunk(100))
            {
                using var cmd = connection.CreateCommand();
                var paramList = new List<SqliteParameter>();
                var inClause = new List<string>();
                for (int i = 0; i < batch.Length; i++)
                {
                    var p = new SqliteParameter($"$id{i}", batch[i]);
                    paramList.Add(p);
                    inClause.Add($"$id{i}");
                }
                // Unlike MarkAsFailed, this leaves last_error unchanged and sets attempt_count
                // back to zero, so the retry limit counts from the start again.
                cmd.CommandText = $@"
                    UPDATE buffered_punches SET
                        attempt_count = 0,
                        status = 'PENDING',
                        updated_at = datetime('now')
                    WHERE id IN ({string.Join(",", inClause)}) AND status = 'SENDING'";
                cmd.Parameters.AddRange(paramList.ToArray());
                totalRows += cmd.ExecuteNonQuery();
            }
            return totalRows;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // ── Quarantine & Dead Letter ────────────────────────────────────────

    public int MarkAsQuarantined(IReadOnlyList<long> rowIds, string? reason = null)
    {
        // QUARANTINED rows are never selected by GetPendingLogs or counted by GetActiveCount, so
        // they stay in the table but leave the send cycle and free capacity.
        if (rowIds.Count == 0) return 0;

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            var totalRows = 0;

            foreach (var batch in rowIds.Chunk(100))
            {
                using var cmd = connection.CreateCommand();
                var paramList = new List<SqliteParameter>();
                var inClause = new List<string>();
                for (int i = 0; i < batch.Length; i++)
                {
                    var p = new SqliteParameter($"$id{i}", batch[i]);
                    paramList.Add(p);
                    inClause.Add($"$id{i}");
                }
                // Only SENDING rows are moved, so the caller must pass ids it claimed through
                // GetPendingLogs.
                cmd.CommandText = $@"
                    UPDATE buffered_punches SET
                        status = 'QUARANTINED',
                        last_error = $error,
                        updated_at = datetime('now')
                    WHERE id IN ({string.Join(",", inClause)}) AND status = 'SENDING'";
                cmd.Parameters.AddWithValue("$error", (object?)reason ?? DBNull.Value);
                cmd.Parameters.AddRange(paramList.ToArray());
                totalRows += cmd.ExecuteNonQuery();
            }
            return totalRows;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Copies rows of any status into dead_letter_punches and deletes them from the buffer; the
    /// return value gives no count of moved rows.
    /// </summary>
    public void MoveToDeadLetter(IReadOnlyList<long> rowIds, string? reason = null)
    {
        if (rowIds.Count == 0) return;

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            // A single transaction covers every batch, so a failure in any batch undoes the moves
            // of all earlier batches too.
            using var transaction = connection.BeginTransaction();

            // Placeholder names restart at $id0 in each batch, which is fine because each batch
            // builds new commands.
            foreach (var batch in rowIds.Chunk(100))
            {
                var inClause = string.Join(",", batch.Select((_, i) => $"$id{i}"));

                using var selectCmd = connection.CreateCommand();
                selectCmd.Transaction = transaction;
                // Ids that are no longer in the buffer return no row, so nothing is copied for
                // them and the delete below matches nothing.
                selectCmd.CommandText = $@"
                    SELECT device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code, batch_id
                    FROM buffered_punches WHERE id IN ({inClause})";
                for (int i = 0; i < batch.Length; i++)
                    selectCmd.Parameters.AddWithValue($"$id{i}", batch[i]);

                var rows = new List<(string Ip, int Port, string Pin, string Time, string Type, string? Verify, int WorkCode, string? BatchId)>();
                using (var reader = selectCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add((
                            reader.GetString(0),
                            reader.GetInt32(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            reader.GetString(4),
                            reader.IsDBNull(5) ? "" : reader.GetString(5),
                            reader.GetInt32(6),
                            reader.IsDBNull(7) ? null : reader.GetString(7)
                        ));
                    }
                }

                // Each row is inserted on its own with the caller's reason; its original batch id
                // is kept as original_batch_id.
                foreach (var row in rows)
                {
                    using var insertCmd = connection.CreateCommand();
                    insertCmd.Transaction = transaction;
                    insertCmd.CommandText = @"
                        INSERT INTO dead_letter_punches
                        (device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code, rejection_reason, original_batch_id, created_at)
                        VALUES ($ip, $port, $pin, $time, $type, $verify, $wc, $reason, $batch, datetime('now'))";
                    insertCmd.Parameters.AddWithValue("$ip", row.Ip);
                    insertCmd.Parameters.AddWithValue("$port", row.Port);
                    insertCmd.Parameters.AddWithValue("$pin", row.Pin);
                    // The stored punch_time text is copied unchanged, so BufferLog's exact-text
                    // lookup will find this row when the same punch is read again.
                    insertCmd.Parameters.AddWithValue("$time", row.Time);
                    insertCmd.Parameters.AddWithValue("$type", row.Type);
                    insertCmd.Parameters.AddWithValue("$verify", row.Verify);
                    insertCmd.Parameters.AddWithValue("$wc", row.WorkCode);
                    insertCmd.Parameters.AddWithValue("$reason", (object?)reason ?? DBNull.Value);
                    insertCmd.Parameters.AddWithValue("$batch", (object?)row.BatchId ?? DBNull.Value);
                    insertCmd.ExecuteNonQuery();
                }

                // Runs after the inserts of the same batch, so every deleted buffer row already
                // has its dead-letter copy in this transaction.
                using var deleteCmd = connection.CreateCommand();
                deleteCmd.Transaction = transaction;
                deleteCmd.CommandText = $"DELETE FROM buffered_punches WHERE id IN ({inClause})";
                for (int i = 0; i < batch.Length; i++)
                    deleteCmd.Parameters.AddWithValue($"$id{i}", batch[i]);
                deleteCmd.ExecuteNonQuery();
            }

            // Commit makes the whole move visible at once; until then other connections still see
            // the rows in the buffer.
            transaction.Commit();
        }
        catch
        {
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Re-queue records from dead_letter back to buffered_punches as PENDING with attempt_count 0.
    /// Records that already exist in the buffer are only removed from dead_letter.
    /// </summary>
    public int RequeueFromDeadLetter(IReadOnlyList<long> dlqIds, int maxRequeueAttempts = 3)
    {
        // maxRequeueAttempts is accepted but the body does not read it.
        if (dlqIds.Count == 0) return 0;

        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            var requeuedCount = 0;

            // Each group of 50 commits separately, so an error in a later group keeps the requeues
            // from earlier groups.
            foreach (var batch in dlqIds.Chunk(50))
            {
                // One transaction per group means a group's inserts and dead-letter deletes
                // succeed or fail together.
                using var transaction = connection.BeginTransaction();
                try
                {
                    var inClause = string.Join(",", batch.Select((_, i) => $"$id{i}"));
                    using var selectCmd = connection.CreateCommand();
                    selectCmd.Transaction = transaction;
                    selectCmd.CommandText = $"SELECT id, device_ip, device_port, personnel_code, punch_time, punch_type, verify_mode, work_code, rejection_reason FROM dead_letter_punches WHERE id IN ({inClause})";
                    for (int i = 0; i < batch.Length; i++)
                        selectCmd.Parameters.AddWithValue($"$id{i}", batch[i]);

                    var rows = new List<(long Id, string Ip, int Port, string Pin, string Time, string Type, string? Verify, int WorkCode, string? RejectionReason)>();
                    using (var reader = selectCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add((
                                reader.GetInt64(0),
                                reader.GetString(1),
                                reader.GetInt32(2),
                                reader.GetString(3),
                                reader.GetString(4),
                                reader.GetString(5),
                                reader.IsDBNull(6) ? "" : reader.GetString(6),
                                reader.GetInt32(7),
                                reader.IsDBNull(8) ? null : reader.GetString(8)
                            ));
                        }
                    }

                    // The timestamp is taken per row, so first_seen_at restarts from the requeue
                    // time instead of the original buffering time.
                    foreach (var row in rows)
                    {
                        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                        using var insertCmd = connection.CreateCommand();
                        insertCmd.Transaction = transaction;
                        // Rows come back as PENDING with attempt_count 0 and the default priority
                        // of 0; INSERT OR IGNORE skips a key that is already in the buffer in any
                        // status, including SENT.
                        insertCmd.CommandText = @"
                            INSERT OR IGNORE INTO buffered_punches
                            (device_ip, device_port, personnel_code, punch_time, punch_type,
                             verify_mode, work_code, status, attempt_count, first_seen_at,
                             last_attempt_at, created_at, updated_at, last_error)
                            VALUES ($ip, $port, $pin, $time, $type, $verify, $wc,
                                    'PENDING', 0, $now, NULL, $now, $now, $reason)";
                        insertCmd.Parameters.AddWithValue("$ip", row.Ip);
                        insertCmd.Parameters.AddWithValue("$port", row.Port);
                        insertCmd.Parameters.AddWithValue("$pin", row.Pin);
                        insertCmd.Parameters.AddWithValue("$time", row.Time);
                        insertCmd.Parameters.AddWithValue("$type", row.Type);
                        insertCmd.Parameters.AddWithValue("$verify", row.Verify);
                        insertCmd.Parameters.AddWithValue("$wc", row.WorkCode);
                        insertCmd.Parameters.AddWithValue("$now", now);
                        // Keeps the dead-letter reason in last_error. For example,
                        // malformed_timestamp becomes requeued_from_dlq: malformed_timestamp, and
                        // a NULL reason becomes requeued_from_dlq: unknown.
                        insertCmd.Parameters.AddWithValue("$reason", $"requeued_from_dlq: {row.RejectionReason ?? "unknown"}");

                        // 1 when a new buffer row was made, 0 when the dedup index ignored it; the
                        // dead-letter row is deleted in both cases.
                        int inserted = insertCmd.ExecuteNonQuery();
                        if (inserted > 0)
                        {
                            requeuedCount++;
                            // Remove from DLQ after successful requeue
                            using var deleteCmd = connection.CreateCommand();
                            deleteCmd.Transaction = transaction;
                            deleteCmd.CommandText = "DELETE FROM dead_letter_punches WHERE id = $dlqId";
                            deleteCmd.Parameters.AddWithValue("$dlqId", row.Id);
                            deleteCmd.ExecuteNonQuery();
                        }
                        else
                        {
                            // Duplicate — already exists in buffer, just remove from DLQ
                            using var deleteCmd = connection.CreateCommand();
                            deleteCmd.Transaction = transaction;
                            deleteCmd.CommandText = "DELETE FROM dead_letter_punches WHERE id = $dlqId";
                            deleteCmd.Parameters.AddWithValue("$dlqId", row.Id);
                            deleteCmd.ExecuteNonQuery();
                        }
                    }

                    // After this commit, BufferLog no longer finds these punches in dead letter,
                    // so a later device read can buffer them again.
                    transaction.Commit();
                }
                catch
                {
                    // Rolls back only the current group before rethrowing; the count for committed
                    // groups is lost to the caller because the exception replaces the return
                    // value.
                    transaction.Rollback();
                    throw;
                }
            }

            return requeuedCount;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Counts all dead-letter rows across every device and reason.
    /// </summary>
    public int GetDeadLetterCount()
    {
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM dead_letter_punches";
            // COUNT(*) comes back as a 64-bit integer; Convert.ToInt32 narrows it for the return
            // type.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Returns SENDING rows whose claim is older than stuckMinutes to PENDING, without changing
    /// attempt_count; the return value is the number of rows reset.
    /// </summary>
    public int ResetStuckSending(string? deviceIp = null, int? devicePort = null, int stuckMinutes = 2)
    {
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();

            // The device filter applies only when both the address and the port are given; either
            // one alone resets rows for every device.
            bool hasDeviceFilter = deviceIp != null && devicePort.HasValue;
            // The offset is built inside SQL. With the default 2 it reads datetime('now', '-2
            // minutes'), which compares as text against last_attempt_at in the same format that
            // GetPendingLogs writes.
            cmd.CommandText = hasDeviceFilter
                ? @"UPDATE buffered_punches SET status = 'PENDING', updated_at = datetime('now')
                    WHERE status = 'SENDING'
                    AND (last_attempt_at IS NULL OR last_attempt_at < datetime('now', '-' || $minutes || ' minutes'))
                    AND device_ip = $ip AND device_port = $port"
                : @"UPDATE buffered_punches SET status = 'PENDING', updated_at = datetime('now')
                    WHERE status = 'SENDING'
                    AND (last_attempt_at IS NULL OR last_attempt_at < datetime('now', '-' || $minutes || ' minutes'))";
            // Bound in both branches because both statements use $minutes.
            cmd.Parameters.AddWithValue("$minutes", stuckMinutes);
            if (hasDeviceFilter)
            {
                cmd.Parameters.AddWithValue("$ip", deviceIp);
                cmd.Parameters.AddWithValue("$port", devicePort);
            }
            return cmd.ExecuteNonQuery();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // ── Cleanup ─────────────────────────────────────────────────────────

    public void Cleanup(int daysOld = 7)
    {
        // Deletes SENT rows whose sent_at is older than daysOld days. For example, daysOld 7
        // builds the modifier -7 days. Rows in other statuses are never touched.
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            // datetime(sent_at) turns the stored text with T and Z into SQLite's own datetime
            // text, so the comparison is between like formats.
            cmd.CommandText = "DELETE FROM buffered_punches WHERE status = 'SENT' AND datetime(sent_at) < datetime('now', '-' || $days || ' days')";
            cmd.Parameters.AddWithValue("$days", daysOld);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // ── Counts ──────────────────────────────────────────────────────────

    public int GetPendingCount(string? deviceIp = null, int? devicePort = null) => GetCountByStatus("PENDING", deviceIp, devicePort);
    /// <summary>
    /// Each count helper takes the semaphore once through GetCountByStatus, so they must not be
    /// called from inside another locked method.
    /// </summary>
    public int GetSendingCount(string? deviceIp = null, int? devicePort = null) => GetCountByStatus("SENDING", deviceIp, devicePort);
    public int GetSentCount(string? deviceIp = null, int? devicePort = null) => GetCountByStatus("SENT", deviceIp, devicePort);

    /// <summary>
    /// Gives callers a parameterless form that counts PENDING rows for all devices.
    /// </summary>
    public int GetPendingCount() => GetPendingCount(null, null);

    /// <summary>
    /// Returns the timestamp of the oldest pending/sending record that hasn't been sent.
    /// </summary>
    public DateTime? GetOldestPendingAt(string? deviceIp = null, int? devicePort = null)
    {
        // MIN works on the text because every writer stores first_seen_at in the same fixed-width
        // UTC format, so the smallest string is the earliest time.
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            object? result;
            if (deviceIp != null && devicePort.HasValue)
            {
                // The device filter applies only when both address and port are given, the same
                // rule as the count methods.
                cmd.CommandText = "SELECT MIN(first_seen_at) FROM buffered_punches WHERE status IN ('PENDING','SENDING') AND device_ip=$ip AND device_port=$port";
                cmd.Parameters.AddWithValue("$ip", deviceIp);
                cmd.Parameters.AddWithValue("$port", devicePort);
            }
            else
            {
                cmd.CommandText = "SELECT MIN(first_seen_at) FROM buffered_punches WHERE status IN ('PENDING','SENDING')";
            }
            result = cmd.ExecuteScalar();
            // Parsing text that ends in Z gives local time, so ToUniversalTime converts it back to
            // UTC; an empty table gives NULL, which becomes null here.
            return result is null or DBNull ? null : DateTime.Parse(result.ToString()!).ToUniversalTime();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Counts PENDING/SENDING logs older than staleMinutes (first_seen_at).
    /// </summary>
    public int GetStaleBufferCount(string deviceIp, int devicePort, int staleMinutes)
    {
        // Counts per device only; address and port are both required here.
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            // datetime(first_seen_at) normalises the stored text before the comparison. With
            // staleMinutes 30 it counts rows first seen more than 30 minutes ago.
            cmd.CommandText = @"
                SELECT COUNT(*) FROM buffered_punches
                WHERE status IN ('PENDING', 'SENDING')
                AND device_ip = $ip AND device_port = $port
                AND datetime(first_seen_at) < datetime('now', '-' || $minutes || ' minutes')";
            cmd.Parameters.AddWithValue("$ip", deviceIp);
            cmd.Parameters.AddWithValue("$port", devicePort);
            cmd.Parameters.AddWithValue("$minutes", staleMinutes);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Shared by all the per-status counts; it takes the semaphore itself, so it must not be called
    /// while the semaphore is already held.
    /// </summary>
    private int GetCountByStatus(string status, string? deviceIp, int? devicePort)
    {
        _semaphore.Wait();
        try
        {
            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();

            // With no full device filter, the count covers every device.
            if (deviceIp != null && devicePort.HasValue)
            {
                cmd.CommandText = "SELECT COUNT(*) FROM buffered_punches WHERE status=$status AND device_ip=$ip AND device_port=$port";
                cmd.Parameters.AddWithValue("$status", status);
                cmd.Parameters.AddWithValue("$ip", deviceIp);
                cmd.Parameters.AddWithValue("$port", devicePort);
            }
            else
            {
                cmd.CommandText = "SELECT COUNT(*) FROM buffered_punches WHERE status=$status";
                cmd.Parameters.AddWithValue("$status", status);
            }
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        finally
        {
            _semaphore.Release();
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    private static long GetActiveCount(SqliteConnection connection, SqliteTransaction? transaction)
    {
        // Takes no lock of its own because it only runs inside callers that already hold the
        // semaphore; the transaction argument may be null.
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Counts only PENDING and SENDING, the statuses the capacity limit is measured against.
        cmd.CommandText = "SELECT COUNT(*) FROM buffered_punches WHERE status IN ('PENDING','SENDING')";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The subquery picks the lowest SENT ids first, so the oldest-inserted sent rows are deleted
    /// first, at most batchSize per call.
    /// </summary>
    private static int CleanupSentRecords(SqliteConnection connection, SqliteTransaction? transaction, int batchSize)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // A LIMIT inside the subquery is needed because a plain DELETE in SQLite accepts LIMIT
        // only in builds compiled with that option.
        cmd.CommandText = @"DELETE FROM buffered_punches WHERE id IN (SELECT id FROM buffered_punches WHERE status='SENT' ORDER BY id ASC LIMIT $limit)";
        cmd.Parameters.AddWithValue("$limit", batchSize);
        return cmd.ExecuteNonQuery();
    }

    private static void ExecuteNonQuery(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it; every public method does so
    /// with a using declaration.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        // busy_timeout applies only to the connection it is set on, so each new connection sets it
        // before being handed out.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout=5000";
        cmd.ExecuteNonQuery();
        return conn;
    }

    private static void ExecutePragma(SqliteConnection connection, string pragma)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = pragma;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the semaphore holds an unmanaged handle; no connection stays open between calls, so
    /// there is nothing else to close.
    /// </summary>
    public void Dispose() => _semaphore.Dispose();
}
