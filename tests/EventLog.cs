using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FENLAFEN.Tests
{
    /// <summary>
    /// The events that a device raises, from whatever thread raises them.
    /// </summary>
    internal class EventLog
    {
        private List<string> m_events = new List<string>();

        internal void Add(string e)
        {
            lock (m_events)
            {
                m_events.Add(e);
            }
        }

        /// <summary>
        /// The events so far, once the given one has come or 3 s have passed.
        /// </summary>
        internal List<string> Until(string last)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 3000)
            {
                lock (m_events)
                {
                    if (m_events.Contains(last))
                    {
                        break;
                    }
                }
                Thread.Sleep(10);
            }
            lock (m_events)
            {
                return new List<string>(m_events);
            }
        }
    }
}
