/*
 * Exchanges framed messages with a POS device over TCP. Connect and Disconnect swap the TcpClient
 * under a lock, and Send writes a built message straight to the stream. Receive skips bytes until
 * STX and reads the ASCII length field. It then reads exactly the rest of the frame and accepts it
 * only if an LF follows. An empty array is the only failure result; HasTimeoutError records
 * whether that failure was a read timeout. CancelReceive drops the connection so a blocked read
 * fails.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// ارتباط تحت شبکه با دستگاه پوز (TCP)؛ هر قاب با LF پایان می یابد و طول داده در سرآیند آن است
    /// </summary>
    internal class NetworkModem : IModem
    {
        /// <summary>
        /// Guards the replacement of Connection in Connect and Disconnect so the two never
        /// interleave.
        /// </summary>
        private readonly object locker = new object();

        public NetworkModem(DeviceType deviceType, string ip, int port, int? timeout)
        {
            MediaType = PcPosConnectionType.Lan;
            DeviceType = deviceType;
            Ip = ip;
            Port = port;
            SetTimeout(timeout);
        }

        public TcpClient Connection { get; private set; } = new TcpClient();

        public string Ip { get; }

        public int Port { get; set; }

        public PcPosConnectionType MediaType { get; set; }

        public DeviceType DeviceType { get; set; }

        public bool HasTimeoutError { get; set; }

        public int Timeout { get; set; }

        public void Connect()
        {
            lock (locker)
            {
                // A connected client is left alone. Otherwise the old client is disposed first,
                // which releases its socket before a fresh one connects.
                if (!Connection.Connected)
                {
                    Connection.Dispose();
                    Connection = new TcpClient();
                    Connection.Connect(Ip, Port);
                }
            }
        }

        public void Disconnect()
        {
            lock (locker)
            {
                Connection.Close();
                // Leaves an unconnected client rather than a closed one. Connect can then test
                // Connected, and a later GetStream throws InvalidOperationException, which Receive
                // catches.
                Connection = new TcpClient();
            }
        }

        public byte[] Receive()
        {
            // Reset on every call so a timeout from an earlier read is not reported again.
            HasTimeoutError = false;
            try
            {
                var stream = Connection.GetStream();
                stream.ReadTimeout = Timeout;
                int first;
                // Bytes before STX are discarded. ReadByte returns -1 when the peer has closed,
                // which gives the empty result.
                while ((first = stream.ReadByte()) != (int)PcPosConstants.ControlChar.Stx)
                {
                    if (first < 0)
                    {
                        return new byte[0];
                    }
                }

                var frame = new byte[FramePduLen.Header + FramePduLen.Length];
                frame[0] = (byte)first;
                stream.ReadExactly(frame, FramePduLen.Header, FramePduLen.Length);
                // The length field is ASCII decimal: digits 0012 mean 12 PDU bytes follow.
                // Non-digits throw FormatException, which is logged below.
                var length = int.Parse(Encoding.ASCII.GetString(frame, FramePduLen.Header, FramePduLen.Length));
                // Grows the buffer to the whole frame (version, sync, packet type, PDU and LRC)
                // without the trailing LF.
                Array.Resize(ref frame, frame.Length + FramePduLen.Version + FramePduLen.Sync + FramePduLen.PacketType + length + FramePduLen.Lrc);
                // If the stream ends early, this throws EndOfStreamException, an IOException,
                // which the general handler catches.
                stream.ReadExactly(frame, FramePduLen.Header + FramePduLen.Length, frame.Length - FramePduLen.Header - FramePduLen.Length);
                // The LF is consumed but never stored. A frame without it is dropped as a whole.
                return stream.ReadByte() == (int)PcPosConstants.ControlChar.Lf ? frame : new byte[0];
            }
            catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                // Only a socket timeout sets the flag, and it is not logged.
                HasTimeoutError = true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ObjectDisposedException || ex is FormatException)
            {
                // Any exception type not listed here propagates to the caller.
                Utility.LogPcPos(ex);
            }

            return new byte[0];
        }

        public void Send(PcPosBaseMessage message)
        {
            var buffer = message.Build();
            // Takes no lock and catches nothing, so connection errors reach the caller.
            Connection.GetStream().Write(buffer, 0, buffer.Length);
        }

        public void SetTimeout(int? timeout)
        {
            // Enforces a floor of 5000 ms: null or 2000 gives 5000, while 8000 stays 8000. The
            // value is applied per read call.
            Timeout = Math.Max(timeout ?? 0, (int)TimeSpan.FromSeconds(5).TotalMilliseconds);
        }

        public void CancelReceive()
        {
            // Closing the socket makes a pending read fail, so Receive returns an empty array.
            Disconnect();
        }
    }
}
