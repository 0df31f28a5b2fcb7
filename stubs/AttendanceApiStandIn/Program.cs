// Console host of the attendance API stand-in (see AttendanceApi.cs).
// Usage: AttendanceApiStandIn --urls http://127.0.0.1:8080 --token TOKEN --devices devices.json [--known-codes 1001,1002]
using AttendanceApiStandIn;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];

var knownCodes = options.TryGetValue("known-codes", out var codes) ? codes.Split(',', StringSplitOptions.TrimEntries) : null;
await using var api = new AttendanceApi(options["devices"], options["token"], knownCodes)
{
    Log = line => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}")
};
await api.StartAsync(options.GetValueOrDefault("urls", "http://127.0.0.1:8080"));
Console.WriteLine($"Attendance API stand-in on {api.Url} (devices from {options["devices"]}, " +
    $"known codes: {(knownCodes is null ? "all" : string.Join(",", knownCodes))})");
await api.WaitForShutdownAsync();
