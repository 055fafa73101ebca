/*
 * Flattens an exception and its chain of inner exceptions into one text, outermost first, each as
 * its type's full name and message, followed by its stack trace when asked and when there is one.
 */
using System;
using System.Text;

namespace AlreLix.Helpers
{
    public static class ExceptionDetailFormatter
    {
        public static string Build(Exception exception, bool includeStackTrace)
        {
            var builder = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                // The builder is empty only before the first exception, so the separator falls
                // between blocks and never before the first.
                if (builder.Length > 0)
                {
                    builder.AppendLine("---> Inner exception:");
                }

                builder.AppendLine($"{current.GetType().FullName}: {current.Message}");
                if (includeStackTrace && !string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    builder.AppendLine(current.StackTrace);
                }
            }

            // TrimEnd drops the line break left after the last block. A null exception gives an
            // empty string, since the loop never runs.
            return builder.ToString().TrimEnd();
        }
    }
}
