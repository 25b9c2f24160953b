using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Obrotro.UpdateServices.EventLogManagement;
using Xunit;

// Log is static and the event log files are numbered in order: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.UpdateServices.Tests
{
    /// <summary>
    /// Log.Init reads App.config once per process, as a program does at its start.
    /// </summary>
    internal static class TestLog
    {
        static TestLog()
        {
            Log.Init(typeof(TestLog), "UpdateServicesTest");
        }

        /// <summary>
        /// The body is empty because the call alone runs the static constructor. C# runs that
        /// constructor only once.
        /// </summary>
        public static void Init()
        {
        }
    }

    /// <summary>
    /// One event as Mono writes it under MONO_EVENTLOG_TYPE=local:DIR (test.runsettings).
    /// </summary>
    internal sealed class EventRecord
    {
        public long InstanceId;
        /// <summary>
        /// 1 is Error and 4 is Information, as in EventLogEntryType.
        /// </summary>
        public int EntryType;
        public string Source;
        public string[] Strings;

        /// <summary>
        /// Drops the two top bits, which hold the severity in an event message id. For example,
        /// 0xC0000005 gives 5, which compares with EventIds values.
        /// </summary>
        public long Id => InstanceId & 0x3FFFFFFF;

        public override string ToString() => $"{Source} {InstanceId:X} {EntryType} {string.Join("|", Strings)}";
    }

    internal static class Events
    {
        /// <summary>
        /// Throws during type initialization if MONO_EVENTLOG_TYPE is unset. For example,
        /// "local:/tmp/ev" gives "/tmp/ev/Application".
        /// </summary>
        private static readonly string Dir = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "Application");

        /// <summary>
        /// The events written while the action runs, oldest first; their files are removed.
        /// </summary>
        public static List<EventRecord> During(Action action, Func<List<EventRecord>, bool> until = null)
        {
            // Only files missing from this snapshot count as written by the action.
            var before = new HashSet<string>(Files());
            action();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            List<EventRecord> events;
            string[] added;
            while (true)
            {
                // Sorted as numbers, since "10" sorts before "9" as text. A file name that is not
                // a number throws here.
                added = Files().Where(f => !before.Contains(f)).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).ToArray();
                // A file that does not parse yet is still being written: read it again on the next poll.
                var parsed = added.Select(Parse).ToList();
                events = parsed.Where(e => e != null).ToList();
                // Stops once every new file parses and until accepts the events. After 10 s it
                // stops anyway, with whatever has parsed by then.
                if ((!parsed.Contains(null) && (until == null || until(events))) || DateTime.UtcNow > deadline)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            // Removed even after a timeout, including files that never parsed.
            foreach (var file in added)
            {
                File.Delete(file);
            }
            return events;
        }

        private static string[] Files() => Directory.Exists(Dir) ? Directory.GetFiles(Dir, "*.log") : new string[0];

        private static EventRecord Parse(string file)
        {
            try
            {
                return ParseText(File.ReadAllText(file));
            }
            catch (Exception)
            {
                // A locked or half-written file reads as null and is tried again on the next poll.
                return null;
            }
        }

        private static EventRecord ParseText(string text)
        {
            // First throws while a field line is not written yet, and Parse turns that into null.
            string Field(string name) => text.Split('\n').First(l => l.StartsWith(name + ": ")).Substring(name.Length + 2);
            var count = int.Parse(Field("ReplacementStrings"));
            var strings = text.Substring(text.IndexOf('\n', text.IndexOf("ReplacementStrings: ")) + 1).Split('\0');
            // count strings, each ending in '\0', split into count + 1 pieces. For example,
            // "a\0b\0" gives "a", "b" and "".
            if (strings.Length <= count)
            {
                return null; // each string ends with '\0': not all of them are written yet
            }
            return new EventRecord
            {
                InstanceId = long.Parse(Field("InstanceID")),
                EntryType = int.Parse(Field("EntryType")),
                Source = Field("Source"),
                Strings = strings.Take(count).ToArray(),
            };
        }
    }

    /// <summary>
    /// Captures what reaches the System.Diagnostics.Trace listeners.
    /// </summary>
    internal sealed class TraceCapture : IDisposable
    {
        private readonly StringWriter m_Writer = new StringWriter();
        private readonly TextWriterTraceListener m_Listener;

        public TraceCapture()
        {
            m_Listener = new TextWriterTraceListener(m_Writer);
            Trace.Listeners.Add(m_Listener);
        }

        public string Text
        {
            get
            {
                m_Listener.Flush();
                return m_Writer.ToString();
            }
        }

        public void Dispose()
        {
            // Trace.Listeners is global, so without this removal later tests would keep writing
            // into this listener.
            Trace.Listeners.Remove(m_Listener);
        }
    }

    /// <summary>
    /// A value under HKEY_LOCAL_MACHINE, removed with the keys it left empty when disposed.
    /// </summary>
    internal sealed class RegistryValue : IDisposable
    {
        private readonly string m_Key;
        private readonly string m_Name;

        public RegistryValue(string key, string name, object value)
        {
            m_Key = key;
            m_Name = name;
            // CreateSubKey also creates any missing parent keys.
            using (var subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            using (var subKey = Registry.LocalMachine.OpenSubKey(m_Key, true))
            {
                // Neither a missing key nor a missing value throws.
                subKey?.DeleteValue(m_Name, false);
            }
            // Walks up from the value's key, deleting each key left empty. It stops at the first
            // key that is missing or still holds something, and never reaches a top-level key. For
            // example, SOFTWARE\A\B tries SOFTWARE\A\B, then SOFTWARE\A.
            for (var key = m_Key; key.Contains('\\'); key = key.Substring(0, key.LastIndexOf('\\')))
            {
                using (var subKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (subKey == null || subKey.ValueCount > 0 || subKey.SubKeyCount > 0)
                    {
                        break;
                    }
                }
                Registry.LocalMachine.DeleteSubKey(key, false);
            }
        }
    }
}
