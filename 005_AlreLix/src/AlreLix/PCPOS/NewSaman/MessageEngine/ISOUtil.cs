using System.Security.Cryptography;

namespace AlreLix.PCPOS.NewSaman.MessageEngine
{
    public static class ISOUtil
    {
        /// <summary>
        /// MAC of a packed message (field 64): the first 8 bytes of HMAC-SHA256 under the key.
        /// (A DES MAC cannot be had with the terminal's all-zero key: .NET refuses DES weak keys.)
        /// </summary>
        public static byte[] CalculateMAC(byte[] key, byte[] data)
        {
            return HMACSHA256.HashData(key, data)[..8];
        }
    }
}
