using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Obrotro.UpdateServices.EventLogManagement;
using Xunit;
using static Obrotro.Xaxd.Cdf.Net.Trace;

namespace Obrotro.UpdateServices.Tests
{
    /// <summary>
    /// Every test here shares the one static Log that TestLog configures. A setting changed in one
    /// test, such as FixedLogSink, is still in place for the next.
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// Keeps each call as "Kind[/level] module message". A null source gives an empty module
        /// name.
        /// </summary>
        private sealed class RecordingSink : ILogSink
        {
            public readonly List<string> Calls = new List<string>();

            public void TraceMsg(string message, LogSourceModule source) => Calls.Add($"Msg {source?.ModuleName} {message}");
            public void TraceMsg(SeverityLevel level, string message, LogSourceModule source) => Calls.Add($"Msg/{level} {source?.ModuleName} {message}");
            public void TraceErr(string message, LogSourceModule source) => Calls.Add($"Err {source?.ModuleName} {message}");
            public void TraceEntryExit(string message, LogSourceModule source) => Calls.Add($"EntryExit {source?.ModuleName} {message}");
            public void TraceEntryExit(SeverityLevel level, string message, LogSourceModule source) => Calls.Add($"EntryExit/{level} {source?.ModuleName} {message}");
        }

        private static readonly string TempDir = Path.Combine(Path.GetTempPath(), "obrotro-log-tests");

        public LoggingTests()
        {
            // Runs TestLog's static constructor, so Log.Init has happened once before anything
            // logs.
            TestLog.Init();
            Directory.CreateDirectory(TempDir);
        }

        [Fact]
        public void Console_PrintsModuleAndMessage_ForModulesMatchingTheWildcardsUpToTheLevel()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Restored in finally, so a throwing log call cannot leave later tests writing into
            // this buffer.
            Console.SetOut(output);
            try
            {
                Log.TraceMsg(new LogSourceModule("UpdateServicesAgent"), "shown {0}", 1);
                // ProxyXModule must pass the console filter, while ProxyModule, one character
                // shorter, must not.
                Log.TraceMsg(new LogSourceModule("ProxyXModule"), "single-character wildcard");
                Log.TraceMsg(new LogSourceModule("ProxyModule"), "filtered module");
                // Entry/exit tracing lies above the console level, so this line must be dropped.
                Log.TraceEntryExit(new LogSourceModule("UpdateServicesAgent"), "above the console level");
            }
            finally
            {
                Console.SetOut(console);
            }

