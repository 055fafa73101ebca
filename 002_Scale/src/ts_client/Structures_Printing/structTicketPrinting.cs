using System;

namespace ts_client.Structures_Printing
{
    /// <summary>
    /// Defines information about the ticket printer configuration (int.MinValue: value not set)
    /// </summary>
    public class cTicketPrinterConf : ICloneable
    {
        /// <summary>
        /// A new instance holds 0 in every property. int.MinValue must be assigned explicitly to
        /// mark a value as not set.
        /// </summary>
        public int Contrast { get; set; }
        public int DistanceFromExit { get; set; }
        public int DistanceBeforePrint { get; set; }
        public int PotValue { get; set; }
        public int NoPaperBound { get; set; }
        public int MotorSpeed { get; set; }
        public int PrinterWidth { get; set; }

        public object Clone()
        {
            // Every member is an int, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone();
        }
    }
}

namespace ts_client.Structures_Daemon
{
}
