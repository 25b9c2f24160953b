using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A throttling behaviour that suppresses repeated event log
    /// entries. When the same message is repeatedly produced it 
    /// causes the event log to be flooded by the message. This
    /// behaviour identifies the same event repeated several times
    /// and ensures that the event log receives only one instance 
    /// of the message.
    /// </summary>
    public class SuppressRepeatedMessage : IThrottlingBehaviour
    {
        /// <summary>
        /// Only logged events are remembered, so each event is compared with the last logged one,
        /// not the last seen one.
        /// </summary>
        private EventDetails m_PreviouslyLoggedEvent;
        private readonly EventComparisonCriteria m_Criteria;
        private readonly long m_SuppressEventId;
        private readonly Enum m_SuppressEventIdEnum;
        private readonly SuppressEventArg m_SuppressEventArg;
        private bool m_LoggedSuppressEvent;

        /// <summary>
        /// Constructor. Compares events by all criteria.
        /// </summary>
        public SuppressRepeatedMessage() : this(EventComparisonCriteria.All)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="criteria">Event comparison criteria.</param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria)
        {
            // EventArgs on its own is refused. Every other criteria value is stored as given.
            if (criteria == EventComparisonCriteria.EventArgs)
            {
                throw new ArgumentException("Event comparison criteria cannot be just EventArg", "criteria");
            }
            m_Criteria = criteria;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="criteria">Event comparison criteria.</param>
        /// <param name="suppressEventId">Event to log once when an event is suppressed.</param>
        /// <param name="suppressEventArg">Arguments to pass to the suppress event.</param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria, Enum suppressEventId, SuppressEventArg suppressEventArg)
            : this(criteria)
        {
            m_SuppressEventIdEnum = suppressEventId;
            // The id is converted once here. Without a suppress enum, the suppress message is
            // never logged.
            m_SuppressEventId = Convert.ToInt64(suppressEventId, CultureInfo.InvariantCulture);
            m_SuppressEventArg = suppressEventArg;
        }

        #region IThrottlingBehaviour Members

        /// <summary>
        /// Implements the SuppressRepeatedMessage behaviour.
        /// </summary>
        /// <param name="manager">Current event log manager.</param>
        /// <param name="eventGroupId">Id of the event group being processed.</param>
        /// <param name="detectedEvent">Detected event log event instance</param>
        public virtual bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // This starts false, so when no selected criterion shows a difference, the event
            // counts as a repeat. For example, equal ids with EventArgs not selected.
            bool shouldLog = false;
            if (m_PreviouslyLoggedEvent == null)
            {
                // Always log the first incoming event.
                shouldLog = true;
            }
            // Repeat log the event only if it differs from the previously logged event.
            // First compare the event Ids if that's one the criteria
            else if ((m_Criteria & EventComparisonCriteria.EventId) != 0 &&
                     m_PreviouslyLoggedEvent.Id != detectedEvent.Id)
            {
                shouldLog = true;
            }
                // Compare the event arguments, if that's one of the criteria and event Ids weren't different 
            else if ((m_Criteria & EventComparisonCriteria.EventArgs) != 0)
            {
                // If the event argument arrays differ in lengths then the arguments differ too.
                if (m_PreviouslyLoggedEvent.Args.Length != detectedEvent.Args.Length)
                {
                    // Comparing lengths first also keeps the indexed lookup below within the
                    // previous argument array.
                    shouldLog = true;
                }
                else if (detectedEvent.Args.Where((t, i) => !Same(m_PreviouslyLoggedEvent.Args[i], t)).Any())
                {
                    // if arguments aren't same, then log the event
                    shouldLog = true;
                }
            }

            if (shouldLog)
            {
                // store current event
                m_PreviouslyLoggedEvent = detectedEvent;
                // Clearing the flag lets the suppress message appear again for the next run of
                // repeats.
                m_LoggedSuppressEvent = false;
            }
            else if (!m_LoggedSuppressEvent && m_SuppressEventIdEnum != null)
            {
                // suppress log current event and add a suppressed event log message
                if (m_SuppressEventArg == SuppressEventArg.SameAsSuppressedEvent)
                {
                    // The suppress message is logged at most once per run of repeats, using the
                    // first suppressed event's arguments.
                    manager.LogEvent(EventLogEntryType.Warning, m_SuppressEventId, detectedEvent.Args);
                }
                else
                {
                    manager.LogEvent(EventLogEntryType.Warning, m_SuppressEventId);
                }
                m_LoggedSuppressEvent = true;
            }

            return shouldLog;
        }
        #endregion

        private static bool Same(object o1, object o2)
        {
            bool same = false;
            // Reference equality covers two nulls. Otherwise Equals decides, so two boxed 5s match
            // and null against 5 does not.
            if (o1 == o2)
                same = true;
            else if (o1 != null && o1.Equals(o2))
                same = true;

            return same;
        }
    }
}
