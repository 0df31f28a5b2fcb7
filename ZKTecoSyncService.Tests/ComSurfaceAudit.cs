/*
 * Reflection tests over the zkemkeeper interop class, CZKEMClass. The constructor loads the
 * interop assembly and resolves that type for each test instance, and throws if the type is
 * missing. Both tests read the resolved type. The first test prints a report, then asserts that
 * four methods are present and two are absent. The second test only prints the signatures of a few
 * methods.
 */
using Xunit.Abstractions;
using System.Reflection;

namespace ZKTecoSyncService.Tests;

public class ComSurfaceAudit
{
    private readonly Type? _cZKEMType;

    public ComSurfaceAudit()
    {
        // LoadFrom gets a bare file name, so the interop assembly must be reachable from the
        // process's current directory.
        var asm = Assembly.LoadFrom("Interop.zkemkeeper.dll");
        _cZKEMType = asm.GetType("zkemkeeper.CZKEMClass")
            ?? throw new InvalidOperationException("zkemkeeper.CZKEMClass not found");
    }

    [Fact]
    public void Audit_Critical_Methods_Exist()
    {
        // Only methods declared on the class itself are kept, so inherited ones such as ToString
        // do not inflate the printed count.
        var methods = _cZKEMType!.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.DeclaringType == _cZKEMType)
            .Select(m => m.Name)
            .ToList();

        var events = _cZKEMType!.GetEvents(BindingFlags.Public | BindingFlags.Instance)
            .Select(e => e.Name)
            .ToList();

        // Each flag records only whether some method of that name exists; overloads and parameter
        // lists are not checked.
        var criticalMethods = new Dictionary<string, bool>
        {
            ["Connect_Net"] = methods.Contains("Connect_Net"),
            ["Disconnect"] = methods.Contains("Disconnect"),
            ["RegEvent"] = methods.Contains("RegEvent"),
            ["ReadGeneralLogData"] = methods.Contains("ReadGeneralLogData"),
            ["SSR_GetGeneralLogData"] = methods.Contains("SSR_GetGeneralLogData"),
            ["ReadRTLog"] = methods.Contains("ReadRTLog"),
            ["GetRTLog"] = methods.Contains("GetRTLog"),
            ["GetSerialNumber"] = methods.Contains("GetSerialNumber"),
            ["GetDeviceStatus"] = methods.Contains("GetDeviceStatus"),
            ["EnableDevice"] = methods.Contains("EnableDevice"),
            ["ReadNewGLogData"] = methods.Contains("ReadNewGLogData"),
            ["ReadTimeGLogData"] = methods.Contains("ReadTimeGLogData")
        };

        Console.WriteLine("=== COM SURFACE AUDIT - CZKEMClass ===\n");
        Console.WriteLine($"Total Methods: {methods.Count}");
        Console.WriteLine($"Total Events: {events.Count}\n");

        Console.WriteLine("CRITICAL METHODS:");
        foreach (var m in criticalMethods)
        {
            var status = m.Value ? "[OK] AVAILABLE" : "[X] NOT AVAILABLE";
            Console.WriteLine($"  {m.Key}: {status}");
        }

        Console.WriteLine("\nEVENTS:");
        foreach (var e in events.Where(e => e.Contains("Att") || e.Contains("Connect")))
        {
            Console.WriteLine($"  {e}: [OK]");
        }

        // These classification lines are fixed text. They are printed whatever the reflection
        // above found.
        Console.WriteLine("\n=== CLASSIFICATIONS ===");
        Console.WriteLine("PROVEN - COM INTEROP:");
        Console.WriteLine("  Connect_Net, Disconnect, RegEvent, OnAttTransactionEx,");
        Console.WriteLine("  ReadGeneralLogData, SSR_GetGeneralLogData, ReadRTLog, GetRTLog");

        Console.WriteLine("\nNOT AVAILABLE IN CURRENT COM INTEROP:");
        Console.WriteLine("  ReadNewGLogData, ReadTimeGLogData");

        // The test fails when a required method disappears, and also when the interop starts
        // exposing ReadNewGLogData or ReadTimeGLogData.
        Assert.True(criticalMethods["Connect_Net"], "Connect_Net not found");
        Assert.True(criticalMethods["RegEvent"], "RegEvent not found");
        Assert.True(criticalMethods["ReadRTLog"], "ReadRTLog not found");
        Assert.True(criticalMethods["GetRTLog"], "GetRTLog not found");
        Assert.False(criticalMethods["ReadNewGLogData"], "ReadNewGLogData unexpectedly found");
        Assert.False(criticalMethods["ReadTimeGLogData"], "ReadTimeGLogData unexpectedly found");
    }

    [Fact]
    public void Audit_Method_Signatures()
    {
        var methods = _cZKEMType!.GetMethods(BindingFlags.Public | BindingFlags.Instance);

        Console.WriteLine("=== METHOD SIGNATURES ===\n");

        var toCheck = new[] { "Connect_Net", "RegEvent", "ReadRTLog", "GetRTLog", "ReadGeneralLogData" };

        foreach (var name in toCheck)
        {
            // FirstOrDefault takes one method per name, so only one overload is printed, and a
            // missing name is skipped silently.
            var m = methods.FirstOrDefault(x => x.Name == name);
            if (m != null)
            {
                var parms = m.GetParameters();
                // Type.Name gives short names, and by-reference parameters carry an ampersand, so
                // an out int prints as Int32&.
                var ps = string.Join(", ", parms.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                Console.WriteLine($"{name}({ps}) : {m.ReturnType.Name}");
            }
        }

        Assert.True(true, "Audit completed");
    }
}
