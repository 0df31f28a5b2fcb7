/*
 * Writes readable traces of sent and received packets, events and errors to a daily text file, but
 * only while enabled. Each public method returns at once when disabled. Otherwise it builds a
 * header from ZKTecoPacket.Parse, adds a hex dump, and hands the text to WriteLog. WriteLog
 * appends under a lock and swallows its own failures.
 */
namespace ZKTecoSyncService.Protocol;

/// <summary>
/// Logger binário do protocolo ZKTeco.
/// Grava pacotes raw em hex dump para análise de compatibilidade e diagnóstico operacional.
/// Zero impacto na lógica de negócio — falhas de log são silenciosas.
/// </summary>
public sealed class ProtocolLogger : IDisposable
{
    private readonly string _logDirectory;
    private bool _enabled;
    private readonly object _lock = new();

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public ProtocolLogger(string logDirectory, bool enabled = false)
    {
        _logDirectory = logDirectory;
        _enabled = enabled;

        // The directory is created only here, and WriteLog counts on it existing.
        if (!Directory.Exists(_logDirectory))
            Directory.CreateDirectory(_logDirectory);
    }

    public void LogSend(string ip, int port, byte[] packet, string? description = null)
    {
        if (!_enabled) return;

        var hex = FormatHexDump(packet);
        var header = ParseHeader(packet);
        WriteLog($"→ SEND [{ip}:{port}] {description ?? header}  ({packet.Length} bytes)\n{hex}");
    }

    public void LogReceive(string ip, int port, byte[] raw, string? description = null)
    {
        if (!_enabled) return;

        var hex = FormatHexDump(raw);
        // When Parse returns null the header reads PARSE_FAILED, and no length check is made
        // before parsing.
        var header = ZKTecoPacket.Parse(raw, true) is { } result
            ? $"Cmd={result.Command} Reply={result.ReplyId} Session={result.SessionId} DataLen={result.Data.Length}"
            : "PARSE_FAILED";
        WriteLog($"← RECV [{ip}:{port}] {description ?? header}  ({raw.Length} bytes)\n{hex}");
    }

    public void LogEvent(string ip, int port, string eventDescription)
    {
        if (!_enabled) return;
        WriteLog($"⚡ EVENT [{ip}:{port}] {eventDescription}");
    }

    public void LogError(string ip, int port, string error, Exception? ex = null)
    {
        if (!_enabled) return;
        var msg = $"✗ ERROR [{ip}:{port}] {error}";
        if (ex is not null) msg += $"\n  {ex.Message}";
        WriteLog(msg);
    }

    private void WriteLog(string message)
    {
        try
        {
            // The file name uses the local date, so lines written after local midnight go to a new
            // file.
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            var filePath = Path.Combine(_logDirectory, $"protocol_{date}.log");
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var line = $"[{timestamp}] {message}\n";

            // The lock is per instance and keeps concurrent appends from this logger from
            // interleaving.
            lock (_lock)
            {
                File.AppendAllText(filePath, line);
            }
        }
        catch
        {
            // Logging failures are silent — never break business logic
        }
    }

    private static string ParseHeader(byte[] packet)
    {
        // Packets shorter than HeaderSize are never parsed, and a null Parse result is reported as
        // CHECKSUM_MISMATCH.
        if (packet.Length < ZKTecoPacket.HeaderSize) return "INVALID_PACKET";
        var result = ZKTecoPacket.Parse(packet, true);
        if (result is null) return "CHECKSUM_MISMATCH";
        return $"Cmd={result.Command} Reply={result.ReplyId} Session={result.SessionId} DataLen={result.Data.Length}";
    }

    private static string FormatHexDump(byte[] data)
    {
        if (data.Length == 0) return "  (empty)";

        var sb = new System.Text.StringBuilder();
        // For 20 bytes this gives two rows at offsets 0000 and 0010. The second row shows 4 bytes
        // and then 12 three-space blanks, so its ASCII column lines up with the first row.
        for (int i = 0; i < data.Length; i += 16)
        {
            sb.Append($"  {i:X4}: ");

            // Hex part
            for (int j = 0; j < 16; j++)
            {
                if (i + j < data.Length)
                    sb.Append($"{data[i + j]:X2} ");
                else
                    sb.Append("   ");

                // After the eighth byte an extra space splits each row into two groups of eight.
                if (j == 7) sb.Append(' '); // Mid separator
            }

            sb.Append(' ');

            // ASCII part
            for (int j = 0; j < 16 && i + j < data.Length; j++)
            {
                var b = data[i + j];
                // Only printable ASCII from 32 to 126 is shown as is, and every other byte shows
                // as a dot.
                sb.Append(b >= 32 && b <= 126 ? (char)b : '.');
            }

            sb.Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// AppendAllText opens and closes the file on each write, so no handle stays open.
    /// </summary>
    public void Dispose()
    {
        // Nothing to dispose
    }
}
