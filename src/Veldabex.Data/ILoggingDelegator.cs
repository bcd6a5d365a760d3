using System;
using System.Runtime.InteropServices;

namespace Veldabex.Data
{
    [ComVisible(true)]
    public enum Severity
    {
        Info,
        Fatal
    }

    /// <summary>takes the log output of components that run where log4net isn't set up</summary>
    [ComVisible(true)]
    public interface ILoggingDelegator
    {
        void Log(Severity severity, string message, Exception exception = null);
    }
}