            var lines = output.ToString();
            // (?m) anchors at each line and \r? allows Windows line endings. "shown 1" proves the
            // format argument was applied.
            Assert.Matches(@"(?m)^UpdateServicesAgent:.*shown 1\r?$", lines);
            Assert.Matches(@"(?m)^ProxyXModule:.*single-character wildcard", lines);
            Assert.DoesNotContain("filtered module", lines);
            Assert.DoesNotContain("above the console level", lines);
        }

        [Fact]
        public void FileLog_WritesTimestampProcessAndThreadId_MarksErrors_AndStops()
        {
            var path = Path.Combine(TempDir, "file.log");
            var module = new LogSourceModule("UpdateServicesFile");

            Log.StartFileLogging(SeverityLevel.DETAILED_DEBUG, path, true, null);
            Log.TraceMsg(module, "first line");
            Log.TraceMsg(module, (int)SeverityLevel.ERROR, "it failed");
            Log.StopFileLogging();
            // This is written after the stop, so the file must keep only the two lines above.
            Log.TraceMsg(module, "after stop");

            var lines = File.ReadAllLines(path);
            var pid = Process.GetCurrentProcess().Id;
            // {{3}} escapes the braces in the interpolated string, giving \d{3}. The thread id
            // must not start with 0.
            Assert.Matches($@"^\d\d/\d\d/\d\d \d\d:\d\d:\d\d\.\d{{3}} {pid} [1-9]\d*: UpdateServicesFile:.*first line$", lines[0]);
            Assert.Matches(@": UpdateServicesFile:\*\*\*ERROR\*\*\* - .*it failed$", lines[1]);
            Assert.Equal(2, lines.Length);
        }

        [Fact]
        public void FileLog_RotatesIntoOld_WhenKBytesToKeepIsExceeded()
        {
            var path = Path.Combine(TempDir, "rotated.log");
            var old = Path.Combine(TempDir, "old", "rotated.log");
            // Removes a rotated file left by an earlier run, which would otherwise satisfy the
            // asserts below.
            File.Delete(old);
            var module = new LogSourceModule("UpdateServicesFile");

            Log.StartFileLogging(SeverityLevel.DETAILED_DEBUG, path, true, null);
            // Each line is about 120 bytes (timestamp, ids, module and 60 'x'). Ten of them pass 1
            // KB and force a rotation.
            for (var i = 0; i < 10; i++)
            {
                Log.TraceMsg(module, "line {0} {1}", i, new string('x', 60));
            }
            Log.StopFileLogging();

            Assert.True(new FileInfo(old).Length > 1024);
            Assert.Contains("line 0 ", File.ReadAllText(old));
            var current = File.ReadAllLines(path);
            // The fresh file opens with this marker before the later lines.
            Assert.Contains("Continuation of log (bytes exceeded)", current[0]);
            Assert.Contains("line 9 ", current.Last());
        }

        [Fact]
        public void AsyncFileLog_WritesCsvRows_QuotedPerRfc4180_WithActivityProperties()
        {
            // Each of these forces RFC 4180 quoting: the comma in the tag value, and the quotes,
            // comma and newline in the message.
            var activity = new Activity("csv").AddTag("job", "a,b").Start();
            try
            {
                Log.TraceMsg(new LogSourceModule("UpdateServicesCsv"), "say \"hi\", then\nleave");
            }
            finally
            {
                activity.Stop();
            }

            string row = null;
            // The file is written in the background, so this polls for up to 50 × 100 ms = 5 s.
            for (var i = 0; i < 50 && row == null; i++)
            {
                Thread.Sleep(100);
                // Uses ReadShared because the writer still holds the file open.
                var text = File.Exists("async-test.log") ? ReadShared("async-test.log") : string.Empty;
                var start = text.LastIndexOf(",UpdateServicesCsv,", StringComparison.Ordinal);
                // A row may hold newlines inside quotes. It therefore ends where the next record
                // starts with "\n-1,", not at a line break.
                var end = start < 0 ? -1 : text.IndexOf("\n-1,", start, StringComparison.Ordinal);
                row = start < 0 ? null : text.Substring(0, end < 0 ? text.Length : end).Substring(text.LastIndexOf('\n', start) + 1);
            }

            Assert.NotNull(row);
            Assert.Matches(@"^-1,\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{5},\d+,\d+,-1,UpdateServicesCsv,,0,,2,Message,""", row);
            Assert.Contains("say \"\"hi\"\", then\nleave\"", row);
            // TrimEnd drops a trailing \r left before the next record.
            Assert.EndsWith($",\"ActivityId={activity.Id},job=\"\"a,b\"\"\"", row.TrimEnd());
        }

        [Fact]
        public void Cdf_TracesTheBaseModuleThroughItsRecorder()
        {
            using (var trace = new TraceCapture())
            {
                // With no module, the base module logs. The trace shows it under the TestLog type
                // name given to Log.Init.
                Log.TraceMsg("to cdf");
                Log.TraceMsg(new LogSourceModule("UpdateServicesNoCdf"), "not to cdf");

                Assert.Matches(@"TestLog Message INFO: .*to cdf", trace.Text);
                Assert.DoesNotContain("not to cdf", trace.Text);
            }
        }

        [Fact]
        public void FixedLogSink_ReceivesEachMessageByCategoryAndLevel()
        {
            var sink = new RecordingSink();
            Log.FixedLogSink = sink;
            // A second Init keeps the sinks already there, the fixed one among them.
            Log.Init(typeof(TestLog), "UpdateServicesTest");
            var module = new LogSourceModule("AnyModule");

            Log.TraceMsg(module, "info");
            Log.TraceMsg(module, (int)SeverityLevel.ERROR, "error level");
            Log.TraceErr(module, "error");
            Log.TraceEntryExit(module, "entry");
            Log.TraceEntryExit(module, (int)SeverityLevel.INFO, "exit");
            Log.DebugMsg("debug {0}", 1);
            Log.DebugMsg((object)"debug object");

            // Strips the " File.cs L<n> " location prefix, so the expected calls do not depend on
            // source line numbers.
            var calls = sink.Calls.Select(c => Regex.Replace(c, @" \S+\.cs\s+L\d+\s+", " ")).ToList();
            // Messages from TimedEventLogWorkItemManager can come from background work at any
            // moment, so they are left out.
            Assert.Equal(
                new[] { "Msg AnyModule info", "Msg/ERROR AnyModule error level", "Err AnyModule error", "EntryExit AnyModule entry", "EntryExit/INFO AnyModule exit", "Msg UpdateServicesTest debug 1", "Msg UpdateServicesTest debug object" },
                calls.Where(c => !c.Contains("TimedEventLogWorkItemManager")));
        }

        [Fact]
        public void LogLocation_PrefixesSourceFileAndLine()
        {
            var sink = new RecordingSink();
            Log.FixedLogSink = sink;

            Log.TraceMsg(new LogSourceModule("AnyModule"), "located");

            // The location names the calling file, not a file of the logging library.
            Assert.Matches(@"^Msg AnyModule LoggingTests\.cs\s+L\d+\s+located$", sink.Calls.Single(c => c.Contains("located")));
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets this open a file that another writer still has open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
