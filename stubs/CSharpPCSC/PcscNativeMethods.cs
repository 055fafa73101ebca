// Stand-in for GS.CSharpPCSC.PcscNativeMethods (the PC/SC winscard calls): answers them from a simulated ACR120 reader
// that presents, one after another, the card UIDs (hex) listed in the environment variable ACR120_CARDS
// (separated by commas or spaces). Each SCardGetStatusChange that finds nothing new to report moves the reader on:
// the next card is put on it, or the card on it is taken away.
using System;
using System.Threading;

namespace GS.CSharpPCSC
{
    internal static class PcscNativeMethods
    {
        private const string ReaderNames = "ACS ACR120 0\0\0";
        private const uint StateChanged = 0x2, StateEmpty = 0x10, StatePresent = 0x20;
        private const int Success = 0, ErrorTimeout = unchecked((int)0x8010000A), ErrorNoSmartcard = unchecked((int)0x8010000C),
            ErrorInsufficientBuffer = unchecked((int)0x80100008);

        private static readonly string[] Cards = (Environment.GetEnvironmentVariable("ACR120_CARDS") ?? "")
            .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        private static readonly object Sync = new object();
        private static int step = -1; // 2k: card k on the reader, 2k+1: taken away again

        public struct ScardReaderState
        {
            public string szReader;
            public uint dwCurrentState;
            public uint dwEventState;
            public byte[] rgbAtr;
        }

        public struct ScardIoRequest
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        private static string CardOnReader => step % 2 == 0 ? Cards[step / 2] : null;

        public static int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext)
        {
            phContext = new IntPtr(1);
            return Success;
        }

        public static int SCardReleaseContext(IntPtr hContext) => Success;

        public static int SCardListReaders(IntPtr hContext, string mszGroups, char[] mszReaders, ref int pcchReaders)
        {
            if (mszReaders != null)
            {
                if (pcchReaders < ReaderNames.Length)
                {
                    return ErrorInsufficientBuffer;
                }
                ReaderNames.CopyTo(0, mszReaders, 0, ReaderNames.Length);
            }
            pcchReaders = ReaderNames.Length;
            return Success;
        }

        public static int SCardGetStatusChange(IntPtr hContext, int dwTimeout, ScardReaderState[] rgReaderStates, int cReaders)
        {
            uint known = rgReaderStates[0].dwCurrentState & ~StateChanged, state;
            lock (Sync)
            {
                state = CardOnReader != null ? StatePresent : StateEmpty;
                if (known == state && step + 1 < Cards.Length * 2)
                {
                    step++;
                    state = CardOnReader != null ? StatePresent : StateEmpty;
                }
            }
            if (known == state)
            {
                Thread.Sleep(dwTimeout);
                return ErrorTimeout;
            }
            rgReaderStates[0].dwEventState = state | StateChanged;
            return Success;
        }

        public static int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols,
            out IntPtr phCard, out uint pdwActiveProtocol)
        {
            phCard = new IntPtr(1);
            pdwActiveProtocol = 2; // T=1
            return CardOnReader != null ? Success : ErrorNoSmartcard;
        }

        public static int SCardTransmit(IntPtr hCard, ref ScardIoRequest pioSendPci, byte[] pbSendBuffer, int cbSendLength,
            IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength)
        {
            string uid = CardOnReader;
            if (uid == null)
            {
                return ErrorNoSmartcard;
            }
            // FF CA 00 00 00 (get UID) answers the UID; the reader's own commands (buzzer) only the status word
            byte[] data = pbSendBuffer[0] == 0xFF && pbSendBuffer[1] == 0xCA ? Convert.FromHexString(uid) : new byte[0];
            data.CopyTo(pbRecvBuffer, 0);
            pbRecvBuffer[data.Length] = 0x90;
            pbRecvBuffer[data.Length + 1] = 0x00;
            pcbRecvLength = data.Length + 2;
            return Success;
        }

        public static int SCardDisconnect(IntPtr hCard, uint dwDisposition) => Success;
    }
}
