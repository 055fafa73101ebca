/*
 * Holds the log count and transaction-type filter that Report and ReportV2 pass to SetReportData.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class ReportParam
    {
        public ReportParam(int count, ReportTransactionType reportTransactionType)
        {
            Count = count;
            ReportTransactionType = reportTransactionType;
        }

        internal int Count { get; set; }

        public ReportTransactionType ReportTransactionType { get; set; }
    }
}
