/*
 * Builds a card manager around a DualiWrapperV2 created from a master key, given either as a
 * string or as bytes. The port number chooses a COM or USB connection, then a single connection
 * attempt is made. A background checker thread is started only when requested and only if that
 * first attempt succeeded. AddBarcode appends one barcode under a single warm-up: it reads the
 * stored record count, writes the barcode at that sequence number, then stores the count plus one.
 */
using Dallerel.Enums;
using Dallerel.EventArguments;
namespace Dallerel
{
    public partial class CardManager
    {
        public CardManager(string masterKey, int portNumber = 100, int baudRate = 0, bool threadCheckerEnable = false, int sleepTime = 200)
        {
            // Created first because CheckLoop locks on this object as soon as the checker thread
            // starts.
            forLock= new object();
            duali = new DualiWrapperV2(masterKey);
            // Port numbers below 100 take the COM branch with baudRate, and 100 and above take the
            // USB branch. For example, 3 opens a COM connection, while the default 100 opens USB.
            if (portNumber < 100)
            {
                duali.ConfigureComConnection(portNumber, baudRate);
            }
            else
            {
                duali.ConfigureUsbConnection(portNumber);
            }
            duali.Connect();
            // If the first Connect fails, no checker thread exists, so this instance raises no
            // card events and the reconnect logic in CheckLoop never runs.
            if (threadCheckerEnable)
            {
                if (duali.IsConnected())
                {
                    InitializeCheckerThread(sleepTime);
                }
            }
        }

        public CardManager(byte[] masterKeyBytes, int portNumber = 100, int baudRate = 0, bool threadCheckerEnable = false, int sleepTime = 200)
        {
            forLock = new object();
            duali = new DualiWrapperV2(masterKeyBytes);
            if (portNumber < 100)
            {
                duali.ConfigureComConnection(portNumber, baudRate);
            }
            else
            {
                duali.ConfigureUsbConnection(portNumber);
            }
            duali.Connect();
            if (threadCheckerEnable)
            {
                if (duali.IsConnected())
                {
                    InitializeCheckerThread(sleepTime);
                }
            }
        }
        /// <summary>
        /// Check if can connect to device
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            return duali.IsConnected();
        }



        /// <summary>
        /// writes the barcode at the next position.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool AddBarcode(string data, out string errMsg, bool withWarmup = true)
        {
            bool ok;
            // One warm-up here covers all three calls below, which each pass withWarmup: false.
            if (duali.WarmUpProcess(out errMsg))
            {
                int numberOfRecords = 0;
                numberOfRecords = ReadNumberOfRecords(out ok, out errMsg, withWarmup: false);
                if (ok)
                {
                    // The stored count is the next free zero-based sequence number. With 4 records
                    // (0 to 3), the new barcode goes to sequence 4, which maps to block 13.
                    int sequenceNumberToWrite = numberOfRecords;//it is base 0 index not one
                    if (WriteBarcodeUsingSequenceNumber(sequenceNumberToWrite, data, out errMsg, withWarmup: false))
                    {
                        // The count is raised only after the barcode write succeeds. If this write
                        // fails, the barcode sits on the card uncounted and the next AddBarcode
                        // writes to the same slot.
                        return WriteNumberOfRecords(numberOfRecords + 1, out errMsg, withWarmup: false);
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// Both overloads forward the key to the wrapper and return its result.
        /// </summary>
        public bool SetMasterKey(string masterKey)
        {
            return duali.SetMasterKey(masterKey);
        }
        public bool SetMasterKey(byte[] masterKey)
        {
            return duali.SetMasterKey(masterKey);
        }



    }
}
