/*
 * Collects log lines in a LogEvent and writes them out in one go. addMessage and log lock the same
 * list, so lines added from other threads are neither lost nor written halfway through. log
 * appends every gathered line to that day's file under one shared prefix of timestamp, code and
 * source, then empties the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.SamanLogger
{
    /// <summary>
    /// Messages gathered for one log entry.
    /// </summary>
    public class LogEvent
    {
        internal readonly string Source;
        internal readonly List<string> Messages = new List<string>();

        public LogEvent(string source)
        {
            Source = source;
        }

        public void addMessage(string message)
        {
            lock (Messages)
                Messages.Add(message);
        }
    }

    /// <summary>
    /// Writes the gathered messages of a LogEvent to a daily file in Common.LogPath\Folder.
    /// </summary>
    public class SimpleLogListener2
    {
        public string Folder { get; set; }

        public void log(LogEvent ev, string code)
        {
            lock (ev.Messages)
            {
                try
                {
                    // A null Folder writes straight into Common.LogPath, and the folder is created
                    // when missing.
                    string folder = Path.Combine(Common.LogPath, Folder ?? string.Empty);
                    Directory.CreateDirectory(folder);
                    // One prefix for all lines, so lines gathered at different times all carry the
                    // time of writing.
                    string prefix = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{code}] {ev.Source}: ";
                    // The file is named after the local date, so one day's entries go to one file.
                    File.AppendAllLines(Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd}.log"), ev.Messages.Select(message => prefix + message));
                }
                catch (Exception)
                {
                }
                // Cleared even when writing failed, so lines that could not be written are
                // dropped, not kept for the next call.
                ev.Messages.Clear();
            }
        }
    }
}
