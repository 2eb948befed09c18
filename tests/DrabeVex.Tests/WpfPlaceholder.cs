using System;
using System.Reflection;
using System.Reflection.Emit;

namespace DrabeVex.Tests
{
    /// <summary>
    /// Mono has no WPF. FileP2P holds an App.Device, a class nested in the WPF App, so loading
    /// FileP2P loads App and its base System.Windows.Application, and LogP2P's call of App.AddLog
    /// lays out App's static LogWindow (a System.Windows.Window). This answers the failed load of
    /// PresentationFramework with an empty in-memory assembly that declares those two base classes,
    /// so the handlers' types load; no WPF code exists or runs (AddLog itself fails to compile and
    /// LogP2P logs that).
    /// </summary>
    public static class WpfPlaceholder
    {
        private static Assembly placeholder;

        public static void Install()
        {
            lock (typeof(WpfPlaceholder))
            {
                if (placeholder != null)
                    return;
                var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
                var module = builder.DefineDynamicModule("PresentationFramework");
                module.DefineType("System.Windows.Application", TypeAttributes.Public).CreateType();
                module.DefineType("System.Windows.Window", TypeAttributes.Public).CreateType();
                placeholder = builder;
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == "PresentationFramework" ? placeholder : null;
            }
        }
    }
}
