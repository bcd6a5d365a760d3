using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;

namespace WELRODOR.Utils
{
    /// <summary>measures how long an operation takes, from its creation to EndTick</summary>
    [ComVisible(true)]
    public class StopWatch
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        /// <returns>the message with the milliseconds taken</returns>
        public string EndTick(string message)
        {
            _watch.Stop();
            return string.Format("{0} {1} ms", message, _watch.ElapsedMilliseconds);
        }

        /// <summary>logs the time taken: a warning when it took longer than warnAfterMilliseconds, else for debugging</summary>
        public void EndTick(ILog log, string message, int warnAfterMilliseconds)
        {
            string text = EndTick(message);
            if (_watch.ElapsedMilliseconds > warnAfterMilliseconds)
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
