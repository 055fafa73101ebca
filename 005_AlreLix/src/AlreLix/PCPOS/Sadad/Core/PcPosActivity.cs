using System.Globalization;
using System.Resources;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.ReceiveMessageEngine;
using Eltarel.Lib.Sadad.Core.Properties;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// یک فعالیت با دستگاه پوز؛ وضعیت آخرین بسته و کد وضعیت عملیات را نگه می دارد
    /// </summary>
    internal abstract class PcPosActivity
    {
        internal static readonly ResourceSet ResourceSet = ResEn.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);

        protected PcPosActivity(IModem modem)
        {
            Modem = modem;
        }

        internal IModem Modem { get; }

        internal PacketType State { get; set; }

        internal bool IsCanceled { get; set; }

        /// <summary>
        /// کد وضعیت عملیات؛ متن آن Utility.ErrorMessage
        /// </summary>
        internal int PcPosStatusCode { get; set; }

        /// <summary>
        /// جهض عملیات: انتظار دریافت پاسخ شکسته و ارتباط بسته می شود
        /// </summary>
        internal void Cancel()
        {
            IsCanceled = true;
            PcPosStatusCode = 3;
            Modem?.CancelReceive();
        }
    }

    internal abstract class PcPosActivity<T> : PcPosActivity
    {
        protected PcPosActivity(IModem modem) : base(modem)
        {
        }

        internal T Result { get; set; }

        internal abstract T Deserialize(byte[] buffer);

        internal abstract T Start(string serialNo);

        internal abstract void CheckConfigPolicy();

        /// <summary>
        /// پیام را می فرستد و پاسخ دستگاه (تایید، رد یا خود نتیجه) را می خواند و تحلیل می کند
        /// </summary>
        internal byte[] Transmitter(PcPosBaseMessage message)
        {
            Modem.Send(message);
            var buffer = Modem.Receive();
            Analyse(buffer);
            return buffer;
        }

        internal void Analyse(byte[] buffer)
        {
            var frame = PcPosFrame.Parse(buffer);
            State = frame?.PacketType ?? PacketType.Nack;
            if (frame == null)
            {
                PcPosStatusCode = IsCanceled ? 3 : Modem.HasTimeoutError ? 1 : 2;
            }
            else if (State == PacketType.Response || State == PacketType.Enq)
            {
                Result = Deserialize(frame.Pdu);
                PcPosStatusCode = 4;
            }
            else if (State == PacketType.Nack || State == PacketType.Eot)
            {
                PcPosStatusCode = State == PacketType.Nack ? 2 : 3;
            }
        }
    }
}
