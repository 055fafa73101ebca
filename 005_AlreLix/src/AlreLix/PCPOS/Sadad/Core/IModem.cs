using AlreLix.PCPOS.Sadad.Core.MessageEngine;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// درگاه ارتباط با دستگاه پوز: سریال (SerialModem) یا شبکه (NetworkModem)
    /// </summary>
    internal interface IModem
    {
        PcPosConnectionType MediaType { get; set; }

        bool HasTimeoutError { get; set; }

        void Connect();

        void Disconnect();

        /// <returns>یک قاب بدون LF پایانی، یا آرایه خالی اگر چیزی نرسید</returns>
        byte[] Receive();

        void Send(PcPosBaseMessage message);

        void SetTimeout(int? timeout);

        /// <summary>
        /// انتظار دریافت جاری را می شکند
        /// </summary>
        void CancelReceive();
    }
}
