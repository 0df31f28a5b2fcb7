/*
 * Keeps a sync cursor for each device in a SQLite table keyed by device IP and port. Each cursor
 * holds a last-seen punch timestamp with its record hash, the last success times for pulls, events
 * and uploads, and running counters. The constructor creates the table. GetOrCreateAsync has to
 * run for a device before the update methods, because they only UPDATE an existing row and change
 * nothing when the row is missing. Every public operation waits on one semaphore and opens its own
 * connection, so calls through one instance run one at a time.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using ZKTecoSyncService.Models;
using System.Data.Common;
using System.Globalization;

namespace ZKTecoSyncService.Services;

public class DeviceCursorService : IDisposable
{
    /// <summary>
    /// The path becomes the Data Source of every connection string, so each call reopens the same
    /// database file.
    /// </summary>
    private readonly string _dbPath;
    private readonly ILogger<DeviceCursorService>? _logger;
    /// <summary>
    /// A single permit allows only one database operation of this instance at a time. Each method
    /// releases it in finally, so a failing command does not block later calls.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public DeviceCursorService(string dbPath, ILogger<DeviceCursorService>? logger = null)
    {
        _dbPath = dbPath;
        _logger = logger;
        // Table creation runs synchronously here, so a path that cannot be opened throws from the
        // constructor.
        InitializeDatabase();
    }

    private void InitializeDatabase()
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        connection.Open();
        // WAL journal mode is stored in the database file and persists for later connections,
        // while busy_timeout (wait up to 5000 ms on a locked database) and synchronous are
        // settings of this connection.
        ExecutePragma(connection, "PRAGMA journal_mode=WAL");
        ExecutePragma(connection, "PRAGMA busy_timeout=5000");
        ExecutePragma(connection, "PRAGMA synchronous=NORMAL");
        
        using var cmd = connection.CreateCommand();
        // The primary key allows one row per device. The nullable time columns stay NULL until
        // first set, and the counters start at 0.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS device_sync_cursors (
                device_ip TEXT NOT NULL,
                device_port INTEGER NOT NULL,
                last_seen_timestamp TEXT,
                last_record_hash TEXT,
                last_successful_pull_at TEXT,
                last_successful_event_at TEXT,
                last_successful_upload_at TEXT,
                total_pulls INTEGER DEFAULT 0,
                total_events INTEGER DEFAULT 0,
                total_uploaded INTEGER DEFAULT 0,
                created_at TEXT NOT NULL DEFAULT (datetime('now')),
                updated_at TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (device_ip, device_port)
            )";
        cmd.ExecuteNonQuery();
    }

    public async Task<DeviceSyncCursor> GetOrCreateAsync(string deviceIp, int devicePort)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            // OR IGNORE leaves an existing row untouched because of the primary key, so repeated
            // calls create the row once and never reset its counters.
            cmd.CommandText = @"
                INSERT OR IGNORE INTO device_sync_cursors (device_ip, device_port)
                VALUES ($ip, $port)";
            cmd.Parameters.AddWithValue("$ip", deviceIp);
            cmd.Parameters.AddWithValue("$port", devicePort);
            await cmd.ExecuteNonQueryAsync();

            using var select = connection.CreateCommand();
            select.CommandText = @"
                SELECT last_seen_timestamp, last_record_hash,
                       last_successful_pull_at, last_successful_event_at,
                       last_successful_upload_at,
                       total_pulls, total_events, total_uploaded
                FROM device_sync_cursors
                WHERE device_ip = $ip AND device_port = $port";
            select.Parameters.AddWithValue("$ip", deviceIp);
            select.Parameters.AddWithValue("$port", devicePort);
            
            using var reader = await select.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // NULL columns map to null properties, and the counters rely on their default 0 to
                // stay readable by GetInt64. Text written by AdvanceCursorPositionAsync ends in Z,
                // so DateTime.Parse turns it into local time. The datetime('now') values carry no
                // zone and parse with unspecified kind.
                return new DeviceSyncCursor
                {
                    DeviceIp = deviceIp,
                    DevicePort = devicePort,
                    LastSeenTimestamp = reader.IsDBNull(0) ? null : DateTime.Parse(reader.GetString(0)),
                    LastRecordHash = reader.IsDBNull(1) ? null : reader.GetString(1),
                    LastSuccessfulPullAt = reader.IsDBNull(2) ? null : DateTime.Parse(reader.GetString(2)),
                    LastSuccessfulEventAt = reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3)),
                    LastSuccessfulUploadAt = reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4)),
                    TotalPulls = reader.GetInt64(5),
                    TotalEvents = reader.GetInt64(6),
                    TotalUploaded = reader.GetInt64(7)
                };
            }
            
            // This is reached only when no row is read after the insert, and it returns a cursor
            // with every optional field empty.
            return new DeviceSyncCursor { DeviceIp = deviceIp, DevicePort = devicePort };
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Advance the LastSeenTimestamp ratchet. Only advances if the new value
    /// is strictly greater than the current stored value.
    /// </summary>
    public async Task AdvanceCursorPositionAsync(string deviceIp, int devicePort, DateTime lastSeen, string? recordHash)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();
            using var cmd = connection.CreateCommand();
            // The WHERE clause compares text, which follows time order because the fixed-width
            // format keeps each field at the same position. A stored "...T10:00:00.000Z" with an
            // equal new value leaves both timestamp and hash as they are, while
            // "...T10:00:00.001Z" replaces both. A NULL stored value accepts the first position.
            cmd.CommandText = @"
                UPDATE device_sync_cursors SET
                    last_seen_timestamp = $lastSeen,
                    last_record_hash = $hash,
                    updated_at = datetime('now')
                WHERE device_ip = $ip AND device_port = $port
                AND ($lastSeen > last_seen_timestamp OR last_seen_timestamp IS NULL)";
            cmd.Parameters.AddWithValue("$ip", deviceIp);
            cmd.Parameters.AddWithValue("$port", devicePort);
            cmd.Parameters.AddWithValue("$lastSeen", lastSeen.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            // A null hash is written as SQL NULL. Hash and timestamp change together in one
            // statement or not at all.
            cmd.Parameters.AddWithValue("$hash", recordHash ?? (object)DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task UpdateAfterPullAsync(string deviceIp, int devicePort)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();
            using var cmd = connection.CreateCommand();
            // The counter is incremented inside SQL, so the add happens in one statement instead
            // of a read followed by a write. datetime('now') stores UTC as "YYYY-MM-DD HH:MM:SS".
            cmd.CommandText = @"
                UPDATE device_sync_cursors SET
                    last_successful_pull_at = datetime('now'),
                    total_pulls = total_pulls + 1,
                    updated_at = datetime('now')
                WHERE device_ip = $ip AND device_port = $port";
            cmd.Parameters.AddWithValue("$ip", deviceIp);
            cmd.Parameters.AddWithValue("$port", devicePort);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task UpdateAfterEventAsync(string deviceIp, int devicePort)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                UPDATE device_sync_cursors SET
                    last_successful_event_at = datetime('now'),
                    total_events = total_events + 1,
                    updated_at = datetime('now')
                WHERE device_ip = $ip AND device_port = $port";
            cmd.Parameters.AddWithValue("$ip", deviceIp);
            cmd.Parameters.AddWithValue("$port", devicePort);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task UpdateAfterUploadAsync(string deviceIp, int devicePort, int uploadedCount)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();
            using var cmd = connection.CreateCommand();
            // Adds uploadedCount to the stored total: 40 plus a batch of 25 gives 65. A count of 0
            // still stamps last_successful_upload_at and updated_at.
            cmd.CommandText = @"
                UPDATE device_sync_cursors SET
                    last_successful_upload_at = datetime('now'),
                    total_uploaded = total_uploaded + $count,
                    updated_at = datetime('now')
                WHERE device_ip = $ip AND device_port = $port";
            cmd.Parameters.AddWithValue("$ip", deviceIp);
            cmd.Parameters.AddWithValue("$port", devicePort);
            cmd.Parameters.AddWithValue("$count", uploadedCount);
            await cmd.ExecuteNonQueryAsync();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private static void ExecutePragma(SqliteConnection connection, string pragma)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = pragma;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the semaphore lives across calls, since each method disposes its own connection and
    /// commands.
    /// </summary>
    public void Dispose() => _semaphore.Dispose();
}
