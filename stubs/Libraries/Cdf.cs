// Stand-in for Obrotro.Xaxd.Cdf.Net, the maker's CDF trace facility, whose collector is a host program that
// cannot be had here. Only the members that Log.cs calls: each trace is written as one line to the
// System.Diagnostics.Trace listeners.
using System;

namespace Obrotro.Xaxd.Cdf.Net
{
    /// <summary>
    /// CDF trace categories and severity levels.
    /// </summary>
    public class Trace
    {
        /// <summary>
        /// Kind of a trace message.
        /// </summary>
        public enum Category
        {
            Message,
            Error,
            EntryAndExit,
        }

        /// <summary>
        /// Severity of a trace message, in rising verbosity.
        /// </summary>
        public enum SeverityLevel
        {
            ERROR = 1,
            INFO = 2,
            DETAILED_DEBUG = 3,
        }
    }

    /// <summary>
    /// Records the traces of one CDF trace module.
    /// </summary>
    public class CdfRecorder
    {
        private readonly string m_ModuleName;

        /// <summary>
        /// Makes the recorder of a trace module type.
        /// </summary>
        public CdfRecorder(Type traceModule)
        {
            m_ModuleName = traceModule.Name;
        }

        /// <summary>
        /// Writes one trace line: module, category, level and message.
        /// </summary>
        public void LogTrace(Trace.Category category, Trace.SeverityLevel level, string message)
        {
            System.Diagnostics.Trace.WriteLine($"{m_ModuleName} {category} {level}: {message}");
        }
    }
}
