/*
 * Keeps one process-wide Logger in a static field that callers set and read, and passes Info
 * messages to it, dropping them while none is set.
 */
using System;

namespace Quavilor.Support.IO.Log
{
    public abstract class ALogWriter
    {
        protected static Logger _logger;

        public static void SetLogger(Logger logger)
        {
            _logger = logger;
        }

        public static Logger GetLogger()
        {
            return _logger;
        }

        public static void Info(String message)
        {
            if (_logger != null)
            {
                _logger.Info(message);
            }
        }
    }
}
