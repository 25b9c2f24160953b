using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A timer like class tailored to meet event log maintenance needs.
    /// </summary>
    public class TimedEventLogWorkItemManager : ITimedEventLogWorkItemManager, IDisposable
    {
        /// <summary>
        /// This is the lower bound on each sleep, so a nearly due item does not cause a busy loop.
        /// Such an item can fire up to about a second late.
        /// </summary>
        private static readonly TimeSpan MinWakeupTimePeriod = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// There is one pending item per key.
        /// </summary>
        private readonly Dictionary<string, TimedEventLogWorkItem> m_WorkItems = new Dictionary<string, TimedEventLogWorkItem>();
        private readonly object m_SyncLock = new object();
        private AutoResetEvent m_WorkItemDueEvent = new AutoResetEvent(false);
        private AutoResetEvent m_ThreadSleepingEvent = new AutoResetEvent(false);
        private Thread m_ProcessWorkItemThread;
        private bool m_IsTerminating;
        private readonly IEventLogManager m_EventLogManager;

        /// <summary>
        /// Constructor. Sets up the timer thread.
        /// </summary>
        /// <param name="manager">Current event log manager.</param>
        public TimedEventLogWorkItemManager(IEventLogManager manager)
        {
            m_EventLogManager = manager;
            // The thread is a background thread, so it does not keep the process alive if Dispose
            // is never called.
            m_ProcessWorkItemThread = new Thread(ProcessWorkItemThreadBody)
            {
                Name = "TimedEventLogWorkItemManager Processing Thread",
                IsBackground = true
            };
            m_ProcessWorkItemThread.Start();
        }

        #region ITimedEventLogManager

        /// <summary>
        /// Adds (or updates) a timed event log work item to the timed manager.
        /// </summary>
        /// <param name="workItem">New work item.</param>
        public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
        {
            lock (m_SyncLock)
            {
                // A newer item with the same key replaces the older one's fire time and action.
                m_WorkItems[workItem.Key] = workItem;
            }
            // This is signalled after the lock so the thread recomputes its sleep, since the new
            // item may be due sooner. An AutoResetEvent stays set if the thread is busy, so the
            // wakeup is not lost.
            m_WorkItemDueEvent.Set();
        }

        #endregion

        #region Private Methods

        private void ProcessWorkItemThreadBody()
        {
            Log.TraceEntryExit("TimedEventLogWorkItemManager::ProcessWorkItemThreadBody - Entered");
            while (!m_IsTerminating)
            {
                Log.TraceMsg("TimedEventLogWorkItemManager::ProcessWorkItemThreadBody - Processing");

                // Go through the list of due TimedEventLogWorkItems and ready them for 
                // processing. We accumulate all the ready due items and process them. It is 
                // programmer's responsibility to handle exceptions and ensure that proper 
                // treatment is given if an exception occurs.
                List<TimedEventLogWorkItem> readyWorkItems = new List<TimedEventLogWorkItem>();
                // With no future items this stays at MaxValue, which leads to an infinite wait
                // below.
                DateTime nextWorkItemsFireTime = DateTime.MaxValue;
                // Time is sampled once so the due check and the sleep calculation agree.
                DateTime now = DateTime.UtcNow;
                // Due items are taken out under the lock, but their actions run outside it. Adds
                // from other threads are therefore not blocked while actions run.
                lock (m_SyncLock)
                {
                    foreach (KeyValuePair<string, TimedEventLogWorkItem> pair in m_WorkItems)
                    {
                        TimedEventLogWorkItem workItem = pair.Value;

                        // due now, no wait
                        if (now >= workItem.FireTime)
                        {
                            readyWorkItems.Add(workItem);
                        }
                        else if (nextWorkItemsFireTime > workItem.FireTime)
                        {
                            nextWorkItemsFireTime = workItem.FireTime;
                        }
                    }

                    // Remove from timers
                    foreach (TimedEventLogWorkItem workItem in readyWorkItems)
                    {
                        // Items are removed after enumeration, because a Dictionary cannot be
                        // changed inside its foreach.
                        m_WorkItems.Remove(workItem.Key);
                    }
                }

                // Process
                foreach (TimedEventLogWorkItem readyWorkItem in readyWorkItems)
                {
                    try
                    {
                        readyWorkItem.Action.Invoke(readyWorkItem.Key, m_EventLogManager);
                    }
                    catch (Exception ex)
                    {
                        // Each failure is traced, so one failing action does not stop the others
                        // or the thread.
                        Log.TraceErr("An error has occured while processing timed event log message event {0}, {1}", readyWorkItem, ex);
                    }
                }

                // sleep until next event
                TimeSpan sleepTime = nextWorkItemsFireTime - now;
                if (sleepTime < MinWakeupTimePeriod)
                {
                    sleepTime = MinWakeupTimePeriod;
                }

                // after all work, sleep
                int sleepTimeInMilliseconds;
                // WaitOne takes int milliseconds, and -1 means wait without timeout.
                // Int32.MaxValue ms is about 24.8 days, so an item due later than that also waits
                // for the next add.
                if (sleepTime.TotalMilliseconds > Int32.MaxValue)
                {
                    sleepTimeInMilliseconds = -1; // Sleep infinite, till next work item is added
                }
                else
                {
                    // The cast truncates. For example, 1500.9 ms becomes 1500.
                    sleepTimeInMilliseconds = (int) sleepTime.TotalMilliseconds;
                }
                
                Log.TraceMsg("TimedEventLogWorkItemManager::ProcessWorkItemThreadBody - Sleeping {0}ms", sleepTimeInMilliseconds);
                // WaitOne will also return after the terminate event is set or the work item is added.
                m_WorkItemDueEvent.WaitOne(sleepTimeInMilliseconds);
            }
            Log.TraceEntryExit("TimedEventLogWorkItemManager::ProcessWorkItemThreadBody - Exiting");
        }
        #endregion
        #region Dispose
        ///<summary>
        /// Implements the IDisposable interface. 
        ///</summary>
        public void Dispose()
        {
            Log.TraceMsg("TimedEventLogWorkItemManager::Dispose - Entered");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ///<summary>
        /// Implements the "pattern for disposing an object" typically used in the .NET Framework.  In this 
        /// pattern there are two dispose implementations: this method and the Dispose() method that all
        /// disposable objects must implement.
        /// If disposing, the call was from user code, so the thread is stopped and the
        /// wait handles are released.
        /// </summary>
        /// <param name="disposing">A value indicating whether to clean up managed resources or not.</param>
        protected virtual void Dispose(bool disposing)
        {
            Log.TraceMsg("TimedEventLogWorkItemManager::Dispose(bool) - Entered");
            if (disposing)
            {
                // The flag is set before signalling, so the woken thread sees it and leaves the
                // loop.
                m_IsTerminating = true;
                if (m_ProcessWorkItemThread != null)
                {
                    m_WorkItemDueEvent.Set(); // let the thread terminate
                    Log.TraceMsg("TimedEventLogWorkItemManager::Dispose(bool) - Joining Thread");
                    // Join waits for any action that is still running to finish.
                    m_ProcessWorkItemThread.Join();
                    m_ProcessWorkItemThread = null;
                }

                if (m_WorkItemDueEvent != null)
                {
                    m_WorkItemDueEvent.Set();
                    m_WorkItemDueEvent.Close();
                    m_WorkItemDueEvent = null;
                }

                if (m_ThreadSleepingEvent != null)
                {
                    m_ThreadSleepingEvent.Set();
                    m_ThreadSleepingEvent.Close();
                    m_ThreadSleepingEvent = null;
                }
            }
            Log.TraceMsg("TimedEventLogWorkItemManager::Dispose(bool) - Exiting");
        }
        #endregion
    }
}
