/*
 * CustomLogger's four public trace methods share one formatter. It prefixes the caller's member,
 * file path and line number, writes the text to the shared UpgradeAgent trace module at the
 * matching level, and echoes it to the console in interactive sessions. VersionHelper reads
 * HKEY_LOCAL_MACHINE values in two ways: by relative subkey path, or by a full hive-qualified path
 * with a default fallback.
 */
using Obrotro.UpdateServices.EventLogManagement;
using Microsoft.Win32;
using System;
using System.Runtime.CompilerServices;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    static class CustomLogger
    {
        private enum Severity
        {
            Info,
            Warn,
            Error,
            Verb,
        }

        /// <summary>
        /// Static and writable, so every user of CustomLogger shares the one manager created at
        /// type initialization, and replacing it affects all later callers.
        /// </summary>
        public static IEventLogManager EventLogManager = new EventLogManager("Obrotro VDA Upgrade Agent Service");

        /// <summary>
        /// The compiler fills the three optional parameters from the call site, and passing them
        /// explicitly overrides that.
        /// </summary>
        public static void TraceInfo(string message,
                              [CallerMemberName] string memberName = "",
                              [CallerFilePath] string sourceFilePath = "",
                              [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Info, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public static void TraceWarn(string message,
                              [CallerMemberName] string memberName = "",
                              [CallerFilePath] string sourceFilePath = "",
                              [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Warn, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public static void TraceError(string message,
                              [CallerMemberName] string memberName = "",
                              [CallerFilePath] string sourceFilePath = "",
                              [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Error, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public static void TraceVerb(string message,
                              [CallerMemberName] string memberName = "",
                              [CallerFilePath] string sourceFilePath = "",
                              [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Verb, message, memberName, sourceFilePath, sourceLineNumber);
        }

        private static void Trace(Severity severity, string message,
                                 string memberName,
                                 string sourceFilePath,
                                 int sourceLineNumber)
        {
          
            var logMessage = $"[{memberName}][{sourceFilePath}][{sourceLineNumber}]: {message}";

            WriteLogToFile(severity, logMessage);

            // The console copy appears only when the process has a user interface, such as a
            // console run, and not when it runs as a service.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(logMessage);
            }

        }

        private static void WriteLogToFile(Severity severity, string message)
        {
            switch (severity)
            {
                case Severity.Info:
                    Log.UpgradeAgent.TraceInformation(message);
                    break;
                case Severity.Warn:
                    Log.UpgradeAgent.TraceWarning(message);
                    break;
                case Severity.Error:
                    Log.UpgradeAgent.TraceError(message);
                    break;
                case Severity.Verb:
                    Log.UpgradeAgent.TraceVerbose(message);
                    break;
                // Only values outside the four named severities reach this branch, and such
                // messages are dropped.
                default:
                    return;
            }
        }
    }

    static class VersionHelper
    {
        /// <summary>
        /// keyName is relative to HKEY_LOCAL_MACHINE and is opened read-only. A missing key yields
        /// null, and the cast throws if the value is not a string.
        /// </summary>
        public static string GetStringRegistryKeyValue(string keyName, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, false))
            {
                return (string)key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// keyName must begin with the hive name. Registry.GetValue returns null for a missing key,
        /// which ?? maps to defaultValue, and it returns defaultValue itself for a missing value.
        /// </summary>
        public static T GetRegistryKeyValue<T>(string keyName, string valueName, T defaultValue)
        {
            try
            {
                return (T)(Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue);
            }
            catch (Exception e)
            {
                // A failed cast, such as a string value read as int, or an access error is logged
                // and becomes defaultValue.
                CustomLogger.TraceError($"Error fetching registry root {keyName} , value name {valueName}  : {e.Message} {e.StackTrace}");
                return defaultValue;
            }
        }
    }
}
