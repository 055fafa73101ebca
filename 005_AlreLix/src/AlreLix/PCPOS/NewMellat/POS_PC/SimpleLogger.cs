/*
 * Lazily created singleton that writes levelled, timestamped lines to log/pos-pc-api.log under the
 * process's current directory. Nothing is written until SetActive(true) is called. That call
 * creates the folder and overwrites the file with a single "is created" line. After that, each
 * level method goes through WriteFormattedLog, which adds the time and a padded level tag. Every
 * line opens and closes the file itself, and write errors are rethrown to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace AlreLix.PCPOS.NewMellat.POS_PC
{
    public class SimpleLogger
    {
        [Flags]
        private enum LogLevel
        {
            TRACE = 0x00,
            INFO = 0x01,
            DEBUG = 0x02,
            WARNING = 0x03,
            ERROR = 0x04,
            FATAL = 0x05
        };

        private string DatetimeFormat;
        private bool _active;
        private bool _append;
        private string logPathName;
        private string logFileName;

        private static SimpleLogger _instance;

        public static SimpleLogger Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new SimpleLogger();

                return _instance;
            }
        }

        /// <summary>
        /// Instance passes no argument, so append is false. The log path is taken from the current
        /// directory on first access and is not read again, even if the directory changes later.
        /// </summary>
        private SimpleLogger(bool append = false)
        {
            _append = append;
            DatetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            {
                logPathName = Path.Combine(Directory.GetCurrentDirectory(), "log");
            }
            logFileName = Path.Combine(logPathName, "pos-pc-api.log");
        }

        private void CreateLogFile()
        {
            {
                string message = logFileName + " is created.";
                if (!Directory.Exists(logPathName) && logPathName != null)
                {
                    {
                        Directory.CreateDirectory(logPathName);
                    }
                }
                // Passing append false truncates any existing file, so each activation starts a
                // fresh log.
                WriteLine(DateTime.Now.ToString(DatetimeFormat) + " " + message, false);
            }
        }

        public void SetActive(bool value)
        {
            _active = value;
            // Calling SetActive(true) again empties the file again. SetActive(false) only stops
            // further writes and leaves the file as it is.
            if (_active)
                CreateLogFile();
        }

        public void Debug(string text)
        {
            WriteFormattedLog(LogLevel.DEBUG, text);
        }

        public void Error(string text)
        {
            WriteFormattedLog(LogLevel.ERROR, text);
        }

        public void Fatal(string text)
        {
            WriteFormattedLog(LogLevel.FATAL, text);
        }

        public void Info(string text)
        {
            WriteFormattedLog(LogLevel.INFO, text);
        }

        public void Trace(string text)
        {
            WriteFormattedLog(LogLevel.TRACE, text);
        }

        public void Warning(string text)
        {
            WriteFormattedLog(LogLevel.WARNING, text);
        }

        private void WriteFormattedLog(LogLevel level, string text)
        {
            // While inactive, the call returns without opening the file.
            if (_active && _active)
            {
                string levelString;
                // Tags are padded to a common width so the message text lines up. For example,
                // Info("x") writes "<time> [INFO]    x".
                switch (level)
                {
                    case LogLevel.TRACE:
                    {
                        levelString = DateTime.Now.ToString(DatetimeFormat) + " [TRACE]   ";
                        break;
                    }
                    case LogLevel.INFO:
                    {
                        levelString = DateTime.Now.ToString(DatetimeFormat) + " [INFO]    ";
                        break;
                    }
                    case LogLevel.DEBUG:
                    {
                        levelString = DateTime.Now.ToString(DatetimeFormat) + " [DEBUG]   ";
                        break;
                    }
                    case LogLevel.WARNING:
                    {
                        levelString = DateTime.Now.ToString(DatetimeFormat) + " [WARNING] ";
                        break;
                    }
                    case LogLevel.ERROR:
                    {
                        levelString = DateTime.Now.ToString(DatetimeFormat) + " [ERROR]   ";
                        break;
                    }
                    case LogLevel.FATAL:
                    {
                        levelString = DateTime.Now.ToString(DatetimeFormat) + " [FATAL]   ";
                        break;
                    }
                    default:
                    {
                        // A level outside the six defined values gives no prefix at all, not even
                        // a timestamp.
                        levelString = "";
                        break;
                    }
                }

                WriteLine(levelString + text);
            }
        }

        private void WriteLine(string text, bool append = true)
        {
            try
            {
                // The file is opened for each line and disposed by the using block, so it is never
                // held open between writes.
                using (StreamWriter sw = new StreamWriter(logFileName, append, Encoding.UTF8))
                {
                    // An empty text still opens the file, which truncates it when append is false,
                    // but writes no line.
                    if (text != "")
                        sw.WriteLine(text);
                }
            }
            catch
            {
                // The exception is rethrown unchanged, so IO errors from any log method reach its
                // caller.
                throw;
            }
        }
    }
}
