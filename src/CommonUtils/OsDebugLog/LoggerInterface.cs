/*
 * Defines four log levels and a logging contract with two overloads, one for a message and one for
 * an exception.
 */
using System;

namespace CommonUtils.OsDebugLog
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARNING,
        ERROR
    }

    public interface LoggerInterface
    {
        void Log(LogLevel level, string message);
        void Log(LogLevel level, Exception e);
    }
}
