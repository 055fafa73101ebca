namespace AlreLix.PCPOS.Sadad.Core.Models
{
    /// <summary>
    /// پاسخ سرویس وب شناسه قبض دستگاه مگنت
    /// </summary>
    public class MagicWebServiceResponse
    {
        public MagicWebServiceData data { get; set; } = new MagicWebServiceData();
    }

    public class MagicWebServiceData
    {
        public string referenceCode { get; set; }
    }
}
