/*
 * Writes timestamped, level-tagged lines to a UTF-8 log file named after the assembly holding this
 * class, in a log folder under the startup path. One shared instance is built in append mode when
 * the class initializes and can be replaced through the Logger property. Each level method goes
 * through WriteFormattedLog, which adds the timestamp and tag and waits up to a second for a mutex
 * before calling WriteLine. WriteLine first lets CheckFileSize rotate the file at 10 MB, then
 * writes and flushes through one StreamWriter kept open between calls.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

namespace ts_client
{
    internal class SimpleLogger
    {
        private static SimpleLogger logger = new SimpleLogger(true);
        internal static SimpleLogger Logger
        {
            get
            {
                return logger;
            }
            set
            {
                logger = value;
            }
        }

        /// <summary>
        /// The levels are sequential values 0 to 5 and are matched one by one in WriteFormattedLog,
        /// never combined.
        /// </summary>
        [FlagsAttribute]
        private enum LogLevel
        {
            TRACE,
            INFO,
            DEBUG,
            WARNING,
            ERROR,
            FATAL
            };
              

        /// <summary>
        /// Taken only in WriteFormattedLog; the constructor's WriteLine calls run without it.
        /// </summary>
        Mutex accessMutex = new Mutex();
        private string DatetimeFormat;
        private string Filename;
        private StreamWriter writer;

        public SimpleLogger(bool append = false)
        {
            DatetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            Filename = Application.StartupPath + "\\log\\" 
                       + Assembly.GetExecutingAssembly().GetName().Name + ".log";
            if(!Directory.Exists(Application.StartupPath + "\\log"))
            {
                Directory.CreateDirectory(Application.StartupPath + "\\log");
            }

            var NewFileText = Filename + " is created.";

            // The created line is written only for a missing file or when append is false. In the
            // second case this first WriteLine opens the writer in overwrite mode, truncating the
            // old log.
            if (!File.Exists(Filename))
            {
                WriteLine(DateTime.Now.ToString(DatetimeFormat) + " " + NewFileText, false);
            }
            else
            {
                if (!append)
                {
                    WriteLine(DateTime.Now.ToString(DatetimeFormat) + " " + NewFileText, false);
                }
            }
        }

        /// <summary>
        /// After Close, the next WriteLine reopens the file in append mode, so the logger keeps
        /// working.
        /// </summary>
        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
                writer.Dispose();
                writer = null;
            }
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

        /// <summary>
        /// Adds a suitable prefix to the message and calls WriteLine
        /// </summary>
        /// <param name="level">Level of the log</param>
        /// <param name="text">Text of the log message as constant char string</param>
        private void WriteFormattedLog(LogLevel level, string text)
        {
            // Set only after WaitOne succeeds, so the finally block never releases a mutex this
            // thread does not own.
            bool locked = false;
            try
            {
                string mtype;
                switch (level)
                {
                    case LogLevel.TRACE:
                        mtype = DateTime.Now.ToString(DatetimeFormat) + " [TRACE]   ";
                        break;
                    case LogLevel.INFO:
                        mtype = DateTime.Now.ToString(DatetimeFormat) + " [INFO]    ";
                        break;
                    case LogLevel.DEBUG:
                        mtype = DateTime.Now.ToString(DatetimeFormat) + " [DEBUG]   ";
                        break;
                    case LogLevel.WARNING:
                        mtype = DateTime.Now.ToString(DatetimeFormat) + " [WARNING] ";
                        break;
                    case LogLevel.ERROR:
                        mtype = DateTime.Now.ToString(DatetimeFormat) + " [ERROR]   ";
                        break;
                    case LogLevel.FATAL:
                        mtype = DateTime.Now.ToString(DatetimeFormat) + " [FATAL]   ";
                        break;                        
                    // An undefined level value gets neither timestamp nor tag; only the text is
                    // written.
                    default:
                        mtype = "";
                        break;
                }

                // If the mutex is not obtained within 1000 ms the message is dropped without any
                // error.
                if (accessMutex.WaitOne(1000, false))
                {
                    locked = true;
                    WriteLine(mtype + text);
                }
            }
            finally
            {
                if (locked)
                {
                    accessMutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Writes a message to the log file
        /// </summary>
        /// <param name="text">Message text</param>
        /// <param name="append">If true, appends the message to the file content. Overwrites the file content if false.</param>
        private void WriteLine(string text, bool append = true)
        {
            // Write errors are rethrown to the caller, and WriteFormattedLog's finally still
            // releases the mutex.
            try
            {
                CheckFileSize();
                if (writer == null)
                {
                    // Opened lazily and then reused, so the append argument matters only for the
                    // call that opens it.
                    writer = new StreamWriter(Filename, append, System.Text.Encoding.UTF8);
                }
                writer.WriteLine(text);
                writer.Flush();
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Checks the size of the log file and sets a new name for it if it is too large
        /// </summary>
        private void CheckFileSize()
        {
            // Any error while checking or rotating is swallowed, and the write proceeds on
            // whatever file exists.
            try
            {
                if (File.Exists(Filename))
                {
                    var fi = new FileInfo(Filename);
                    // Integer division: 10,485,759 bytes gives 9 and is kept, while 10,485,760
                    // bytes gives 10 and triggers rotation.
                    if(fi.Length/( 1024*1024 ) >= 10)
                    {
                        // The writer is closed so the file can be copied and deleted, and it is
                        // set to null so WriteLine opens a fresh file afterwards.
                        Close();
                        // Copies run from the highest number down so each backup is moved before
                        // being overwritten: .10 to .11, then .9 to .10, down to .1 to .2. The .11
                        // file is replaced on every rotation.
                        for(var i=10;i>0;i-- )
                        {
                            if(File.Exists(Filename + '.' + i.ToString()))
                            {
                                File.Copy(Filename + '.' + i.ToString(), Filename 
                                          + '.' + Convert.ToString(i + 1),true);
                            }
                        }
                        // The current log becomes .1 and is deleted, so the next line starts an
                        // empty file.
                        File.Copy(Filename, Filename + ".1", true);
                        File.Delete(Filename);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
