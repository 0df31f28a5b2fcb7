using Microsoft.Extensions.Logging;

namespace ZKTecoSyncService.Protocol;

/// <summary>
/// Normaliza timestamps retornados pelo dispositivo ZKTeco para UTC.
///
/// Política de normalização:
///  - Raw      → DateTimeKind.Utc com mesmos campos (sem correção)
///  - UTC      → DateTimeKind.Utc com mesmos campos
///  - Local    → interpreta os campos no timezone local do servidor e converte para UTC
///  - ConfiguredTimeZone → converte usando o TimeZoneId configurado
/// </summary>
public sealed class DeviceTimeNormalizer
{
    private readonly DeviceTimeMode _mode;
    private readonly TimeZoneInfo? _deviceTimeZone;
    private readonly ILogger? _logger;
    /// <summary>
    /// Not synchronized; concurrent first calls may log the Local warning more than once.
    /// </summary>
    private bool _warningEmitted;

    public DeviceTimeMode Mode => _mode;

    public DeviceTimeNormalizer(string mode, string? timeZoneId = null, ILogger? logger = null)
    {
        _logger = logger;

        // Parse mode (fallback: Local)
        if (!Enum.TryParse<DeviceTimeMode>(mode, ignoreCase: true, out var parsedMode))
            _mode = DeviceTimeMode.Local;
        else
            _mode = parsedMode;

        // Parse timezone
        if (_mode == DeviceTimeMode.ConfiguredTimeZone && !string.IsNullOrEmpty(timeZoneId))
        {
            try
            {
                _deviceTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                _logger?.LogWarning("[DeviceTime] TimeZoneId '{TimeZoneId}' not found — falling back to Local",
                    timeZoneId);
                _mode = DeviceTimeMode.Local;
            }
        }
    }

    public DateTime NormalizeToUtc(int year, int month, int day, int hour, int minute, int second)
    {
        DateTime utc;

        switch (_mode)
        {
            case DeviceTimeMode.Raw:
                // Raw and UTC produce the same result; both stamp the device fields as UTC without
                // conversion.
                utc = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
                break;

            case DeviceTimeMode.UTC:
                utc = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
                break;

            case DeviceTimeMode.ConfiguredTimeZone:
                if (_deviceTimeZone is not null)
                {
                    var unspecified = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
                    // Throws for a time that does not exist in the zone, such as one inside a DST
                    // spring-forward gap.
                    utc = TimeZoneInfo.ConvertTimeToUtc(unspecified, _deviceTimeZone);
                    break;
                }
                // fall through to Local if timezone is null
                goto case DeviceTimeMode.Local;

            case DeviceTimeMode.Local:
            default:
                if (!_warningEmitted)
                {
                    _logger?.LogWarning(
                        "[DeviceTime] WARNING: DeviceTime.Mode=Local — timestamps are interpreted using server local timezone ({ServerTz}). "
                        + "Set DeviceTime.Mode to UTC or Raw after physical device testing.",
                        TimeZoneInfo.Local.Id);
                    _warningEmitted = true;
                }
                // Treat fields as local, then convert to UTC
                var local = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                // Uses the server zone; ambiguous fall-back times resolve to one offset, and
                // nonexistent ones are still shifted.
                utc = local.ToUniversalTime();
                break;
        }

        // Basic drift guard: warn if timestamp is suspiciously far in the future/past
        var now = DateTime.UtcNow;
        if (utc > now.AddHours(24))
        {
            _logger?.LogWarning("[DeviceTime] Suspicious future timestamp: {DeviceTime:O} (now={Now:O}, diff={DiffHours:F1}h)",
                utc, now, (utc - now).TotalHours);
        }
        else if (utc < now.AddYears(-2))
        {
            _logger?.LogWarning("[DeviceTime] Suspicious past timestamp: {DeviceTime:O} (now={Now:O}, diff={DiffHours:F1}h)",
                utc, now, (now - utc).TotalHours);
        }

        return utc;
    }
}
