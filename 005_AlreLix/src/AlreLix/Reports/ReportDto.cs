using System;

namespace AlreLix.Reports
{
    /// <summary>
    /// Id comes from EntityDto&lt;Guid&gt;. The string members start as empty rather than null, so
    /// they are null only if something assigns null.
    /// </summary>
    public class ReportDto : EntityDto<Guid>
    {
        /// <summary>
        /// Whether this report is the default report for its type
        /// </summary>
        public bool IsDefaultReport { get; set; }

        /// <summary>
        /// Report Description
        /// </summary>
        public string ReportDescription { get; set; } = string.Empty;

        /// <summary>
        /// Report Type
        /// </summary>
        public ReportType ReportType { get; set; }

        /// <summary>
        /// Report Type Description
        /// </summary>
        public string TypeDescription { get; set; } = string.Empty;

        /// <summary>
        /// Report Content as JSON
        /// </summary>
        public string ReportContent { get; set; } = string.Empty;
    }
}
