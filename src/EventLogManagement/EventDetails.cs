using System;
using System.Diagnostics;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A detected event: when (UTC), its type, id and arguments.
    /// </summary>
    public class EventDetails
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public EventDetails(DateTime time, EventLogEntryType eventType, long id, object[] args)
        {
            Time = time;
            EventType = eventType;
            Id = id;
            Args = args ?? new object[0];
        }

        /// <summary>
        /// Time of the event, UTC.
        /// </summary>
        public DateTime Time { get; }

        /// <summary>
        /// Type of the event.
        /// </summary>
        public EventLogEntryType EventType { get; }

        /// <summary>
        /// Id of the event.
        /// </summary>
        public long Id { get; }

        /// <summary>
        /// Arguments of the event, never null.
        /// </summary>
        public object[] Args { get; }
    }

    /// <summary>
    /// What makes two events the same.
    /// </summary>
    [Flags]
    public enum EventComparisonCriteria
    {
        EventId = 1,
        EventArgs = 2,
        All = EventId | EventArgs,
    }

    /// <summary>
    /// Arguments of the event logged when an event is suppressed.
    /// </summary>
    public enum SuppressEventArg
    {
        None,
        SameAsSuppressedEvent,
    }

    /// <summary>
    /// Work done when a timed event log work item is due.
    /// </summary>
    public delegate void TimedEventLogWorkItemHandler(string key, IEventLogManager manager);
}
