/*
 * A row of the Reports table holding one report template: its content, descriptions and type, plus
 * a flag for the default report. Required strings start empty, so a new Report holds no null text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using AlreLix.Reports;

namespace AlreLix.Ef
{
    public class Report
    {
        [Key]
        public Guid Id { get; set; }

        public bool IsDefaultReport { get; set; }

        [Required]
        public string ReportContent { get; set; } = string.Empty;

        [Required]
        public string ReportDescription { get; set; } = string.Empty;

        public ReportType ReportType { get; set; }

        [Required]
        public string TypeDescription { get; set; } = string.Empty;
    }
}
