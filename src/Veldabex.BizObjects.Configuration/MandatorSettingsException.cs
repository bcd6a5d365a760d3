/*
 * Exception used to report invalid mandator settings, with an optional inner exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Veldabex.BizObjects.Configuration
{
    [ComVisible(true)]
    public class MandatorSettingsException : Exception
    {
        public MandatorSettingsException(string message)
            : base(message)
        {
        }

        public MandatorSettingsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
