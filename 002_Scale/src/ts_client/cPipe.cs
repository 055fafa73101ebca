/*
 * Sends text commands to a local or remote named pipe and reads back one reply per command, as
 * bytes in the system default encoding. Connect creates the pipe client only while none exists,
 * and Disconnect closes it and drops the reference so the next Connect builds a fresh one.
 * SendCommand calls Write and then Read. For most commands Read runs ReadThread on a worker thread
 * and waits up to 30 seconds while pumping Windows Forms messages. ReadThread hands its result
 * back through the errorResThread and stringResultThread fields, the finalizadoThread flag and the
 * semaforoFin event.
 */
namespace ts_client
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public class cPipe
    {
        /// <summary>
        /// Null whenever no connection is held. Connect only creates a client when this is null,
        /// and Disconnect sets it back to null.
        /// </summary>
        private NamedPipeClientStream pipeClient;
        private const int TS_PIPE_CREATION_FAIL = 0x3e9;
        private const int TS_PIPE_CONNECTION_FAIL = 0x3ea;
        private const int TS_SERVER_RESPONSE_ERROR = 0x3eb;
        private const int TS_SERVER_UNKNOWN_RESPONSE = 0x3ec;
        private const int TS_SERVER_WRITE_FAIL = 0x3ed;
        private const int TS_SERVER_READ_FAIL = 0x3ee;
        private const int CONNECT_TIMEOUT = 0x2710;
        private const int READ_TIMEOUT = 0x2710;
        private const int WRITE_TIMEOUT = 0x2710;
        /// <summary>
        /// Set by ReadThread in its finally block once the read has ended, with or without an
        /// error. Read clears it before each read and polls it to tell completion from timeout.
        /// </summary>
        private bool finalizadoThread;

        /// <summary>
        /// Returns ScaleConst.SUCCESS or rethrows the exception after logging it, so callers never
        /// receive a failure code from here.
        /// </summary>
        private int Write(string _command)
        {
            int tS_SUCCESS = ScaleConst.SUCCESS;
            try
            {
                byte[] buffer = new byte[_command.Length];
                buffer = Encoding.Default.GetBytes(_command);
                // With no pipe, or a pipe that is not connected, nothing is sent, yet SUCCESS is
                // still returned and SendCommand goes on to read.
                if ((this.pipeClient != null) && this.pipeClient.IsConnected)
                {
                    this.pipeClient.Write(buffer, 0, _command.Length);
                }
                return tS_SUCCESS;
            }
            catch (Exception exception)
            {
                string str = "Write error: " + exception.Message;
                SimpleLogger.Logger.Error(str);
                throw exception;
            }
        }

        /// <summary>
        /// Outcome and text of the latest ReadThread run. ReadThread clears both at its start, so a
        /// timed-out read leaves an empty string behind.
        /// </summary>
        private int errorResThread = ScaleConst.SUCCESS;
        private string stringResultThread = "";
        /// <summary>
        /// Manual-reset event, so it stays signalled after Set until Read resets it explicitly
        /// before and after each threaded read.
        /// </summary>
        private EventWaitHandle semaforoFin = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Makes one Read call of up to OutBufferSize bytes and decodes only the bytes actually
        /// received. The finally block raises the flag and the event on every exit path, so a
        /// waiting Read is never left without a signal because of an exception.
        /// </summary>
        private void ReadThread()
        {
            this.errorResThread = ScaleConst.SUCCESS;
            this.stringResultThread = "";
            try
            {
                string s = string.Empty;
                byte[] buffer = new byte[this.pipeClient.OutBufferSize];
                int size = this.pipeClient.Read(buffer, 0, this.pipeClient.OutBufferSize);
                s = Encoding.Default.GetString(buffer, 0, size);
                this.stringResultThread = s;
            }
            catch (IOException exception)
            {
                string str = "Connection terminated unexpectedly: " + exception.Message;
                SimpleLogger.Logger.Error(str);
                this.errorResThread = ScaleConst.FAILED;
            }
            catch (Exception exception2)
            {
                string str2 = "ReadThread: " + exception2.Message;
                SimpleLogger.Logger.Error(str2);
                this.errorResThread = ScaleConst.FAILED;
            }
            finally
            {
                this.finalizadoThread = true;
                this.semaforoFin.Set();
            }
        }

        /// <summary>
        /// With thread true, the read runs on a new thread and this method waits at most 30
        /// seconds. With thread false, ReadThread runs inline with no time limit. Both paths return
        /// errorResThread and copy stringResultThread into stringResult.
        /// </summary>
        private int Read(bool thread, out string stringResult)
        {
            bool flag = true;
            this.finalizadoThread = false;
            if (thread)
            {
                this.semaforoFin.Reset();
                new Thread(new ThreadStart(this.ReadThread)).Start();
                Stopwatch watchSemaforo = new Stopwatch();
                watchSemaforo.Start();
                // Waiting 1 ms per pass and calling Application.DoEvents keeps the UI thread
                // processing messages during the wait. The loop ends on completion or once 30
                // seconds have elapsed.
                while ((watchSemaforo.Elapsed.TotalSeconds < 30.0) && !this.finalizadoThread)
                {
                    Application.DoEvents();
                    if (this.semaforoFin.WaitOne(1, false))
                    {
                        flag = false;
                        if (this.finalizadoThread)
                        {
                            this.semaforoFin.Reset();
                            flag = true;
                            break;
                        }
                    }
                }
                if (!flag)
                {
                    this.semaforoFin.Reset();
                }
                watchSemaforo.Stop();
                // On timeout the result is forced to FAILED and the pipe is closed and nulled, so
                // the next SendCommand needs a new Connect.
                if (!this.finalizadoThread)
                {
                    this.errorResThread = ScaleConst.FAILED;
                    this.Disconnect();
                }
                stringResult = this.stringResultThread;
            }
            else
            {
                this.ReadThread();
                stringResult = this.stringResultThread;
            }
            return this.errorResThread;
        }

        /// <summary>
        /// Returns SUCCESS at once when a client already exists, without checking whether it is
        /// still connected. On failure the half-built client is disposed through Disconnect.
        /// </summary>
        public int Connect(string _pipeName, string _serverName = ".")
        {
            int tS_SUCCESS = ScaleConst.SUCCESS;
            if (this.pipeClient == null)
            {
                this.pipeClient = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut);
                try
                {
                    // Timeout is 10000 ms. A TimeoutException maps to code 0xca, and any other
                    // exception maps to -1.
                    this.pipeClient.Connect(0x2710);
                    return tS_SUCCESS;
                }
                catch (TimeoutException)
                {
                    string str = "Pipe Connect error[" + ExceptionsScale.getErrorMessage(0xca) + "]";
                    SimpleLogger.Logger.Error(str);
                    this.Disconnect();
                    return 0xca;
                }
                catch (Exception exception)
                {
                    string str2 = "Pipe Connect error[" + exception.Message + "]";
                    SimpleLogger.Logger.Error(str2);
                    this.Disconnect();
                    return -1;
                }
            }
            return tS_SUCCESS;
        }

        public void Disconnect()
        {
            if (this.pipeClient != null)
            {
                this.pipeClient.Close();
                this.pipeClient = null;
            }
        }

        /// <summary>
        /// The response is "" for "exit" and when the read fails. The return value is Read's
        /// errorResThread.
        /// </summary>
        public int SendCommand(string _command, out string _response)
        {
            int tS_SUCCESS = ScaleConst.SUCCESS;
            _response = "";
            tS_SUCCESS = this.Write(_command);
            if (tS_SUCCESS != ScaleConst.SUCCESS)
            {
                SimpleLogger.Logger.Error("SendCommand -> TS_SERVER_WRITE_FAIL:" + tS_SUCCESS.ToString());
                return 0x3ed;
            }
            // The comparison is ordinal and case-sensitive. After "exit" no reply is awaited, so
            // the call returns as soon as the write is done.
            if (_command.CompareTo("exit") == 0)
            {
                return ScaleConst.SUCCESS;
            }
            // Matched ignoring case, "GetScaleDataForView" is read on the calling thread without
            // the 30 second limit. Every other command uses the threaded, time-limited read.
            if (_command.ToLower() != "GetScaleDataForView".ToLower())
            {
                tS_SUCCESS = this.Read(true, out _response);
            }
            else
            {
                tS_SUCCESS = this.Read(false, out _response);
            }
            return tS_SUCCESS;
        }
    }
}
