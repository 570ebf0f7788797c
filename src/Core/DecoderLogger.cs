using System;
using System.Runtime.CompilerServices;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.Interfaces.Log;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Forwards to the shared Log but prefixes every text message with the decoder address, so
    /// lines from several decoders can be told apart in one log.
    /// </summary>
    internal class DecoderLogger : ILogger
    {
        private readonly string _ipAddress;

        /// <summary> DecoderLogger constructor to bring in the logger and ip address </summary>
        /// <param name="ipAddress">Ip address of the decoder.</param>
        public DecoderLogger(string ipAddress)
        {
            _ipAddress = ipAddress;
        }

        /// <summary> debug log </summary>
        /// <param name="logMessage">string log message.</param>
        /// <param name="callerPath">caller path</param>
        /// <param name="callerMember">caller member</param>
        /// <param name="callerLine">caller line</param>
        public void Debug(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            // The caller attributes are passed through explicitly. Otherwise the shared Log would
            // record this wrapper as the call site instead of the original caller.
            Log.Debug(GetLogStatement(logMessage), callerPath, callerMember, callerLine);
        }

        /// <summary> warning log </summary>
        /// <param name="logMessage">string log message.</param>
        /// <param name="callerPath">caller path</param>
        /// <param name="callerMember">caller member</param>
        /// <param name="callerLine">caller line</param>
        public void Warn(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Log.Warn(GetLogStatement(logMessage), callerPath, callerMember, callerLine);
        }

        /// <summary> Info log </summary>
        /// <param name="logMessage">string log message.</param>
        /// <param name="callerPath">caller path</param>
        /// <param name="callerMember">caller member</param>
        /// <param name="callerLine">caller line</param>
        public void Info(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Log.Info(GetLogStatement(logMessage), callerPath, callerMember, callerLine);
        }
        /// <summary> error log</summary>
        /// <param name="logMessage">The message.</param>
        /// <param name="callerPath">caller path</param>
        /// <param name="callerMember">caller member</param>
        /// <param name="callerLine">caller line</param>
        /// <remarks>error is logged the same as info.</remarks>
        public void Error(string logMessage, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            // Errors are written at Info level, not at an error level. Changing this alters how
            // they are filtered.
            Log.Info(GetLogStatement(logMessage), callerPath, callerMember, callerLine);
        }

        /// <summary> exception log </summary>
        /// <param name="ex">Exception</param>
        /// <param name="callerPath">caller path</param>
        /// <param name="callerMember">caller member</param>
        /// <param name="callerLine">caller line</param>
        public void Exception(Exception ex, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            // Exception overloads are not prefixed with the address and go out at debug level.
            Log.DebugException(ex, callerPath, callerMember, callerLine);
        }

        /// <summary> exception log </summary>
        /// <param name="logMessage">the message about the exception.</param>
        /// <param name="ex">Exception</param>
        /// <param name="callerPath">caller path</param>
        /// <param name="callerMember">caller member</param>
        /// <param name="callerLine">caller line</param>
        public void Exception(string logMessage, Exception ex, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Log.DebugException(logMessage, ex, callerPath, callerMember, callerLine);
        }

        /// <summary> Add the address to the log output. </summary>
        /// <param name="logMessage">message to log</param>
        /// <returns>formatted message.</returns>
        private string GetLogStatement(string logMessage)
        {
            return $"IP={_ipAddress} | {logMessage}";
        }

        /// <summary>
        /// Call this when stats are shutting down
        /// </summary>
        public void Flush()
        {
            
        }
    }
}
