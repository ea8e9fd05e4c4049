using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace WELRODOR.Utils
{
    /// <summary>
    /// A long running operation (an import, a search, printing) that reports its progress through a
    /// <see cref="LongTermOperationFeedbackDelegate"/>. Run does the work on the caller's thread;
    /// Start runs it in the background and keeps the last report, so a page can poll it.
    /// </summary>
    public abstract class LongTermOperationBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LongTermOperationBase));

        private readonly object _sync = new object();
        private Task _task;

        public abstract void Run(LongTermOperationFeedbackDelegate feedback);

        /// <summary>Percent of the last report.</summary>
        public int ProgressPercent { get; private set; }

        /// <summary>Last message reported; reports without a message keep the previous one.</summary>
        public string ProgressMessage { get; private set; }

        public bool IsRunning { get { lock (_sync) { return _task != null && !_task.IsCompleted; } } }

        /// <summary>Set by the final report, or when Run ended without one.</summary>
        public bool IsFinished { get; private set; }

        /// <summary>The result of the final report; the exception when Run threw.</summary>
        public object FinalResult { get; private set; }

        /// <summary>
        /// Runs the operation on a background thread. Every report is kept and passed on to
        /// <paramref name="feedback"/>; an exception from Run is logged and reported as the
        /// final result. Does nothing while the operation is still running.
        /// </summary>
        public void Start(LongTermOperationFeedbackDelegate feedback = null)
        {
            lock (_sync)
            {
                if (_task != null && !_task.IsCompleted)
                {
                    return;
                }
                IsFinished = false;
                FinalResult = null;
                ProgressPercent = 0;
                ProgressMessage = null;
                _task = Task.Factory.StartNew(() => RunAndTrack(feedback), CancellationToken.None,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Waits until a started operation has ended; true when it ended within the timeout.
        /// </summary>
        public bool Wait(TimeSpan timeout)
        {
            Task task;
            lock (_sync) { task = _task; }
            return task == null || task.Wait(timeout);
        }

        private void RunAndTrack(LongTermOperationFeedbackDelegate feedback)
        {
            LongTermOperationFeedbackDelegate track = (sender, finished, percent, message, result) =>
            {
                // Reports of inner steps (other senders) pass through but do not end this operation.
                Record(sender == this && finished, percent, message, result);
                feedback?.Invoke(sender, finished, percent, message, result);
            };
            try
            {
                Run(track);
                if (!IsFinished)
                {
                    Record(true, 100, null, FinalResult);
                }
            }
            catch (Exception ex)
            {
                log.Error("Long running operation " + GetType().Name + " failed", ex);
                Record(true, 100, null, ex);
                feedback?.Invoke(this, true, 100, null, ex);
            }
        }

        private void Record(bool finished, int percent, string message, object result)
        {
            ProgressPercent = Math.Max(0, Math.Min(100, percent));
            if (message != null)
            {
                ProgressMessage = message;
            }
            if (finished)
            {
                FinalResult = result;
                IsFinished = true;
            }
        }
    }
}
