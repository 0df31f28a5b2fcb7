using System;
using System.Reflection;
using Xunit;

namespace ZKTecoSyncService.Tests
{
    /// <summary>
    /// Diagnostic test: Lists all available COM methods via reflection
    /// </summary>
    public class ComMethodsTest
    {
        [Fact]
        public void ListCOMMethods()
        {
            var type = typeof(zkemkeeper.CZKEMClass);
            
            Console.WriteLine("=== All public methods of CZKEMClass ===");
            // Only public instance members are listed; static and inherited-private members are
            // skipped.
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var parms = string.Join(", ", 
                    Array.ConvertAll(m.GetParameters(), p => $"{p.ParameterType.Name} {p.Name}"));
                Console.WriteLine($"  {m.ReturnType.Name} {m.Name}({parms})");
            }
            
            // This test exists only to print the driver's method signatures, so it has no real
            // condition to check.
            Assert.True(true); // Always pass - this is diagnostic
        }
    }
}
