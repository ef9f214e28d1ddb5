using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UpdateManager.Tests
{
    /// <summary>
    /// Records the name of every event an Updater raises. The events come on pool threads, not always in
    /// order, so a test waits for the events that end a run.
    /// </summary>
    sealed class EventRecorder
    {
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, Exception> failures = new Dictionary<string, Exception>();

        public EventRecorder(Updater updater)
        {
            foreach (EventInfo info in typeof(Updater).GetEvents())
            {
                string name = info.Name;
                if (info.EventHandlerType == typeof(FailEventHandler))
                    info.AddEventHandler(updater, (FailEventHandler)((sender, ex) => Add(name, ex)));
                else
                    info.AddEventHandler(updater, (EventHandler)((sender, e) => Add(name, null)));
            }
        }

        private void Add(string name, Exception failure)
        {
            lock (names)
            {
                names.Add(name);
                if (failure != null)
                    failures[name] = failure;
                Monitor.PulseAll(names);
            }
        }

        public bool Raised(string name)
        {
            lock (names)
                return names.Contains(name);
        }

        /// <summary>
        /// The exception that the named failure event carried, or null.
        /// </summary>
        public Exception FailureOf(string name)
        {
            lock (names)
                return failures.TryGetValue(name, out Exception failure) ? failure : null;
        }

        public void Clear()
        {
            lock (names)
                names.Clear();
        }

        /// <summary>
        /// Waits until all the named events have been raised; a run that hangs fails after a minute.
        /// </summary>
        public bool WaitFor(params string[] expected)
        {
            DateTime deadline = DateTime.UtcNow.AddMinutes(1);
            lock (names)
            {
                while (!expected.All(names.Contains))
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(names, left))
                        return expected.All(names.Contains);
                }
                return true;
            }
        }
    }
}
