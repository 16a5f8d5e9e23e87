/*
 * Turns a level name into a LogLevel by comparing the upper-cased input with each upper-cased enum
 * name in turn.
 */
using System;

namespace EnterpriseDT.Util.Debug
{
    public class LogLevelHelper
    {
        public static LogLevel GetLogLevel(string level)
        {
            // A null argument throws here, since ToUpper is called on it.
            level = level.ToUpper();

            if (level == LogLevel.Off.ToString().ToUpper())
                return LogLevel.Off;
            
            if (level == LogLevel.Fatal.ToString().ToUpper())
                return LogLevel.Fatal;
            
            if (level == LogLevel.Error.ToString().ToUpper())
                return LogLevel.Error;
            
            if (level == LogLevel.Warning.ToString().ToUpper())
                return LogLevel.Warning;

            if (level == LogLevel.Information.ToString().ToUpper())
                return LogLevel.Information;
            
            if (level == LogLevel.Debug.ToString().ToUpper())
                return LogLevel.Debug;

            if (level == LogLevel.All.ToString().ToUpper())
                return LogLevel.All;

            // Any name that matches none of the seven falls back to Information instead of
            // throwing.
            return LogLevel.Information;
        }
    }
}
