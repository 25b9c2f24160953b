using System;
using System.Diagnostics;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A behaviour that suppresses repeated information event log
    /// entries. This effectively throttles the same message when it 
    /// occurs multiple times in a row, thus preventing a flood of event
    /// log entries.
    /// </summary>
    public class SuppressRepeatedInfoMessages : SuppressRepeatedMessage
    {
        /// <summary>
        /// Constructor. Compares events by all criteria.
        /// </summary>
        public SuppressRepeatedInfoMessages()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="criteria">Event comparison criteria.</param>
        public SuppressRepeatedInfoMessages(EventComparisonCriteria criteria)
            : base(criteria)
        {
        }
        #region IThrottlingBehaviour Members

        /// <summary>
        /// Implements the SuppressRepeatedMessage behaviour for informational events. 
        /// </summary>
        /// <param name="manager">Current event log manager.</param>
        /// <param name="eventGroupId">Id of the event group being processed.</param>
        /// <param name="detectedEvent">Detected event log event instance</param>
        public override bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            // Non-informational events short-circuit before the base call. They are always logged,
            // and they never become the remembered previous event.
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }

            // Don't log duplicate informational events.
            return detectedEvent.EventType != EventLogEntryType.Information ||
                   base.ShouldLogDetectedEvent(manager, eventGroupId, detectedEvent);
        }

        #endregion
    }
}
