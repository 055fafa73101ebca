/*
 * Implements IModem over a serial port. Send writes a message's built bytes, and a DataReceived
 * handler collects incoming bytes up to a line feed into ReceiveBuffer, then sets an
 * AutoResetEvent that Receive waits on. The port is created in the constructor and configured
 * through properties whose setters write straight to it, so Connection must exist before they are
 * set. Connect and Disconnect share a lock and the isDisconnected flag, and Disconnect sets
 * Connection to null. Receive reports a missed wait through HasTimeoutError, which callers read to
 * choose Nack.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;

namespace AlreLix.PCPOS.Sadad.Core
{
    internal class SerialModem : IModem
    {
        public delegate void Action();
        /// <summary>
        /// Auto-reset means each Set releases one wait. A Set with no waiter stays pending, so the
        /// next WaitOne returns at once.
        /// </summary>
        private AutoResetEvent signal = new AutoResetEvent(false);
        private readonly object locker = new object();
        /// <summary>
        /// isDisconnected is false only while Disconnect is closing the port; Connect opens the
        /// port only while it is true.
        /// </summary>
        private bool isDisposed = false,isDisconnected = true;

        public SerialPort Connection { get; private set; }

        /// <summary>
        /// Holds the last frame the handler read, without its line feed; Receive copies it out and
        /// zeroes it.
        /// </summary>
        private byte[] ReceiveBuffer { get; set; }

        public PcPosConnectionType MediaType { get; set; }

        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Delay between two bytes sent
        /// </summary>
        public int TTD { get; set; }

        /// <summary>
        /// Set by Receive when the wait for data runs out, and cleared at the start of each
        /// Receive.
        /// </summary>
        public bool HasTimeoutError { get; set; }
        public int Timeout { get; set; }

        #region SerialPort
        /// <summary>
        ///The baud rate. The default value is 115200.
        /// </summary>
        private int baudRate;
        public int BaudRate { get => baudRate; 
            set
            {
                Connection.BaudRate = (baudRate = value);
            }
        }

        /// <summary>
        ///The parity bit. The default value is None.
        /// </summary>
        private Parity parity;
        public Parity Parity { get => parity;
            set
            {
                Connection.Parity = (parity = value);
            }
        }

        /// <summary>
        ///The data bits. The default value is 8.
        /// </summary>
        private int dataBits;
        public int DataBits { get => dataBits;
            set
            {
                Connection.DataBits = (dataBits = value);
            }
        }

        /// <summary>
        /// The stop bits. The default value is One.
        /// </summary>
        private StopBits stopBits;
        public StopBits StopBits { get =>stopBits;
            set
            {
                Connection.StopBits = (stopBits = value);
            }
        }

        /// <summary>
        ///The Handshake protocol. The default value is None.
        /// </summary>
        private Handshake handshake;
        public Handshake Handshake { get => handshake;
            set
            {
                Connection.Handshake = (handshake = value);
            }
        }
        #endregion

        /// <summary>
        /// Connection is null when the constructor starts, so a new SerialPort is always made and
        /// its events hooked before any property setter touches it. Defaults are 115200 baud, 8
        /// data bits, no parity, one stop bit and no handshake; the port is not opened here.
        /// </summary>
        public SerialModem(DeviceType deviceType,string portName, int? timeout = 5000,int ttd=1)
        {
            MediaType = PcPosConnectionType.Serial;
            if (Connection == null ||
                !Connection.PortName.Equals(portName)|| isDisposed)
            {
                Connection = null;
                Connection = new SerialPort(portName);
                Connection.Disposed += Connection_Disposed;
                Connection.DataReceived += Connection_DataReceived;
            }
            DeviceType = deviceType;
            TTD = ttd;
            BaudRate = 115200;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
            // Runs after the port exists so the clamped value reaches its read and write timeouts.
            SetTimeout(timeout);
            ReceiveBuffer = new byte[0];
            HasTimeoutError = false;
        }

        private void Connection_Disposed(object sender, EventArgs e)
        {
            isDisposed = true;
        }

        public void Connect()
        {
            try
            {
                lock (locker)
                {
                    // Opens only a closed port that is not in the middle of a disconnect; on an
                    // open port the call does nothing.
                    if (Connection != null && Connection.IsOpen == false && isDisconnected == true)
                    {
                        Connection.Open();
                        if (Connection != null && Connection.BaseStream != null)
                        {
                            // Finalization of the base stream is suppressed while the port is open
                            // and re-registered in Disconnect, so these two calls are paired.
                            GC.SuppressFinalize(Connection.BaseStream);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // SerialPort.Open throws UnauthorizedAccessException when access to the port is
                // denied, for example when another process holds it. The modem is then left
                // without a Connection, so Send writes nothing and Receive only times out.
                Disconnect();
                Connection = null;
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. It reads byte by byte until a line feed, which
        /// is dropped, or until the port closes or a read fails.
        /// </summary>
        private void Connection_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var buffer = new List<byte>();
            var bit = 0;
            while (true)
            {
                try
                {
                    if (Connection == null || !Connection.IsOpen) break;
                    // ReadByte blocks up to ReadTimeout; a TimeoutException falls into the general
                    // catch and ends the frame with the bytes read so far.
                    bit = Connection.ReadByte();
                }
                catch (System.IO.IOException)
                {
                    // On an IO error the waiter is released now, and the partial frame is still
                    // stored below.
                    signal.Set();
                    break;
                }
                catch (Exception)
                {
                     break;
                }
                if (bit == (int)PcPosConstants.ControlChar.Lf) break;
                buffer.Add((byte)bit);
            }

            lock (ReceiveBuffer)
            {
                // Each frame replaces the previous one rather than appending, so an unread frame
                // is lost when the next arrives.
                ReceiveBuffer = buffer.ToArray();
            }
            signal.Set();
        }

        /// <summary>
        /// If the port is open, discards both buffers, flushes, restores finalization, closes it,
        /// signals any blocked Receive and pauses 300 ms. Connection becomes null even when the
        /// port was already closed.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                lock (locker)
                {
                    if (isDisconnected == true)
                    {
                        if (Connection != null && Connection.IsOpen == true)
                        {
                            isDisconnected = false;
                            Connection.DiscardInBuffer();
                            Connection.DiscardOutBuffer();
                            Connection.BaseStream.Flush();
                            GC.ReRegisterForFinalize(Connection.BaseStream);
                            Connection.Close();
                            signal.Set();
                            Thread.Sleep(300);
                        }
                        signal.Set();
                        isDisconnected = true;
                        // Connect checks for a non-null Connection, so after this it opens
                        // nothing.
                        Connection = null;
                    }
                }
            }
            catch (Exception)
            {
                // Restores the flag before rethrowing, so a failed close does not block later
                // Connect or Disconnect calls.
                isDisconnected = true;
                throw;
            }

        }

        /// <summary>
        /// ReadExisting returns and drops whatever text is pending in the port's input buffer.
        /// </summary>
        public void ClearBuffer()
        {
            if (Connection != null && Connection.IsOpen)
            {
                Connection.ReadExisting();
                Connection.ReadExisting();
            }
        }

        /// <summary>
        /// Waits up to Timeout ms for the handler's signal. A signal with an empty buffer, or a
        /// copy failure, gives an empty array without the timeout flag; a missed wait gives an
        /// empty array and sets HasTimeoutError.
        /// </summary>
        public byte[] Receive()
        {
            HasTimeoutError = false;
            if (signal.WaitOne(Timeout))
            {
                try
                {
                    lock (ReceiveBuffer)
                    {
                        if (ReceiveBuffer == null || ReceiveBuffer.Length == 0)
                        {
                            return new byte[0];
                        }
                        var result = new byte[ReceiveBuffer.Length];
                        ReceiveBuffer.CopyTo(result, 0);
                        // Zeroes the stored frame in place; the array keeps its length.
                        Array.Clear(ReceiveBuffer, 0, ReceiveBuffer.Length);
                        return result;
                    }
                }
                catch (Exception)
                {
                    return new byte[0];
                }
            }
            HasTimeoutError = true;
            return new byte[0];
        }

        /// <summary>
        /// Works like Receive, but with the caller's wait time.
        /// </summary>
        public byte[] Receive(int timeout)
        {
            HasTimeoutError = false;
            if (signal.WaitOne(timeout))
            {
                try
                {
                    lock (ReceiveBuffer)
                    {
                        if (ReceiveBuffer == null || ReceiveBuffer.Length == 0)
                        {
                            return new byte[0];
                        }
                        var result = new byte[ReceiveBuffer.Length];
                        ReceiveBuffer.CopyTo(result, 0);
                        Array.Clear(ReceiveBuffer, 0, ReceiveBuffer.Length);
                        return result;
                    }
                }
                catch (Exception)
                {
                    return new byte[0];
                }
            }
            // A missed wait sets HasTimeoutError only when the given timeout equals Timeout. For
            // example, with Timeout 5000 a missed Receive(1000) leaves the flag false.
            if(timeout==Timeout)
                HasTimeoutError = true;
            return new byte[0];
        }

        public void Send(PcPosBaseMessage message)
        {
            // Pending input is read out and dropped before the new message is built and written.
            ClearBuffer();
            var buffer = message.Build();
            if (Connection != null && Connection.IsOpen)
            {
                // Bitel devices get one byte at a time with TTD ms between bytes, so a 20-byte
                // frame at TTD 1 takes at least about 20 ms. Other devices get one write, a flush
                // and a 10 ms pause.
                if (DeviceType== DeviceType.Bitel)
                {
                    foreach (var b in buffer)
                    {
                        Connection.BaseStream.WriteByte(b);
                        Thread.Sleep(TTD);
                    }
                }
                else
                {

                    Connection.Write(buffer, 0, buffer.Length);
                    Connection.BaseStream.Flush();                    
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Null and values below 5000 ms become 5000; for example, 3000 becomes 5000 and 8000
        /// stays. Timeout is set before the port is touched, and errors applying it to the port are
        /// ignored.
        /// </summary>
        public void SetTimeout(int? timeout)
        {
            if (!timeout.HasValue||timeout.Value < TimeSpan.FromSeconds(5).TotalMilliseconds)
            {
                timeout = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;
            }

            Timeout = timeout.Value;
            try
            {
                if (Connection != null)
                {
                    Connection.ReadTimeout = timeout.Value;
                    Connection.WriteTimeout = timeout.Value;
                }

            }
            catch
            {            }            
        }

        /// <summary>
        /// Closes the port and sets the signal so a Receive blocked in WaitOne returns with
        /// whatever the buffer holds.
        /// </summary>
        public void CancelReceive()
        {
            Disconnect();
            signal.Set();
        }
    }
}
