/*
 * Lazily created singleton that appends timestamped messages to a daily text file in a fixed
 * folder on the C: drive. GetLogFileName creates the folder when needed and returns an empty
 * string on any failure, in which case both LogMessage overloads skip writing. Each overload wraps
 * all of its work in a catch-all, so a failed write is dropped silently and never reaches the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AlreLix.PCPOS.AsanPardakht
{
    internal class Logger
    {
        private static Logger instance;

        private Logger()
        {
        }

        public static Logger getInstance()
        {
            if (instance == null)
                instance = new Logger();
            return instance;
        }

        private string GetLogFileName(string FullPath)
        {
            try
            {
                // With FullPath "C:\\" the folder is C:\bin\ErrorLog. The file name carries the
                // current yyMMdd date, so a new file starts each day.
                string ErrorLogFilePath = FullPath + "bin\\ErrorLog";
                if (!Directory.Exists(ErrorLogFilePath))
                {
                    Directory.CreateDirectory(ErrorLogFilePath);
                }

                return ErrorLogFilePath + "\\ErrorLog_" + DateTime.Now.ToString("yyMMdd") + ".txt";
            }
            catch (Exception)
            {
            }

            return "";
        }

        public void LogMessage(string message)
        {
            // The root is fixed here rather than passed in, so both overloads always write to the
            // same folder.
            string FullPath = "C:\\";
            try
            {
                string FileName = GetLogFileName(FullPath);
                if (!string.IsNullOrEmpty(FileName))
                {
                    // Opened in append mode and closed right after the entry is written, so the
                    // file is not held open between calls.
                    StreamWriter text_File = new StreamWriter(FileName, true);
                    text_File.WriteLine(DateTime.Now.ToString() + "   " + message);
                    // A dashed line closes every entry so that entries stay apart in the file.
                    text_File.WriteLine("------------------------------------------------------------------------");
                    text_File.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {
            }
        }

        public void LogMessage(Exception EX, string message)
        {
            string FullPath = "C:\\";
            try
            {
                string FileName = GetLogFileName(FullPath);
                if (!string.IsNullOrEmpty(FileName))
                {
                    StreamWriter text_File = new StreamWriter(FileName, true);
                    string strMessage;
                    // The inner exception's message is added only when there is one. Its own stack
                    // trace is not written.
                    if (EX.InnerException != null)
                        strMessage = ("User:" + message + "- EX Message : " + EX.Message + "-StackTrace :" +
                                      EX.StackTrace + "-InnerExep:" + EX.InnerException.Message);
                    else
                        strMessage = ("User:" + message + "- EX Message : " + EX.Message + "-StackTrace :" +
                                      EX.StackTrace);
                    text_File.WriteLine(DateTime.Now.ToString() + "   " + strMessage);
                    text_File.WriteLine("------------------------------------------------------------------------");
                    text_File.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
