// Stand-in for Dallerel.DualiWrapperV2 (the Duali card reader SDK): a simulated reader, attached once connected, with the
// simulated Mifare 1K card put on it in DualiWrapperV2.Card (null: no card): 64 blocks of 16 bytes, key A in the first
// 6 bytes of each sector trailer (blocks 3, 7, ..., 63). Every read, write and key change authenticates with key A of
// the block's sector, as a card does. Text keys are taken as their ASCII bytes; "" is the master key.
using System;
using System.Linq;
using System.Text;

namespace Dallerel
{
    public class DualiWrapperV2
    {
        public static byte[][] Card;

        private byte[] masterKey;
        private bool connected;

        public DualiWrapperV2(string masterKey)
        {
            SetMasterKey(masterKey);
        }

        public DualiWrapperV2(byte[] masterKey)
        {
            SetMasterKey(masterKey);
        }

        /// <summary>a card as it leaves the factory: empty blocks, key A and key B FF FF FF FF FF FF</summary>
        public static byte[][] BlankCard()
        {
            byte[] trailer = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            return Enumerable.Range(0, 64).Select(block => block % 4 == 3 ? (byte[])trailer.Clone() : new byte[16]).ToArray();
        }

        public void ConfigureComConnection(int portNumber, int baudRate)
        {
        }

        public void ConfigureUsbConnection(int portNumber)
        {
        }

        public void Connect()
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        public bool IsConnected()
        {
            return connected;
        }

        public bool SetMasterKey(string masterKey)
        {
            return SetMasterKey(Encoding.ASCII.GetBytes(masterKey));
        }

        public bool SetMasterKey(byte[] masterKey)
        {
            this.masterKey = Key(masterKey);
            return true;
        }

        public bool WarmUpProcess(out string errMsg)
        {
            errMsg = !connected ? "Reader not connected" : Card == null ? "No card" : "";
            return errMsg == "";
        }

        public bool Read(int blockNumber, string key, out int value, out string errMsg, bool withWarmup)
        {
            byte[] block = Authenticate(blockNumber, Key(key), out errMsg);
            value = block == null ? 0 : BitConverter.ToInt32(block, 0);
            return block != null;
        }

        public bool Read(int blockNumber, string key, out string value, out string errMsg, bool withWarmup, char padding)
        {
            byte[] block = Authenticate(blockNumber, Key(key), out errMsg);
            value = block == null ? "" : Encoding.ASCII.GetString(block).TrimEnd(padding);
            return block != null;
        }

        public bool Write(int blockNumber, string key, int value, out string errMsg, bool withWarmup)
        {
            return Write(blockNumber, Key(key), BitConverter.GetBytes(value), out errMsg);
        }

        public bool Write(int blockNumber, string key, string value, out string errMsg, bool withWarmup, char padding)
        {
            if (value.Length > 16)
            {
                errMsg = "Data longer than 16 bytes";
                return false;
            }
            return Write(blockNumber, Key(key), Encoding.ASCII.GetBytes(value.PadRight(16, padding)), out errMsg);
        }

        public bool ChangeKey(int blockNumber, string oldKey, string newKey, out string errMsg, bool withWarmup)
        {
            return ChangeKey(blockNumber, Key(oldKey), Key(newKey), out errMsg, withWarmup);
        }

        public bool ChangeKey(int blockNumber, string oldKey, byte[] newKey, out string errMsg, bool withWarmup)
        {
            return ChangeKey(blockNumber, Key(oldKey), newKey, out errMsg, withWarmup);
        }

        public bool ChangeKey(int blockNumber, byte[] oldKey, string newKey, out string errMsg, bool withWarmup)
        {
            return ChangeKey(blockNumber, oldKey, Key(newKey), out errMsg, withWarmup);
        }

        public bool ChangeKey(int blockNumber, byte[] oldKey, byte[] newKey, out string errMsg, bool withWarmup)
        {
            return Write(blockNumber | 3, Key(oldKey), Key(newKey), out errMsg);
        }

        private bool Write(int blockNumber, byte[] key, byte[] data, out string errMsg)
        {
            byte[] block = Authenticate(blockNumber, key, out errMsg);
            data.CopyTo(block ?? new byte[16], 0);
            return block != null;
        }

        /// <summary>the block, once key A of its sector matches; else null and the reason</summary>
        private byte[] Authenticate(int blockNumber, byte[] key, out string errMsg)
        {
            if (!WarmUpProcess(out errMsg))
            {
                return null;
            }
            if (blockNumber < 0 || blockNumber > 63 || !Card[blockNumber | 3].Take(6).SequenceEqual(key))
            {
                errMsg = "Authentication failed for block " + blockNumber;
                return null;
            }
            return Card[blockNumber];
        }

        private byte[] Key(string key)
        {
            return key == "" ? masterKey : Key(Encoding.ASCII.GetBytes(key));
        }

        private static byte[] Key(byte[] key)
        {
            byte[] result = new byte[6];
            Array.Copy(key, result, Math.Min(6, key.Length));
            return result;
        }
    }
}
