using System.Diagnostics;
using log4net;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Measures how long a piece of work took, from construction to EndTick.
    /// </summary>
    public class StopWatch
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public long ElapsedMilliseconds => _watch.ElapsedMilliseconds;

        /// <summary>
        /// The message followed by the milliseconds since construction, e.g. "SaveTest took: 120 ms".
        /// </summary>
        public string EndTick(string message)
        {
            return message + " " + _watch.ElapsedMilliseconds + " ms";
        }

        /// <summary>
        /// Logs the EndTick text: as a warning when the time reached <paramref name="warnAfterMilliseconds"/>,
        /// otherwise as debug output.
        /// </summary>
        public void EndTick(ILog log, string message, int warnAfterMilliseconds)
        {
            var elapsed = _watch.ElapsedMilliseconds;
            var text = EndTick(message);
            if (elapsed >= warnAfterMilliseconds)
            {
                log.Warn(text);
            }
            else
            {
                log.Debug(text);
            }
        }
    }
}
