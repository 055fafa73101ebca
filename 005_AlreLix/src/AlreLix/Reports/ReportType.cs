/*
 * Defines the report categories, each tagged with a Farsi Description attribute, and an extension
 * returning each category's Farsi label, which ReportProfile uses to fill TypeDescription.
 */
using System.ComponentModel;

namespace AlreLix.Reports
{
    public enum ReportType
    {
        [Description("حسابداری")]
        Accounting,
        [Description("انبار")]
        Inventory,
        [Description("خزانه داری")]
        Treasury,
        [Description("سفارشی")]
        Customized,
        [Description("مشتریان")]
        Crm,
        [Description("فروش")]
        Sale,
        [Description("سایر")]
        Other
    }

    public static class ReportTypeExtensions
    {
        public static string ToFarsiDescription(this ReportType type)
        {
            // The switch holds its own literals and never reads the Description attributes; any
            // value outside the seven members, such as a cast integer, gets the fallback label.
            return type switch
            {
                ReportType.Accounting => "حسابداری",
                ReportType.Inventory => "انبار",
                ReportType.Treasury => "خزانه\u200Cداری",
                ReportType.Customized => "سفارشی",
                ReportType.Crm => "مشتریان",
                ReportType.Sale => "فروش",
                ReportType.Other => "سایر",
                _ => "نامشخص"
            };
        }
    }
}
