using System;
using System.Linq;
using System.Threading;
using Obrotro.UpdateServices.EventLogManagement;
using Xunit;

namespace Obrotro.UpdateServices.Tests
{
    public class EventLogTests
    {
        private enum TestEvent
        {
            First = 11,
            Second = 12,
            Suppressed = 13,
            Throttled = 14,
            ThrottleLifted = 15,
        }

        private const string Source = "Obrotro Update Services Tests";

        private readonly EventLogManager m_Manager;

        public EventLogTests()
        {
            TestLog.Init();
            m_Manager = new EventLogManager(Source);
        }

        private static string Describe(EventRecord e) => $"{(TestEvent)e.Id}/{e.EntryType}:{string.Join(",", e.Strings)}";

        [Fact]
        public void NTEventLog_WritesOneEventPerCall_WithSeverityBitsInTheId()
        {
            var events = Events.During(() =>
            {
                NTEventLog.RegisterEventSource(Source);
                NTEventLog.LogError(TestEvent.First, "e");
                NTEventLog.LogWarning(TestEvent.First, "w");
                NTEventLog.LogInfo(TestEvent.First, "i", 2);
            });

            Assert.Equal(new[] { 0xC000000BL, 0x8000000BL, 0x4000000BL }, events.Select(e => e.InstanceId));
            Assert.Equal(new[] { 1, 2, 4 }, events.Select(e => e.EntryType));
            Assert.Equal(new[] { "e", "w", "i,2" }, events.Select(e => string.Join(",", e.Strings)));
            Assert.All(events, e => Assert.Equal(Source, e.Source));
        }

        [Fact]
        public void Manager_LogsEachDetectedEvent_ThroughItsGroupsBehaviour()
        {
            m_Manager.SetThrottlingBehaviour("silent", new SuppressAllMessages());

            var events = Events.During(() =>
            {
                m_Manager.DetectedError("open", TestEvent.First, "a");
                m_Manager.DetectedWarning("open", TestEvent.Second);
                m_Manager.DetectedInfo("silent", TestEvent.First, "hidden");
                m_Manager.DetectedInfo("open", TestEvent.Second, "b");
            });

            Assert.Equal(new[] { "First/1:a", "Second/2:", "Second/4:b" }, events.Select(Describe));
        }

        [Fact]
        public void SuppressRepeatedMessage_LogsChangesOnly_AndOneSuppressedEvent()
        {
            m_Manager.SetThrottlingBehaviour("all", new SuppressRepeatedMessage(EventComparisonCriteria.All, TestEvent.Suppressed, SuppressEventArg.SameAsSuppressedEvent));
            m_Manager.SetThrottlingBehaviour("id", new SuppressRepeatedMessage(EventComparisonCriteria.EventId, TestEvent.Suppressed, SuppressEventArg.None));

            var events = Events.During(() =>
            {
                m_Manager.DetectedError("all", TestEvent.First, "a");
                m_Manager.DetectedError("all", TestEvent.First, "a");
                m_Manager.DetectedError("all", TestEvent.First, "a");
                m_Manager.DetectedError("all", TestEvent.First, "b");
                m_Manager.DetectedError("all", TestEvent.First, "b", "c");
                m_Manager.DetectedError("id", TestEvent.Second, "x");
                m_Manager.DetectedError("id", TestEvent.Second, "y");
                m_Manager.DetectedError("id", TestEvent.First, "y");
            });

            Assert.Equal(
                new[] { "First/1:a", "Suppressed/2:a", "First/1:b", "First/1:b,c", "Second/1:x", "Suppressed/2:", "First/1:y" },
                events.Select(Describe));
            Assert.Throws<ArgumentException>(() => new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs));
        }

        [Fact]
        public void SuppressRepeatedInfoMessages_SuppressesRepeatedInformationOnly()
        {
            m_Manager.SetThrottlingBehaviour("g", new SuppressRepeatedInfoMessages());

            var events = Events.During(() =>
            {
                m_Manager.DetectedInfo("g", TestEvent.First, "a");
                m_Manager.DetectedInfo("g", TestEvent.First, "a");
                m_Manager.DetectedWarning("g", TestEvent.First, "a");
                m_Manager.DetectedWarning("g", TestEvent.First, "a");
            });

            Assert.Equal(new[] { "First/4:a", "First/2:a", "First/2:a" }, events.Select(Describe));
        }

        [Fact]
        public void SuppressInfoMessagesUntilProblemsOccurs_LogsProblemsAndTheNextInformation()
        {
            m_Manager.SetThrottlingBehaviour("g", new SuppressInfoMessagesUntilProblemsOccurs());

            var events = Events.During(() =>
            {
                m_Manager.DetectedInfo("g", TestEvent.First, "before");
                m_Manager.DetectedError("g", TestEvent.Second, "problem");
                m_Manager.DetectedInfo("g", TestEvent.First, "after");
                m_Manager.DetectedInfo("g", TestEvent.First, "later");
            });

            Assert.Equal(new[] { "Second/1:problem", "First/4:after" }, events.Select(Describe));
        }

        [Fact]
        public void SuppressFirstNEvents_LogsAfterNEvents_OrOnceTheTimeSpanHasPassed()
        {
            m_Manager.SetThrottlingBehaviour("count", new SuppressFirstNEvents(2));
            m_Manager.SetThrottlingBehaviour("time", new SuppressFirstNEvents(5, TimeSpan.FromMilliseconds(200)));

            var events = Events.During(() =>
            {
                for (var i = 1; i <= 4; i++)
                {
                    m_Manager.DetectedInfo("count", TestEvent.First, i);
                }
                m_Manager.DetectedInfo("time", TestEvent.Second, 1);
                m_Manager.DetectedInfo("time", TestEvent.Second, 2);
                Thread.Sleep(300);
                m_Manager.DetectedInfo("time", TestEvent.Second, 3);
            });

            Assert.Equal(new[] { "First/4:3", "First/4:4", "Second/4:3" }, events.Select(Describe));
        }

        [Fact]
        public void SuppressEventGroupAfterNOccurrence_Throttles_ThenLiftsTheThrottleAfterTheIdlePeriod()
        {
            m_Manager.SetThrottlingBehaviour("g", new SuppressEventGroupAfterNOccurrence(
                2, TimeSpan.FromMinutes(1), TestEvent.Throttled, null, TimeSpan.FromSeconds(1), TestEvent.ThrottleLifted, new object[] { "lifted" }));

            var throttled = Events.During(() =>
            {
                for (var i = 1; i <= 4; i++)
                {
                    m_Manager.DetectedError("g", TestEvent.First, i);
                }
            });
            var lifted = Events.During(() => { }, events => events.Count > 0);
            var after = Events.During(() => m_Manager.DetectedError("g", TestEvent.First, 5));

            Assert.Equal(new[] { "First/1:1", "First/1:2", "Throttled/2:" }, throttled.Select(Describe));
            Assert.Equal(new[] { "ThrottleLifted/4:lifted" }, lifted.Select(Describe));
            Assert.Equal(new[] { "First/1:5" }, after.Select(Describe));
        }
    }
}
