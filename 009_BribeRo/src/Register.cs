/*
 * Reads a named integer from a fixed current-user registry key, giving 0 when the key or value is
 * missing; the constants are value names.
 */
using Microsoft.Win32;

namespace BribeRo
{
    public static class Register
    {
        public const string LinearUnitsKey = "LinearUnits_h296641101";
        public const string AngularUnitsKey = "AngularUnits_h2644871698";

        public static int GetIntRegistryValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Daltalia\Beldelin"))
                return (int?)key?.GetValue(name) ?? 0;
        }
    }
}
