using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    /// <summary>
    /// The SSP1126 PC-POS: PcPos over a network (SetLan) or serial (SetCom) channel to the terminal.
    /// </summary>
    internal class PcPosFactory : PcPos
    {
        public new event SSPPosResultReceivedDelegate PosResultReceived;

        public PcPosFactory()
        {
            Creation();
            SSPPosResultReceived += result => PosResultReceived?.Invoke(result);
        }

        public void SetLan(string ip) => SetLan(ip, Common.SSpPort);

        public void SetLan(string ip, int port) => SetChannel(new TcpChannel(ip, port), MediaType.Network);

        public void SetCom(string portName)
        {
            SetChannel(new SerialChannel(portName), MediaType.Serial);
            Channel.connect();
        }

        private void SetChannel(BaseChannel channel, MediaType mediaType)
        {
            Channel?.closeSocket();
            Channel = channel;
            SSPMediaType = mediaType;
            channel.MessageReceived = message => SSPSerialResultReceived(message);
        }

        /// <param name="timeout">seconds, as the agent gives it; PcPos counts miliseconds</param>
        public override void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            base.Initialization(language, timeout * 1000, asyncType);
        }

        /// <summary>Asks the terminal to drop the running transaction.</summary>
        public void PcStarterCancel()
        {
            Channel.send(CreateDisposePcPosMsg(Pack));
        }
    }
}
