/*
 * Sends text commands to the scale service over a local named pipe through one cPipe client, and
 * returns the status code and the response text. Open connects and sets the opened flag that both
 * SendCommand overloads check, so callers need not open first. After a successful send, the
 * two-argument overload sends "exit" and closes, and the closePipe overload does so only on
 * request. An exception is logged and returned as ScaleConst.FAILED.
 */
using System;

namespace ts_client
{
    class ts_comm
    {
        private cPipe _pipeClient;
        private bool opened = false;

        public ts_comm()
        {
            _pipeClient = new cPipe();
        }

        ~ts_comm()
        {
        }

        public int Open()
        {
            int result = ScaleConst.SUCCESS;
            try
            {
                // "." names the local machine as the pipe server; opened is set once Connect
                // returns, whatever code it gave.
                result = _pipeClient.Connect(ScaleConst.TS_PIPE_NAME, ".");
                opened = true;
                return result;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Pipe Connect error[" + ExceptionsScale.getErrorMessage(result) + "], " + ex.Message);
                return ScaleConst.FAILED;
            }
        }

        public int Close()
        {
            int result = ScaleConst.SUCCESS;
            _pipeClient.Disconnect();
            opened = false;
            return result;
        }

        // send command to scale
        public int SendCommand(string _command, out string response)
        {
            // GetScaleDataForView, matched case-insensitively, is left out of this trace.
            if (_command.ToLower() != "GetScaleDataForView".ToLower()) SimpleLogger.Logger.Trace("ts_comm.SendCommand command[" + _command + "]");
            int result = ScaleConst.SUCCESS;

            response = "";
            try
            {
                // Connects on demand, since a successful call below ends by closing the pipe.
                if (!opened) Open();

                result = _pipeClient.SendCommand(_command, out response);
                SimpleLogger.Logger.Trace("ts_comm.SendCommand command[" + _command + "] error[" + result + "] response[" + response + "]");

                if (_command.ToLower() != "GetScaleDataForView".ToLower()) SimpleLogger.Logger.Trace("response[" + response.Length + "][" + response + "]");
                string dummyResponse = string.Empty;
                // The exit command ends the session with the service before the local disconnect,
                // and its reply is discarded.
                _pipeClient.SendCommand("exit", out dummyResponse);
                Close();

                return result;
            }
            catch (Exception ex)
            {
                // Disconnects only if the pipe was marked open, then clears the flag so the next
                // call reconnects.
                if (opened) Close();
                opened = false;
                SimpleLogger.Logger.Error("SendCommand error: " + ex.Message);
                return ScaleConst.FAILED;
            }
        }

        // send command to scale
        public int SendCommand(string _command, out string response, bool closePipe)
        {
            if (_command.ToLower() != "GetScaleDataForView".ToLower()) SimpleLogger.Logger.Trace("ts_comm.SendCommand command[" + _command + "]");
            int result = ScaleConst.SUCCESS;
            response = "";
            try
            {
                if (!opened) Open();
                opened = true;

                result = _pipeClient.SendCommand(_command, out response);
                if (_command.ToLower() != "GetScaleDataForView".ToLower()) SimpleLogger.Logger.Trace("response[" + response.Length + "][" + response + "]");
                // With closePipe false the connection and the opened flag stay set, so the next
                // call reuses the pipe.
                if (closePipe)
                {
                    string dummyResponse = string.Empty;
                    _pipeClient.SendCommand("exit", out dummyResponse);
                    Close();
                    opened = false;
                }

                return result;
            }
            catch (Exception ex)
            {
                if (opened) Close();
                opened = false;
                SimpleLogger.Logger.Error("SendCommand error: " + ex.Message);
                return ScaleConst.FAILED;
            }
        }
    }
}
