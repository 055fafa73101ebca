/*
 * Bundles a socket with a 256-byte receive buffer and a StringBuilder for collecting received
 * text.
 */
using System.Text;
using System.Net.Sockets; 

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
   public class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 256;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
    }

}
