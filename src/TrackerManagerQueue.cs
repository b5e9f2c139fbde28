using System;
using System.Collections.Generic;

namespace Belledex
{
    /// <summary>
    /// Jobs handed over by native callbacks, possibly from other threads, and run in the order
    /// they came on the frame loop's thread.
    /// </summary>
    internal class TrackerManagerQueue
    {
        private readonly object _lock = new object();
        private List<Action> _jobs = new List<Action>();

        internal void Add(Action job)
        {
            lock (_lock)
            {
                _jobs.Add(job);
            }
        }

        /// <summary>
        /// Runs the jobs queued so far; jobs they queue run on the next call.
        /// </summary>
        internal void Execute()
        {
            List<Action> jobs;
            lock (_lock)
            {
                jobs = _jobs;
                _jobs = new List<Action>();
            }
            foreach (var job in jobs)
            {
                job();
            }
        }
    }
}
