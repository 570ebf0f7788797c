/*
 * Logging contract with four message levels and two exception overloads. The compiler fills the
 * trailing parameters at each call site with the source file, calling member and line, so callers
 * pass only the message or exception.
 */
using System;
using System.Runtime.CompilerServices;

namespace Dranetia.Phoenix.Interfaces.Log
{
    /// <summary>
    /// A log that records the call site of each entry.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Passing these trailing values explicitly overrides them, and a wrapper that calls
        /// through must forward its own values, or the wrapper's location is recorded instead.
        /// </summary>
        void Debug(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0);

        void Info(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0);

        void Warn(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0);

        void Error(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0);

        void Exception(Exception ex, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0);

        void Exception(string logMessage, Exception ex, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0);
    }
}
