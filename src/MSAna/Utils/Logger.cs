/*
 * Holds one process-wide ILogger behind static accessors. InitializeLogger must run once before
 * GetLogger or RefreshLogger, which throw otherwise. A second InitializeLogger throws, so
 * RefreshLogger is how the implementation is swapped later.
 */
using System;

namespace MSAna.Utils
{
    public class Logger
    {
        private static Logger instance;

        private ILogger ActiveLogger;

        public static void InitializeLogger(ILogger newLogger)
        {
            if (instance == null)
            {
                instance = new Logger(newLogger);
            }
            else
            {
                throw new System.Exception("There is already an active logger.");
            }
        }

        private Logger(ILogger newLogger)
        {
            ActiveLogger = newLogger;
            instance = this;
        }

        public static bool IsInitialized()
        {
            if (instance == null)
            {
                return false;
            }
            return true;
        }

        public static ILogger GetLogger()
        {
            if (instance == null)
            {
                throw new System.Exception("Logger is not initialized yet.");
            }
            return instance.ActiveLogger;
        }

        public static ILogger RefreshLogger(ILogger logger)
        {
            if (instance == null)
            {
                throw new System.Exception("Logger is not initialized yet.");
            }
            // Callers that already fetched the old ILogger keep using it; only later GetLogger
            // calls return the new one.
            instance.ActiveLogger = logger;

            return instance.ActiveLogger;
        }
    }

    /// <summary>
    /// Each log level has one method, and Progress also carries a fraction with its message.
    /// </summary>
    public interface ILogger
    {
        public void Debug(string msg);

        public void Info(string msg);

        public void Warn(string msg);

        public void Error(string msg);

        public void Temp(string msg);

        public void Progress(string msg, double fraction);
    }
}
