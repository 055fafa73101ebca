/*
 * Frames PcPos messages to a card terminal over TCP or a serial port. send puts the packed
 * message's length before it in two bytes, high byte first, and Start runs a background thread
 * that reads frames of the same shape, unpacks them, keeps the last one in PosMsg and passes it to
 * MessageReceived. TcpChannel and SerialChannel only open a stream and hand it to Start, so
 * connect must succeed before send, which throws while no stream is set.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.MessageEngine
{
    /// <summary>
    /// Link to the terminal: each message goes with a 2-byte length before it; a reader thread unpacks what comes
    /// back, keeps it in PosMsg and hands it to MessageReceived.
    /// </summary>
    public abstract class BaseChannel
    {
        private readonly HypercomPackager packager = new HypercomPackager();
        private Stream stream;

        /// <summary>
        /// Invoked on the reader thread, not on the thread that called send or connect.
        /// </summary>
        internal Action<PcPosMsg> MessageReceived;

        /// <summary>The last message received since connect().</summary>
        public PcPosMsg PosMsg { get; private set; }

        public MsgState MsgStatePcStart { get; set; }

        public abstract bool connect();

        public abstract bool isConnected();

        public abstract void closeSocket();

        public void send(PcPosMsg msg)
        {
            if (stream == null)
                throw new IOException("No connection to the card terminal");
            byte[] data = msg.pack();
            var frame = new byte[data.Length + 2];
            // The length must fit in 16 bits; for a 300-byte message the prefix is 0x01 0x2C.
            frame[0] = (byte)(data.Length >> 8);
            frame[1] = (byte)data.Length;
            data.CopyTo(frame, 2);
            // The lock keeps frames from two threads sending at once from interleaving on the
            // stream.
            lock (this)
                stream.Write(frame, 0, frame.Length);
        }

        protected void Start(Stream stream)
        {
            this.stream = stream;
            // Clearing PosMsg here means it only ever holds a message from the current connection.
            PosMsg = null;
            new Thread(() =>
            {
                try
                {
                    var length = new byte[2];
                    while (true)
                    {
                        // ReadExactly throws when the stream ends or closes mid-read, which ends
                        // the loop through the outer catch and stops the thread.
                        stream.ReadExactly(length);
                        var data = new byte[(length[0] << 8) | length[1]];
                        stream.ReadExactly(data);
                        // The whole frame has already been read, so dropping a frame that fails to
                        // unpack, or a handler that throws, leaves the reader in step for the next
                        // length prefix.
                        try
                        {
                            PosMsg = packager.unpack(data);
                            MessageReceived?.Invoke(PosMsg);
                        }
                        catch (Exception)
                        {
                            // frame could not be handled; keep reading the next one
                        }
                    }
                }
                catch (Exception)
                {
                    // connection closed
                }
            }) { IsBackground = true, Name = "PcPos channel" }.Start();
        }
    }

    public class TcpChannel : BaseChannel
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;

        public TcpChannel(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public override bool connect()
        {
            // Closing the previous client first makes that connection's reader thread hit a read
            // error and exit.
            closeSocket();
            client = new TcpClient();
            try
            {
                // Gives up after 5 seconds; a refused connection comes out of Wait as an exception
                // and also returns false.
                if (!client.ConnectAsync(host, port).Wait(5000))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            Start(client.GetStream());
            return true;
        }

        /// <summary>
        /// TcpClient.Connected reports the state at the last socket operation, so a dropped link
        /// can still read true until a send or read fails.
        /// </summary>
        public override bool isConnected() => client != null && client.Connected;

        public override void closeSocket() => client?.Close();
    }

    public class SerialChannel : BaseChannel
    {
        private readonly SerialPort port;

        public SerialChannel(string portName)
        {
            // 115200 baud, 8 data bits, no parity, one stop bit.
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
        }

        public override bool connect()
        {
            // An open port returns true without starting a second reader thread.
            if (port.IsOpen)
                return true;
            port.Open();
            Start(port.BaseStream);
            return true;
        }

        public override bool isConnected() => port.IsOpen;

        public override void closeSocket() => port.Close();
    }
}
