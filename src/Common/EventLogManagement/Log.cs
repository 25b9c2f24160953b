/*
 * Fans each log call out to a set of sinks picked from application settings: CDF tracing, console,
 * a debug sink, a synchronous file writer, or an asynchronous CSV file writer fed through a
 * bounded channel. Init reads the settings once and builds the base source module and the sink
 * list. The public Trace*, DebugMsg and IsEnabled methods then consult that list, format the
 * message at most once, and hand it to every sink that accepts it. The sink array is replaced as a
 * whole under a lock by Init, FixedLogSink and the file logging start and stop methods, while
 * readers iterate whatever array they last saw. Both file sinks share the static size and
 * idle-hour limits and rotate the file into an "old" subfolder when either is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;

using Obrotro.Xaxd.DistributedTracing;

using static Obrotro.Xaxd.Cdf.Net.Trace;

namespace Obrotro.UpdateServices.EventLogManagement
{
    using Diagnostics = System.Diagnostics;

    public static class Log
    {
        /// <summary>
        /// Copy-on-write array: writers build a new array under LockObject and swap the reference,
        /// so Trace and IsEnabled can enumerate a snapshot without locking.
        /// </summary>
        private static LogSink[] m_TraceSinks = Array.Empty<LogSink>();
        /// <summary>
        /// Wrapper around the caller-supplied ILogSink, kept so the setter can find and remove the
        /// previous wrapper from the sink array.
        /// </summary>
        private static UnitTestLogSink m_FixedLogSink = null;
        /// <summary>
        /// Only the synchronous file sink is tracked here; the async variant created by Init is
        /// not, so StartFileLogging and StopFileLogging do not touch it.
        /// </summary>
        private static FileLogSink m_FileLogSink = null;
        /// <summary>
        /// Non-null once Init has got as far as building it; also the source used by every overload
        /// that takes no LogSourceModule.
        /// </summary>
        private static LogSourceModule m_BaseSourceModule = null;

        private static readonly object LockObject = new object();
        /// <summary>
        /// Static, so it is shared by every FileLogSink instance and serialises their rotation and
        /// writes.
        /// </summary>
        private static readonly object m_FileLogLock = new object();

        /// <summary>
        /// Set from the LogLocation setting; when true every formatted message is prefixed with a
        /// caller's file name and line.
        /// </summary>
        private static bool m_IncludeLocationInfo;

        /// <summary>
        /// Idle-time rotation limit; zero disables it. Read by both file sinks.
        /// </summary>
        private static TimeSpan m_HoursToKeep = TimeSpan.Zero;
        /// <summary>
        /// Size rotation limit, in bytes once Init has converted it; zero, the result of a missing
        /// or unparsable setting, disables size rotation.
        /// </summary>
        private static long m_KBytesToKeep;

        public static ILogSink FixedLogSink
        {
            get
            {
                // Returns the wrapped ILogSink, or null when none was ever assigned.
                return m_FixedLogSink?.Sink;
            }
            set
            {
                lock (LockObject)
                {
                    // On the first assignment the wrapper is null and Remove finds nothing, so at
                    // most one fixed sink wrapper is in the array; the new one is appended last.
                    var newTraceSinks = m_TraceSinks.ToList();
                    newTraceSinks.Remove(m_FixedLogSink);
                    m_FixedLogSink = new UnitTestLogSink { Sink = value };
                    newTraceSinks.Add(m_FixedLogSink);
                    m_TraceSinks = newTraceSinks.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads "&lt;prefix&gt;Level", e.g. prefix "LogToFile" reads LogToFileLevel; a value of 3
        /// becomes (SeverityLevel)3, and a missing or non-integer value leaves DETAILED_DEBUG. The
        /// number is cast without a range check.
        /// </summary>
        private static SeverityLevel GetLogLevelFromConfig(string configPrefix)
        {
            var result = SeverityLevel.DETAILED_DEBUG;   // Default log level
            if (int.TryParse(
                ConfigurationManager.AppSettings[configPrefix + "Level"],
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out var thisLevel))
            {
                result = (SeverityLevel)thisLevel;
            }

            return result;
        }

        /// <summary>
        /// Only the first successful call reads configuration; once m_BaseSourceModule exists,
        /// later calls leave sinks empty and the concatenation at the end adds nothing. An
        /// exception thrown before the base module is built leaves it null, so a later call reads
        /// the settings again.
        /// </summary>
        public static void Init(Type cdfTraceModule, string baseModuleName)
        {
            lock (LockObject)
            {
                var sinks = new List<LogSink>();

                if (m_BaseSourceModule == null)
                {
                    try
                    {
                        var overWriteLogFile = false;
                        var enableCdfLogging = false;

                        var modulesToLog = new List<string>();
                        var moduleString = ConfigurationManager.AppSettings["ModulesToLog"];
                        if (!string.IsNullOrEmpty(moduleString))
                        {
                            // Comma-separated names are trimmed, e.g. "Core, Net*" yields "Core"
                            // and "Net*"; each sink turns them into wildcard patterns.
                            modulesToLog.AddRange(moduleString.Split(',').Select(p => p.Trim()));
                        }

                        if (ConfigurationManager.AppSettings["LogToConsole"] == "1")
                        {
                            sinks.Add(new ConsoleLogSink(GetLogLevelFromConfig("LogToConsole"), modulesToLog));
                        }

                        if (ConfigurationManager.AppSettings["LogToDebug"] == "1")
                        {
                            sinks.Add(new DebugLogSink(GetLogLevelFromConfig("LogToDebug"), modulesToLog));
                        }

                        if (ConfigurationManager.AppSettings["LogToCDF"] == "1")
                        {
                            sinks.Add(new CdfLogSink());
                            enableCdfLogging = true;
                        }

                        if (ConfigurationManager.AppSettings["OverwriteLogFile"] == "1")
                        {
                            overWriteLogFile = true;
                        }

                        var logFileName = ConfigurationManager.AppSettings["LogFileName"];
                        if (!string.IsNullOrEmpty(logFileName))
                        {
                            try
                            {
                                // Expands variables such as %TEMP% in the configured path; if
                                // expansion throws, the raw text is kept.
                                logFileName = Environment.ExpandEnvironmentVariables(logFileName);
                            }
                            catch (Exception)
                            {
                                // no-op
                            }

                            // LogToFileAsync selects the channel-backed CSV writer; both file
                            // sinks take their threshold from LogToFileLevel.
                            if (ConfigurationManager.AppSettings["LogToFileAsync"] == "1")
                            {
                                var logSink = new FileLogSinkAsync(
                                    GetLogLevelFromConfig("LogToFile"),
                                    logFileName,
                                    overWriteLogFile,
                                    modulesToLog);
                                sinks.Add(logSink);
                            }
                            else
                            {
                                m_FileLogSink = new FileLogSink(
                                    GetLogLevelFromConfig("LogToFile"),
                                    logFileName,
                                    overWriteLogFile,
                                    modulesToLog);

                                sinks.Add(m_FileLogSink);
                            }
                        }

                        // A missing LogToCDF key reads as null, not "0", so a config with no
                        // logging keys at all still gets the CDF sink.
                        if (sinks.Count == 0 && ConfigurationManager.AppSettings["LogToCDF"] != "0")
                        {
                            // There were no configured sinks, and CDF logging is not explicitly disabled.  Default to CDF.
                            sinks.Add(new CdfLogSink());
                            enableCdfLogging = true;
                        }

                        // If LogLocation is "1" then include cs file, line number, and method name with each log.
                        // Warning: This impacts performance.
                        m_IncludeLocationInfo = ConfigurationManager.AppSettings["LogLocation"] == "1";

                        // The cdfTraceModule argument is used only when a CDF sink was added;
                        // otherwise the module is built from the name alone.
                        m_BaseSourceModule = enableCdfLogging ? new LogSourceModule(baseModuleName, cdfTraceModule) : new LogSourceModule(baseModuleName);
                        // A value of "24" gives a 24-hour idle limit; an unparsable value leaves
                        // the field as it was, initially zero.
                        if (int.TryParse(ConfigurationManager.AppSettings["HoursToKeep"], out var hoursToKeep))
                        {
                            m_HoursToKeep = TimeSpan.FromHours(hoursToKeep);
                        }

                        // A failed parse writes 0 into m_KBytesToKeep; "512" becomes 512 * 1024 =
                        // 524288 bytes after the next line.
                        long.TryParse(ConfigurationManager.AppSettings["KBytesToKeep"], out m_KBytesToKeep);
                        m_KBytesToKeep *= 1024;     // Convert Kilobytes to Bytes
                    }
                    catch (Exception e)
                    {
                        // Goes through the current m_TraceSinks, which does not yet hold the sinks
                        // built in this call, so only earlier sinks such as a fixed sink can
                        // receive it.
                        TraceErr("Exception thrown during init {0}", e);
                    }
                }

                // Appends rather than replaces, keeping a fixed sink or a file sink registered
                // earlier; sinks built before a caught exception are still added.
                m_TraceSinks = m_TraceSinks.Concat(sinks).ToArray();
            }
        }

        #region DebugMsg

        /// <summary>
        /// Calls are removed at compile time from callers built without the DEBUG symbol, argument
        /// evaluation included.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(object obj)
        {
            DebugMsg(m_BaseSourceModule, obj);
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, object obj)
        {
            // Routing through "{0}" keeps braces inside the object's text from being read as
            // format items; a null object logs as "null".
            Trace(source, Category.Message, SeverityLevel.INFO, "{0}", obj ?? "null");
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(string format, params object[] args)
        {
            DebugMsg(m_BaseSourceModule, format, args);
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, string format, params object[] args)
        {
            Trace(source, Category.Message, SeverityLevel.INFO, format, args);
        }

        #endregion DebugMsg

        #region Logging

        public static void TraceEntryExit(string format, params object[] args)
        {
            TraceEntryExit(m_BaseSourceModule, format, args);
        }

        /// <summary>
        /// The int level is cast to SeverityLevel further down without a range check.
        /// </summary>
        public static void TraceEntryExit(int level, string format, params object[] args)
        {
            TraceEntryExit(m_BaseSourceModule, level, format, args);
        }

        public static void TraceEntryExit(LogSourceModule source, int logLevel, string format, params object[] args)
        {
            Trace(source, Category.EntryAndExit, logLevel, format, args);
        }

        public static void TraceEntryExit(LogSourceModule source, string format, params object[] args)
        {
            // Entry/exit traces default to DETAILED_DEBUG, the level UnitTestLogSink maps back to
            // the level-less TraceEntryExit overload.
            Trace(source, Category.EntryAndExit, SeverityLevel.DETAILED_DEBUG, format, args);
        }

        public static void TraceMsg(int logLevel, string format, params object[] args)
        {
            TraceMsg(m_BaseSourceModule, logLevel, format, args);
        }

        public static void TraceMsg(LogSourceModule source, int logLevel, string format, params object[] args)
        {
            Trace(source, Category.Message, logLevel, format, args);
        }

        public static void TraceMsg(string format, params object[] args)
        {
            TraceMsg(m_BaseSourceModule, format, args);
        }

        public static void TraceMsg(LogSourceModule source, string format, params object[] args)
        {
            // Messages default to INFO, the level UnitTestLogSink maps back to the level-less
            // TraceMsg overload.
            Trace(source, Category.Message, SeverityLevel.INFO, format, args);
        }

        public static void TraceErr(string format, params object[] args)
        {
            TraceErr(m_BaseSourceModule, format, args);
        }

        public static void TraceErr(LogSourceModule source, string format, params object[] args)
        {
            // Both TraceErr overloads end here, so errors are logged at ERROR severity in the
            // Error category.
            Trace(source, Category.Error, SeverityLevel.ERROR, format, args);
        }

        /// <summary>
        /// Lets callers skip building costly arguments: true when at least one sink would accept
        /// this source, category and level, and false when there are no sinks.
        /// </summary>
        public static bool IsEnabled(LogSourceModule source, Category category, int level)
        {
            return IsEnabled(source, category, (SeverityLevel)level);
        }

        public static bool IsEnabled(LogSourceModule source, Category category, SeverityLevel level)
        {
            return m_TraceSinks.Any(sink => sink.Enabled(source, category, level));
        }

        public static bool IsEnabled(Category category, int level)
        {
            return IsEnabled(category, (SeverityLevel)level);
        }

        public static bool IsEnabled(Category category, SeverityLevel level)
        {
            // Same check, using the base module set by Init.
            return m_TraceSinks.Any(sink => sink.Enabled(m_BaseSourceModule, category, level));
        }

        private static void Trace(LogSourceModule source, Category category, int level, string format, params object[] args)
        {
            Trace(source, category, (SeverityLevel)level, format, args);
        }

        /// <summary>
        /// Formats lazily: the message is built only when the first accepting sink is found and is
        /// then reused for every later sink, so nothing is formatted when no sink is enabled.
        /// Formatting uses the invariant culture.
        /// </summary>
        private static void Trace(LogSourceModule source, Category category, SeverityLevel level, string format, params object[] args)
        {
            string message = null;

            foreach (var sink in m_TraceSinks)
            {
                if (sink.Enabled(source, category, level))
                {
                    if (message == null)
                    {
                        try
                        {
                            if (m_IncludeLocationInfo)
                            {
                                var sb = new StringBuilder();
                                FormatLocationInfo(sb);
                                sb.AppendFormat(CultureInfo.InvariantCulture, format, args);
                                message = sb.ToString();
                            }
                            else
                            {
                                // With no arguments and no location prefix the format string is
                                // logged verbatim, so text such as "{x}" is not parsed as a format
                                // item.
                                if (args.Length == 0)
                                {
                                    message = format;
                                }
                                else
                                {
                                    message = string.Format(CultureInfo.InvariantCulture, format, args);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A bad format or a mismatched argument count still produces a log
                            // line carrying the format string and the exception text, instead of
                            // throwing to the caller.
                            message = "Message format \"" + format + "\" failed:\n" + e;
                        }
                    }
                    // Each sink is isolated: an exception from one sink is swallowed so later
                    // sinks in the array still receive the message.
                    try
                    {
                        sink.Trace(source, category, level, message);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Best effort: any failure, or a frame with no file information, leaves the builder
        /// unchanged.
        /// </summary>
        private static void FormatLocationInfo(StringBuilder sb)
        {
            try
            {
                // Skips the three innermost frames counted from this method, so which caller frame
                // is reported depends on how many overload hops the entry point took before
                // reaching Trace.
                var frame = (new StackTrace(3, true)).GetFrame(0);
                var fileName = frame.GetFileName();
                if (!string.IsNullOrEmpty(fileName))
                {
                    // Pads to fixed columns, e.g. "Worker.cs" left-aligned in 30 characters and
                    // then "L42" in six (L plus five), so message text lines up.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -30} ", Path.GetFileName(fileName));
                    var lineNo = frame.GetFileLineNumber();
                    if (lineNo > 0)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "L{0, -5} ", lineNo);
                    }
                }
            }
            catch { }
        }

        #endregion Logging

        #region File Logging

        /// <summary>
        /// Replaces any existing synchronous file sink with a new one for the given file, disposing
        /// the old writer first so its handle is released before the new sink opens the file.
        /// modulesToLog follows the same wildcard rules as the ModulesToLog setting.
        /// </summary>
        public static void StartFileLogging(SeverityLevel maxLogLevel, string logFileSpec, bool overwriteLogFile, IList<string> modulesToLog)
        {
            lock (LockObject)
            {
                var newTraceSinks = m_TraceSinks.ToList();
                if (m_FileLogSink != null)
                {
                    newTraceSinks.Remove(m_FileLogSink);
                    ((IDisposable)m_FileLogSink).Dispose();
                }

                m_FileLogSink = new FileLogSink(maxLogLevel, logFileSpec, overwriteLogFile, modulesToLog);
                newTraceSinks.Add(m_FileLogSink);

                // Publishing the new array in one assignment means a concurrent Trace sees either
                // the old or the new set of sinks, never a partial one.
                m_TraceSinks = newTraceSinks.ToArray();
            }
        }

        /// <summary>
        /// Removes and disposes the synchronous file sink; the field keeps its reference, and a
        /// repeated dispose is absorbed by the sink's disposed flag.
        /// </summary>
        public static void StopFileLogging()
        {
            lock (LockObject)
            {
                if (m_FileLogSink != null)
                {
                    var newTraceSinks = m_TraceSinks.ToList();
                    newTraceSinks.Remove(m_FileLogSink);
                    ((IDisposable)m_FileLogSink).Dispose();

                    m_TraceSinks = newTraceSinks.ToArray();
                }
            }
        }

        #endregion File Logging

        #region Trace Sinks

        // This class encapsulates the different logging mechanisms
        private abstract class LogSink
        {
            /// <summary>
            /// Log.Trace asks this before formatting, and calls Trace only for sinks that returned
            /// true.
            /// </summary>
            public abstract bool Enabled(LogSourceModule source, Category category, SeverityLevel level);
            public abstract void Trace(LogSourceModule source, Category category, SeverityLevel level, string message);
        }

        // This class is for log messages from unit tests
        private class UnitTestLogSink : LogSink
        {
            /// <summary>
            /// Assigned by the FixedLogSink setter.
            /// </summary>
            internal ILogSink Sink { get; set; } = null;

            /// <summary>
            /// Accepts everything, so a test sink sees every message regardless of module or level.
            /// </summary>
            public override bool Enabled(LogSourceModule source, Category category, SeverityLevel level)
            {
                return true;
            }

            /// <summary>
            /// Maps each category back to the matching ILogSink overload; INFO messages and
            /// DETAILED_DEBUG entry/exit use the level-less overloads, mirroring the defaults of
            /// Log's own TraceMsg and TraceEntryExit.
            /// </summary>
            public override void Trace(LogSourceModule source, Category category, SeverityLevel level, string message)
            {
                switch (category)
                {
                    case Category.Message:
                        if (level == SeverityLevel.INFO)
                        {
                            Sink.TraceMsg(message, source);
                        }
                        else
                        {
                            Sink.TraceMsg(level, message, source);
                        }
                        break;

                    case Category.Error:
                        Sink.TraceErr(message, source);
                        break;

                    case Category.EntryAndExit:
                        if (level == SeverityLevel.DETAILED_DEBUG)
                        {
                            Sink.TraceEntryExit(message, source);
                        }
                        else
                        {
                            Sink.TraceEntryExit(level, message, source);
                        }
                        break;

                    // Categories other than the three above are delivered as leveled messages.
                    default:
                        Sink.TraceMsg(level, message, source);
                        break;
                }
            }
        }

        // This class is to log information via cdf
        private class CdfLogSink : LogSink
        {
            /// <summary>
            /// Accepts only when the source module has a CDF recorder; level and category are left
            /// to the recorder.
            /// </summary>
            public override bool Enabled(LogSourceModule source, Category category, SeverityLevel level)
            {
                return source.CdfRecorder != null;
            }

            public override void Trace(LogSourceModule source, Category category, SeverityLevel level, string message)
            {
                var trace = source.CdfRecorder;
                if (trace != null)
                {
                    // The current Activity belongs to the calling context, so its properties are
                    // read here on the caller's thread.
                    var activity = Diagnostics.Activity.Current;
                    if (activity != null)
                    {
                        var activityProperties = new Dictionary<string, object>();
                        ActivityLoggingHelper.CollectActivityProperties(activityProperties, activity, includeTags: true, includeBaggage: false);
                        if (activityProperties.Count > 0)
                        {
                            // Layout example: message "done" with one property a=1 becomes done, a
                            // NUL, then "a"="1"; a property with a null value is written as just
                            // its quoted key.
                            var cdfMsg = new StringBuilder(message);
                            // cdfMsg can be split into Message,Data with \0 separator, so trailing \0 indicates Data is empty.
                            cdfMsg.Append('\0');
                            var first = true;
                            foreach (var keyValuePair in activityProperties)
                            {
                                if (first)
                                {
                                    first = false;
                                }
                                else
                                {
                                    cdfMsg.Append(',');
                                }

                                cdfMsg.Append('"').Append(keyValuePair.Key).Append('"');
                                if (keyValuePair.Value is not null)
                                {
                                    cdfMsg.Append("=\"").Append(keyValuePair.Value).Append('"');
                                }
                            }
                            message = cdfMsg.ToString();
                        }
                    }
                    // Without an activity, or with no properties, the message goes out unchanged.
                    trace.LogTrace(category, level, message);
                }
            }
        }

        // Common methods for sinks to the console and to the debugger output window
        private abstract class SimpleLogSink : LogSink
        {
            /// <summary>
            /// Compiled wildcard patterns; an empty list means every module matches.
            /// </summary>
            private readonly IList<Regex> ModulesToLog = new List<Regex>();

            private readonly SeverityLevel m_MaxLevel;

            /// <summary>
            /// Null or empty names are skipped; each remaining name becomes a case-insensitive,
            /// unanchored regex, so it matches anywhere inside the module name.
            /// </summary>
            protected SimpleLogSink(SeverityLevel maxLevel, IEnumerable<string> modulesToLog)
            {
                m_MaxLevel = maxLevel;
                if (modulesToLog != null)
                {
                    foreach (var module in modulesToLog)
                    {
                        if (!string.IsNullOrEmpty(module))
                        {
                            var regexSearch = module;

                            // Avoid consuming escped  characters
                            regexSearch = regexSearch.Replace(@"\", @"\\");
                            // Backslashes are doubled first so the escapes added by the next
                            // replacements are not doubled themselves, and dots are escaped before
                            // '?' becomes '.', so that wildcard dot stays live. Example:
                            // "Net*.Core?" becomes Net.*?\.Core. and "Svc Host" becomes Svc\sHost.
                            regexSearch = regexSearch.Replace(@".", @"\.");
                            regexSearch = regexSearch.Replace("?", ".");
                            regexSearch = regexSearch.Replace("*", ".*?");
                            regexSearch = regexSearch.Replace(" ", @"\s");

                            ModulesToLog.Add(new Regex(regexSearch, RegexOptions.IgnoreCase | RegexOptions.Compiled));
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true for an empty list; otherwise true when any pattern matches.
            /// </summary>
            private bool IsMatch(string searchPhrase)
            {
                if (ModulesToLog.Count == 0)
                {
                    return true;
                }

                return ModulesToLog.Any(regex => regex.IsMatch(searchPhrase));
            }

            /// <summary>
            /// Passes when the module matches the filters and the level's numeric value is at most
            /// the configured maximum.
            /// </summary>
            public override bool Enabled(LogSourceModule source, Category category, SeverityLevel level)
            {
                return ((ModulesToLog.Count == 0 || IsMatch(source.ModuleName)) && (level <= m_MaxLevel));
            }
        }

        // Trace messages to stdout
        private class ConsoleLogSink : SimpleLogSink
        {
            public ConsoleLogSink(SeverityLevel maxLevel, IEnumerable<string> modulesToLog)
                : base(maxLevel, modulesToLog)
            {
            }

            public override void Trace(LogSourceModule source, Category category, SeverityLevel level, string message)
            {
                // The per-instance lock keeps lines from concurrent callers from interleaving on
                // the console.
                lock (this)
                {
                    // Rechecks acceptance across every registered sink, not only this one, before
                    // writing.
                    if (Log.IsEnabled(source, category, level))
                    {
                        // Output is "module:message", e.g. "Core:started".
                        Console.WriteLine(@"{0}:{1}", source.ModuleName, message);
                    }
                }
            }
        }

        // Sink for the debug output window; messages are not written
        private class DebugLogSink : SimpleLogSink
        {
            public DebugLogSink(SeverityLevel maxLevel, IEnumerable<string> modulesToLog)
                : base(maxLevel, modulesToLog)
            {
            }

            public override void Trace(LogSourceModule source, Category category, SeverityLevel level, string message)
            {
                lock (this)
                {
                    Log.IsEnabled(source, category, level);
                }
            }
        }

        // Trace messages to a file. Keep it open for speed, flush for the moment.
        private sealed class FileLogSink : SimpleLogSink, IDisposable
        {
            /// <summary>
            /// Read once for all FileLogSink instances and written on every line.
            /// </summary>
            private static readonly string ProcessId = Diagnostics.Process.GetCurrentProcess().Id.ToString();

            private StreamWriter m_TheFile = null;
            private bool m_Disposed = false;

            /// <summary>
            /// UTC time of the last write, seeded from the file's own timestamp so the idle limit
            /// also counts time the file sat unused before this sink opened it.
            /// </summary>
            private DateTime LastWrite = DateTime.MinValue;

            /// <summary>
            /// If the directory does not exist or opening fails, m_TheFile stays null and Trace
            /// writes nothing.
            /// </summary>
            public FileLogSink(SeverityLevel maxLevel, string fileName, bool overwriteLogFile, IEnumerable<string> modulesToLog)
                : base(maxLevel, modulesToLog)
            {
                try
                {
                    if (Directory.Exists(Path.GetDirectoryName(fileName)))
                    {
                        // If we're not overwriting the log and the file already exists, just append to it
                        if (!overwriteLogFile && File.Exists(fileName))
                        {
                            m_TheFile = File.AppendText(fileName);
                            // Marks where this run's output begins in an appended file.
                            m_TheFile.WriteLine(@"************************************* Start of new log ***********************************");
                            LastWrite = File.GetLastWriteTimeUtc(fileName);
                        }
                        else
                        {
                            m_TheFile = File.CreateText(fileName);
                            LastWrite = File.GetLastWriteTimeUtc(fileName);
                        }
                    }
                }
                catch (Exception)
                {
                    // no-op
                }
            }

            /// <summary>
            /// Appends activity properties, rotates if a limit is exceeded, then writes one line
            /// and flushes it so the file is current after each call.
            /// </summary>
            public override void Trace(LogSourceModule source, Category category, SeverityLevel level, string message)
            {
                var activity = Diagnostics.Activity.Current;
                if (activity != null)
                {
                    var activityProperties = new Dictionary<string, object>();
                    ActivityLoggingHelper.CollectActivityProperties(activityProperties, activity, includeTags: true, includeBaggage: false);
                    // Add activity properties to the logged message
                    if (activityProperties.Count > 0)
                    {
                        // Example: "done" with property a=1 becomes done,"a"="1"; further
                        // properties are comma-separated.
                        var logMsg = new StringBuilder(message);
                        logMsg.Append(',');
                        var first = true;
                        foreach (var keyValuePair in activityProperties)
                        {
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                logMsg.Append(',');
                            }

                            logMsg.Append('"').Append(keyValuePair.Key).Append('"');
                            if (keyValuePair.Value is not null)
                            {
                                logMsg.Append("=\"").Append(keyValuePair.Value).Append('"');
                            }
                        }
                        message = logMsg.ToString();
                    }
                }
                lock (m_FileLogLock)
                {
                    if (m_TheFile != null)
                    {
                        // The file's current path, used to rotate it in place.
                        var currentLogPath = ((FileStream)m_TheFile.BaseStream)?.Name;
                        if (!string.IsNullOrEmpty(currentLogPath))
                        {
                            // Take a copy of this once, avoids a system call for each usage.
                            var now = DateTime.UtcNow;

                            // Size is checked first; when it triggers, the idle check is skipped
                            // for this call. Example: with KBytesToKeep 512, a file over 524288
                            // bytes is archived before this message is written.
                            if (m_KBytesToKeep > 0 && m_TheFile.BaseStream?.Length > m_KBytesToKeep)
                            {
                                RotateLog(currentLogPath, @"bytes exceeded");
                            }

                            else if (m_HoursToKeep > TimeSpan.Zero && ((LastWrite + m_HoursToKeep) < now))
                            {
                                // Example: with 24 hours kept and the last write 25 hours ago, the
                                // file is archived and restarted before this message is written.
                                RotateLog(currentLogPath, @"idle hours exceeded");
                            }

                            if (level == SeverityLevel.ERROR)
                            {
                                message = "***ERROR*** - " + message;
                            }

                            // RotateLog sets the writer to null when it fails, so this recheck
                            // skips the write; file output then stays off for this sink.
                            if (m_TheFile != null)
                            {
                                // Line layout: local time as dd/MM/yy HH:mm:ss.fff, process id, OS
                                // thread id, then "module:message"; LastWrite below uses UTC to
                                // match the rotation check.
                                m_TheFile.WriteLine("{0} {1} {2}: {3}:{4}", DateTime.Now.ToString(@"dd/MM/yy HH:mm:ss.fff", CultureInfo.InvariantCulture), ProcessId, NativeMethods.GetCurrentWin32ThreadId(), source.ModuleName, message);
                                LastWrite = now;
                                m_TheFile.Flush();
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Copies the current file to old/&lt;name&gt; beside it, replacing any earlier copy,
            /// so only one previous generation is kept; e.g. C:\logs\svc.log is copied to
            /// C:\logs\old\svc.log and the original is recreated holding only a continuation
            /// banner.
            /// </summary>
            private void RotateLog(string logPath, string rotationMessage)
            {
                if (!string.IsNullOrEmpty(logPath))
                {
                    try
                    {
                        var fullPath = Path.Combine(Path.GetDirectoryName(logPath), "old", Path.GetFileName(logPath));

                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        // The writer is closed before copying so buffered text reaches the file
                        // and the handle no longer holds it open.
                        m_TheFile.Close();
                        File.Copy(logPath, fullPath, overwrite: true);
                        m_TheFile = File.CreateText(logPath);
                        m_TheFile.WriteLine(@"************************************* Continuation of log (" + rotationMessage + ") ***********************************");
                    }
                    catch
                    {
                        // Any failure leaves the sink without a writer, and later calls skip
                        // writing.
                        m_TheFile = null;
                    }
                }
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) below.
                Dispose(true);
            }

            /// <summary>
            /// Disposes the writer at most once; with disposing false it only marks the sink
            /// disposed.
            /// </summary>
            private void Dispose(bool disposing)
            {
                // Check to see if Dispose has already been called.
                if (!m_Disposed)
                {
                    // If disposing equals true, dispose all managed
                    // and unmanaged resources.
                    if (disposing)
                    {
                        // Dispose managed resources.
                        m_TheFile?.Dispose();
                    }
                }
                m_Disposed = true;
            }

            #endregion IDisposable Members
        }

        private sealed class FileLogSinkAsync : SimpleLogSink, IDisposable
        {
            /// <summary>
            /// Characters that force a CSV field to be quoted.
            /// </summary>
            private static readonly char[] CsvUnsafeChars = new char[] { ',', '"', '\r', '\n' };

            private static readonly string ProcessId = Diagnostics.Process.GetCurrentProcess().Id.ToString();

            /// <summary>
            /// Bounded queue between callers of Trace and the single writer task.
            /// </summary>
            private readonly Channel<AsyncLogMessage> _logMessages;

            private readonly Task _asyncWriterTask;

            private bool m_Disposed = false;

            // See RFC 4180 for CSV formatting guidance
            private static StringBuilder AppendCsvSafeString(StringBuilder sb, string message)
            {
                // Plain text is appended as is; text with a comma, quote or line break is wrapped
                // in quotes with inner quotes doubled, e.g. say "hi", ok becomes "say ""hi"", ok".
                if (message.IndexOfAny(CsvUnsafeChars) == -1)
                {
                    sb.Append(message);
                    return sb;
                }
                sb.Append('"');
                if (message.IndexOf('"') == -1)
                {
                    sb.Append(message);
                }
                else
                {
                    sb.Append(message.Replace("\"", "\"\""));
                }
                sb.Append('"');
                return sb;
            }

            /// <summary>
            /// Creates the queue and starts the writer only when the target directory exists;
            /// otherwise both stay null and Enabled rejects every message.
            /// </summary>
            public FileLogSinkAsync(SeverityLevel maxLevel, string fileName, bool overwriteLogFile, IEnumerable<string> modulesToLog)
                : base(maxLevel, modulesToLog)
            {
                try
                {
                    if (Directory.Exists(Path.GetDirectoryName(fileName)))
                    {
                        // Capacity 256 with DropWrite: when the writer falls behind and the queue
                        // is full, a new message is discarded instead of blocking the caller.
                        // SingleReader matches the one writer task.
                        _logMessages = Channel.CreateBounded<AsyncLogMessage>(new BoundedChannelOptions(capacity: 256) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
                        // The file is opened inside the task, so open errors surface there rather
                        // than in this constructor.
                        _asyncWriterTask = Task.Run(() => LogWriterAsync(overwriteLogFile, fileName));
                    }
                }
                catch (Exception)
                {
                    // no-op
                }
            }

            public override bool Enabled(LogSourceModule source, Category category, SeverityLevel level)
            {
                // Rejects everything when setup failed, so Log.Trace does not reach Trace while
                // the channel is null.
                if (_logMessages is null || _asyncWriterTask is null)
                {
                    return false;
                }

                return base.Enabled(source, category, level);
            }

            /// <summary>
            /// Runs for the sink's lifetime: waits for queued messages, checks rotation once per
            /// batch, drains everything available into CSV rows, then flushes once. The loop ends
            /// when Dispose completes the channel and the queue is empty, and the writer is then
            /// disposed.
            /// </summary>
            private async Task LogWriterAsync(bool overwriteLogFile, string fileName)
            {
                StringBuilder logBuffer = new StringBuilder(256);
                StreamWriter fileStreamWriter;
                DateTime LastWrite;
                // If we're not overwriting the log and the file already exists, just append to it
                if (!overwriteLogFile && File.Exists(fileName))
                {
                    fileStreamWriter = File.AppendText(fileName);
                    await fileStreamWriter.WriteLineAsync(@"************************************* Start of new log ***********************************").ConfigureAwait(false);
                    // UTC timestamp used for idle rotation.
                    LastWrite = File.GetLastWriteTimeUtc(fileName);
                }
                else
                {
                    fileStreamWriter = File.CreateText(fileName);
                    LastWrite = File.GetLastWriteTimeUtc(fileName);
                }

                var channelReader = _logMessages.Reader;
                while (await channelReader.WaitToReadAsync().ConfigureAwait(false))
                {
                    if (fileStreamWriter is not null)
                    {
                        // The size check wins over the idle check; a failed rotation returns null,
                        // after which messages are still drained but not written.
                        if (m_KBytesToKeep > 0 && fileStreamWriter.BaseStream?.Length > m_KBytesToKeep)
                        {
                            fileStreamWriter = RotateLog(fileName, fileStreamWriter, @"bytes exceeded");
                        }
                        else if (m_HoursToKeep > TimeSpan.Zero && ((LastWrite + m_HoursToKeep) < DateTime.UtcNow))
                        {
                            fileStreamWriter = RotateLog(fileName, fileStreamWriter, @"idle hours exceeded");
                        }
                    }

                    while (channelReader.TryRead(out var messageData))
                    {
                        if (fileStreamWriter is not null)
                        {
                            try
                            {
                                logBuffer.Clear();
                                // Row columns in order: -1, UTC time to five fractional digits,
                                // thread id, process id, -1, module, empty, 0, empty, numeric
                                // level, category, then the message columns.
                                logBuffer.Append("-1,");
                                logBuffer.Append(messageData.UtcLogTime.ToString("yyyy/MM/dd HH:mm:ss.fffff", CultureInfo.InvariantCulture)).Append(',');
                                logBuffer.Append(messageData.Win32ThreadId).Append(',');
                                logBuffer.Append(ProcessId).Append(',');
                                logBuffer.Append("-1,"); // Eventlogmsg ID, we are not using this. Keeping it for consistency.
                                logBuffer.Append(messageData.ModuleName).Append(',');
                                logBuffer.Append(",0,"); // Device Id and LogSeqNum, we are not using this. Keeping it for consistency.
                                logBuffer.Append(',');
                                logBuffer.Append((int)messageData.Level).Append(',');
                                logBuffer.Append(messageData.Category).Append(',');
                                // Messages without a NUL get one message column, plus an optional
                                // properties column.
                                if (messageData.Message.IndexOf('\0') < 0)
                                {
                                    AppendCsvSafeString(logBuffer, messageData.Message);
                                    // If we have activity properties then add those to the log message as well
                                    if (messageData.Properties?.Count > 0)
                                    {
                                        // For custom info, we write a json key-value in the message section.
                                        logBuffer.Append(',');
                                        // Example: properties a=1 and b=2 add the column
                                        // "a=1,b=2"; each key and value is CSV-escaped on its own,
                                        // then every quote in that region is doubled because the
                                        // whole block sits inside one quoted field.
                                        logBuffer.Append('"');

                                        bool first = true;
                                        var indexJsonStart = logBuffer.Length;
                                        foreach (var keyValuePair in messageData.Properties)
                                        {
                                            if (first)
                                            {
                                                first = false;
                                            }
                                            else
                                            {
                                                logBuffer.Append(',');
                                            }
                                            AppendCsvSafeString(logBuffer, keyValuePair.Key);
                                            if (keyValuePair.Value is not null)
                                            {
                                                logBuffer.Append('=');
                                                AppendCsvSafeString(logBuffer, keyValuePair.Value.ToString());
                                            }
                                        }
                                        logBuffer.Replace("\"", "\"\"", indexJsonStart, logBuffer.Length - indexJsonStart);
                                        logBuffer.Append('"');  // Terminator of the message
                                    }
                                }
                                else
                                {
                                    // Note that this case will handle message with column's Message,Data which was given by cdf Trace Log Api.
                                    var message = messageData.Message.Split('\0');  // '\0' is the separator for  Message,Data .
                                    // Escaping based on https://www.rfc-editor.org/rfc/rfc4180#page-2
                                    AppendCsvSafeString(logBuffer, message[0]);
                                    // A NUL-separated message, such as the CdfLogSink layout,
                                    // fills two columns: the text before the first NUL and the
                                    // text between it and any second NUL. Properties are not
                                    // written in this case.
                                    logBuffer.Append(',');

                                    // For second column(details)
                                    AppendCsvSafeString(logBuffer, message[1]);

                                }

                                var formattedLogMessage = logBuffer.ToString();
                                // A failure while formatting or writing one message is swallowed
                                // and the loop moves on to the next.
                                await fileStreamWriter.WriteLineAsync(formattedLogMessage).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                                // Ignore exceptions from logging
                            }
                        }
                    }
                    // Updated after every batch, even when no writer exists, so idle time counts
                    // from the latest batch.
                    LastWrite = DateTime.UtcNow;

                    if (fileStreamWriter is not null)
                    {
                        await fileStreamWriter.FlushAsync().ConfigureAwait(false);
                    }
                }

                fileStreamWriter?.Dispose();
            }

            /// <summary>
            /// Runs on the caller's thread: captures activity properties, time and OS thread id
            /// there, so they reflect the call rather than the moment the writer handles it, then
            /// queues the message without waiting.
            /// </summary>
            public override void Trace(LogSourceModule source, Category category, SeverityLevel level, string message)
            {
                var activity = Diagnostics.Activity.Current;
                Dictionary<string, object> activityProperties = null;
                if (activity != null)
                {
                    activityProperties = new Dictionary<string, object>();
                    ActivityLoggingHelper.CollectActivityProperties(activityProperties, activity, includeTags: true, includeBaggage: false);
                }
                var utcNow = ObrotroActivitySource.GetActivityUtcNow();
                var asyncMessageData = new AsyncLogMessage { UtcLogTime = utcNow, Win32ThreadId = NativeMethods.GetCurrentWin32ThreadId(), ModuleName = source.ModuleName, Message = message, Properties = activityProperties, Level = level, Category = category };
                // A message dropped because the queue is full is not reported to the caller.
                _logMessages.Writer.TryWrite(asyncMessageData);
            }

            /// <summary>
            /// Same archive scheme as FileLogSink.RotateLog, but returns the new writer instead of
            /// storing it; null means rotation failed.
            /// </summary>
            private static StreamWriter RotateLog(string logPath, StreamWriter currentStreamWriter, string rotationMessage)
            {
                StreamWriter newLogStream = null;
                if (!string.IsNullOrEmpty(logPath))
                {
                    try
                    {
                        var fullPath = Path.Combine(Path.GetDirectoryName(logPath), "old", Path.GetFileName(logPath));

                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        currentStreamWriter.Close();
                        File.Copy(logPath, fullPath, overwrite: true);
                        newLogStream = File.CreateText(logPath);
                        newLogStream.WriteLine(@"************************************* Continuation of log (" + rotationMessage + ") ***********************************");
                    }
                    catch
                    {
                        newLogStream = null;
                    }
                }
                return newLogStream;
            }

            #region IDisposable Members
            /// <summary>
            /// Completes the channel so the writer drains what remains and exits, then waits up to
            /// 10 seconds for it; messages still pending after that may not reach the file.
            /// </summary>
            public void Dispose()
            {
                if (!m_Disposed)
                {
                    _logMessages?.Writer.Complete();
                    _asyncWriterTask?.Wait(TimeSpan.FromSeconds(10));
                    m_Disposed = true;
                }
            }

            #endregion

            /// <summary>
            /// Snapshot of one call, built on the caller's thread and consumed by the writer task.
            /// </summary>
            private sealed class AsyncLogMessage
            {
                public DateTime UtcLogTime { get; set; }
                public string Message { get; set; }
                public string ModuleName { get; set; }
                public int Win32ThreadId { get; set; }
                public Dictionary<string, object> Properties { get; set; }
                public SeverityLevel Level { get; set; }
                public Category Category { get; set; }
            }
        }
        #endregion Trace Sinks

        /// <summary>
        /// Supplies the OS thread id of the calling thread, written into both file formats.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
            public static extern int GetCurrentWin32ThreadId();
        }

    }// End of class Log
}// End of namespace EventLogManagement
