/*
 * Bundles a socket with a receive buffer and a StringBuilder; the constructor sizes the buffer to
 * 256 bytes, the same as BufferSize.
 */
using System.Net.Sockets;
using System.Text;

namespace AlreLix.PCPOS.NewMellat
{
    public class StateObject
    {
        public Socket WorkSocket;
        public const int BufferSize = 256;

        public byte[] Buffer;

        public StringBuilder Sb;

        public StateObject()
        {
            Buffer = new byte[256];
            Sb = new StringBuilder();
        }
    }
}
