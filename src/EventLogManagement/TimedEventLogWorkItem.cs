using System;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// An internal event log work item. Keeps a Key-Value pair, where the Key
    /// identifies a group of events, and the value identifies the work item. The
    /// class also contains the time when this item is due.
    /// </summary>
    public class TimedEventLogWorkItem
    {
        private readonly string m_Key;
        private readonly DateTime m_FireTime;
        private readonly TimedEventLogWorkItemHandler m_Action;

        /// <summary>
        /// Only the key is checked, because it becomes the dictionary key in the work item manager.
        /// </summary>
        public TimedEventLogWorkItem(string key, DateTime fireTime, TimedEventLogWorkItemHandler action)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            m_Key = key;
            // The manager compares this time against DateTime.UtcNow.
            m_FireTime = fireTime;
            m_Action = action;
        }

        /// <summary>
        /// State identifying the timer.
        /// </summary>
        internal string Key
        {
            get { return m_Key; }
        }

        /// <summary>
        /// Time at which the work item is due.
        /// </summary>
        internal DateTime FireTime
        {
            get { return m_FireTime; }
        }

        /// <summary>
        /// Action to be performed at the given time.
        /// </summary>
        internal TimedEventLogWorkItemHandler Action
        {
            get { return m_Action; }
        } 
    }
}
