using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>reports the progress (percent, message) of a long term operation and, when finished, its result</summary>
    public delegate void LongTermOperationFeedbackDelegate(object sender, bool finished, int percent, string message = null, object result = null);

    /// <summary>an operation that runs for a long time and reports its progress</summary>
    [ComVisible(true)]
    public abstract class LongTermOperationBase
    {
        public abstract void Run(LongTermOperationFeedbackDelegate feedback);
    }
}
