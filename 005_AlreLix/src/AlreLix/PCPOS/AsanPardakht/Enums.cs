/*
 * COM-visible holder for two nested enums: how the device is reached, and the transaction kinds
 * numbered 1 and 2.
 */
using System.Runtime.InteropServices;

namespace AlreLix.PCPOS.AsanPardakht
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Enums
    {
        public Enums()
        {
        }

        public enum ComunicationType
        {
            None,
            SerialPort,
            LAN
        }

        public enum TransactionType
        {
            Payment = 1,
            Bill = 2
        }
    }
}
