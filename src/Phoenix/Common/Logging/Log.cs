/*
 * Writes the application log to standard output with no level filtering, so every call produces an
 * entry. Each public method picks a level name and passes its message, its optional exception and
 * the call site that the compiler fills in to Write. Write builds the whole entry as one string
 * and writes it in a single call. The Format variants run string.Format before anything is
 * written, so a format that doesn't match its arguments throws FormatException instead of logging.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Dranetia.Phoenix.Common.Logging
{
    /// <summary>
    /// The application log. Each entry is one line on the console:
    /// "2020-05-01 12:00:00.250 DEBUG message (File.cs:42 Member)", followed by the exception when
    /// one is given. Safe to call from any thread.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The compiler fills the caller-info parameters at each call site. A caller that passes
        /// them by hand changes the origin the entry shows.
        /// </summary>
        public static void Debug(string message, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("DEBUG", message, null, callerPath, callerMember, callerLine);
        }

        public static void Info(string message, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("INFO", message, null, callerPath, callerMember, callerLine);
        }

        public static void Warn(string message, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("WARN", message, null, callerPath, callerMember, callerLine);
        }

        public static void Error(string message, Exception exception = null, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("ERROR", message, exception, callerPath, callerMember, callerLine);
        }

        public static void DebugException(Exception exception, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            // The entry text is the exception's own message, so the exception must not be null.
            Write("DEBUG", exception.Message, exception, callerPath, callerMember, callerLine);
        }

        public static void DebugException(string message, Exception exception, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("DEBUG", message, exception, callerPath, callerMember, callerLine);
        }

        public static void WarnException(Exception exception, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("WARN", exception.Message, exception, callerPath, callerMember, callerLine);
        }

        public static void DebugFormat(string format, params object[] args)
        {
            // A params array must be the last parameter, so this method can't take caller-info
            // parameters. Its entries carry no call site, while the numbered Format variants keep
            // one.
            Write("DEBUG", string.Format(format, args), null, "", "", 0);
        }

        public static void DebugFormat1(string format, object arg0, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("DEBUG", string.Format(format, arg0), null, callerPath, callerMember, callerLine);
        }

        public static void DebugFormat2(string format, object arg0, object arg1, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("DEBUG", string.Format(format, arg0, arg1), null, callerPath, callerMember, callerLine);
        }

        public static void DebugFormat3(string format, object arg0, object arg1, object arg2, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("DEBUG", string.Format(format, arg0, arg1, arg2), null, callerPath, callerMember, callerLine);
        }

        public static void InfoFormat1(string format, object arg0, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("INFO", string.Format(format, arg0), null, callerPath, callerMember, callerLine);
        }

        public static void WarnFormat1(string format, object arg0, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("WARN", string.Format(format, arg0), null, callerPath, callerMember, callerLine);
        }

        public static void WarnFormat2(string format, object arg0, object arg1, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            Write("WARN", string.Format(format, arg0, arg1), null, callerPath, callerMember, callerLine);
        }

        /// <summary>
        /// The call site is left out when the caller gave none (empty path and member).
        /// </summary>
        private static void Write(string level, string message, Exception exception, string callerPath, string callerMember, int callerLine)
        {
            // Local time is formatted with the invariant culture, so the stamp reads like
            // 2020-05-01 12:00:00.250 whatever the thread's culture is.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message;
            if (!string.IsNullOrEmpty(callerPath) || !string.IsNullOrEmpty(callerMember))
            {
                // Paths compiled on Windows keep their backslashes, so the file name is cut by hand.
                var file = callerPath?.Substring(callerPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                line += $" ({file}:{callerLine} {callerMember})";
            }

            if (exception != null)
            {
                // Exception.ToString adds the type, the message, inner exceptions and the stack
                // trace, so an entry with an exception spans several lines.
                line += Environment.NewLine + exception;
            }

            // Console.Out is synchronized: entries from several threads don't mix.
            Console.Out.WriteLine(line);
        }
    }
}
