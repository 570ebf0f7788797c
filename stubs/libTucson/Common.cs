// Stand-in for libTucson (the decoder client library): its own log, written to rolling files and/or the console.
namespace libTucson.Common
{
    using System;
    using System.IO;

    public class LoggingConfig
    {
        /// <summary>The most detailed level written.</summary>
        public LoggerUtil.LoggerUtil_Level Level { get; set; } = LoggerUtil.LoggerUtil_Level.Level_Normal;
        /// <summary>Folder of the log files; no file is written when empty.</summary>
        public string Directory { get; set; }
        /// <summary>Start of the log file names; "libTucson" when empty.</summary>
        public string BaseName { get; set; }
        /// <summary>Size at which the current file is rolled over to name.1.log, name.2.log, ...</summary>
        public int MaxFileSizeKB { get; set; } = 8192;
        /// <summary>Files kept, the current one included.</summary>
        public int MaxFileNumber { get; set; } = 10;
        public bool LogToConsole { get; set; }
    }

    /// <summary>Writes the library's log lines (time, level, text) as <see cref="LoggingConfig"/> says; thread-safe.</summary>
    public class LoggerUtil
    {
        public enum LoggerUtil_Level
        {
            Level_Error,
            Level_Normal,
            Level_Debug,
        }

        private readonly LoggingConfig _config;
        private readonly object _sync = new object();

        public LoggerUtil(LoggingConfig config)
        {
            _config = config;
        }

        public void Log(LoggerUtil_Level level, string message)
        {
            if (level > _config.Level)
            {
                return;
            }

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().Substring(6).ToUpperInvariant()}] {message}";
            lock (_sync)
            {
                if (_config.LogToConsole)
                {
                    Console.WriteLine(line);
                }

                if (string.IsNullOrEmpty(_config.Directory))
                {
                    return;
                }

                System.IO.Directory.CreateDirectory(_config.Directory);
                var baseName = Path.Combine(_config.Directory, string.IsNullOrEmpty(_config.BaseName) ? "libTucson" : _config.BaseName);
                var file = new FileInfo(baseName + ".log");
                if (file.Exists && file.Length >= _config.MaxFileSizeKB * 1024L)
                {
                    Roll(baseName);
                }

                File.AppendAllText(file.FullName, line + Environment.NewLine);
            }
        }

        public void Info(string message) => Log(LoggerUtil_Level.Level_Normal, message);

        /// <summary>Shifts name.log to name.1.log, name.1.log to name.2.log, ..., dropping what passes MaxFileNumber.</summary>
        private void Roll(string baseName)
        {
            string Name(int i) => i == 0 ? baseName + ".log" : $"{baseName}.{i}.log";
            var last = Math.Max(_config.MaxFileNumber, 1) - 1;
            File.Delete(Name(last));
            for (var i = last - 1; i >= 0; i--)
            {
                if (File.Exists(Name(i)))
                {
                    File.Move(Name(i), Name(i + 1));
                }
            }
        }
    }
}
