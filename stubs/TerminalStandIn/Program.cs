// Console host of the terminal stand-in (see Terminal.cs).
// Usage: TerminalStandIn [--ip 127.0.0.1] [--port 4370] [--key N] [--serial S] [--csv punches.csv]
using System.Net;
using TerminalStandIn;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];

var ip = options.GetValueOrDefault("ip", "127.0.0.1");
var port = int.Parse(options.GetValueOrDefault("port", "4370"));
var key = int.Parse(options.GetValueOrDefault("key", "0"));
var punches = options.TryGetValue("csv", out var csv) ? Punch.LoadCsv(csv) : new List<Punch>();

using var terminal = new Terminal(IPAddress.Parse(ip), port, key, punches)
{
    Serial = options.GetValueOrDefault("serial", "STANDIN0001"),
    Log = line => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}")
};
terminal.Start();
Console.WriteLine($"Terminal stand-in listening on {ip}:{terminal.Port} (comm key {key}, serial {terminal.Serial}, {punches.Count} stored punches)");
Console.WriteLine(terminal.Execute("help"));

string? line;
while ((line = Console.ReadLine()) is not null)
    Console.WriteLine(terminal.Execute(line));
// With no console input left (started in the background), it keeps serving until stopped.
await Task.Delay(Timeout.Infinite);
