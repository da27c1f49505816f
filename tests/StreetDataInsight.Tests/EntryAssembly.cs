using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using StreetDataInsight.Host;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// C# finds this attribute by its full name, so a local internal declaration is enough where
    /// the runtime library has none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace StreetDataInsight.Tests
{
    /// <summary>
    /// OpenTK 2 names its X11 windows after the entry assembly and fails without one, as in xunit's test AppDomain (the
    /// OpenGL components make their windows when created, and the component server creates every component). Running the
    /// host's Main there once (with no arguments it only starts WinForms and prints its usage) makes Host.exe the entry assembly.
    /// </summary>
    internal static class EntryAssembly
    {
        [ModuleInitializer]
        internal static void Set()
        {
            // Main runs only when there is no entry assembly, so it is never run a second time
            // under a normal host.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(DocumentRunner).Assembly.Location, new string[0]);
        }
    }
}
