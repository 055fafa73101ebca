using System.Linq;
using Stimulsoft.Report;

namespace AlreLix.Helpers
{
    public static class ReportHelper
    {
        /// <summary>Key under which report templates are kept encrypted in the Reports table (as App seeds them).</summary>
        public const string ReportEncryptionKey = "REPORT_ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Lets the report's expressions call the JSON and conversion functions (Newtonsoft.Json and AlreLix.Core).
        /// </summary>
        public static void AddJsonReferences(StiReport report)
        {
            // ReferencedAssemblies is replaced as a whole array. Existing names are kept and
            // duplicates skipped, so calling this twice adds nothing.
            var references = report.ReferencedAssemblies.ToList();
            // The second name comes from the assembly that holds JsonFunctions, so it follows that
            // assembly's name.
            foreach (var name in new[] { "Newtonsoft.Json.dll", typeof(JsonFunctions).Assembly.GetName().Name + ".dll" })
            {
                if (!references.Contains(name))
                {
                    references.Add(name);
                }
            }

            report.ReferencedAssemblies = references.ToArray();
        }
    }
}
