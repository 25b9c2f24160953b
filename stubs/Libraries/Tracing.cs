// Stand-in for Obrotro.Diagnostics.Tracing, the maker's trace-module library. Only the members that the
// update agent calls: each trace is written as "module level: message" to the System.Diagnostics.Trace listeners.
using System;
using System.Globalization;
using System.Reflection;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Base class of a trace module's installer; its TraceModuleAttribute names the module.
    /// </summary>
    public abstract class TraceModuleInstaller
    {
    }

    /// <summary>
    /// Names the trace module of an installer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TraceModuleAttribute : Attribute
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public TraceModuleAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Module name.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// A named trace module.
    /// </summary>
    public class TraceModule
    {
        private readonly string m_Name;

        /// <summary>
        /// Constructor.
        /// </summary>
        public TraceModule(string name)
        {
            m_Name = name;
        }

        /// <summary>Traces an informational message.</summary>
        public void TraceInformation(string message) => Write("Information", message);

        /// <summary>Traces a warning.</summary>
        public void TraceWarning(string message) => Write("Warning", message);

        /// <summary>Traces an error.</summary>
        public void TraceError(string message) => Write("Error", message);

        /// <summary>Traces a verbose message.</summary>
        public void TraceVerbose(string message) => Write("Verbose", message);

        private void Write(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine($"{m_Name} {level}: {message}");
        }
    }

    /// <summary>
    /// The trace module named by the TraceModuleAttribute of TInstaller.
    /// </summary>
    public abstract class TraceModule<TInstaller> where TInstaller : TraceModuleInstaller
    {
        private static readonly TraceModule Module = new TraceModule(typeof(TInstaller).GetCustomAttribute<TraceModuleAttribute>().Name);

        /// <summary>
        /// Traces an informational message, formatted with its arguments.
        /// </summary>
        public static void TraceInformation(string format, params object[] args)
        {
            Module.TraceInformation(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Traces an error.
        /// </summary>
        public static void TraceError(string message)
        {
            Module.TraceError(message);
        }
    }
}
