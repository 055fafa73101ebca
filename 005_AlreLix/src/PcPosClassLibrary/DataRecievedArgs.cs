using System;

namespace PcPosClassLibrary
{
    /// <summary>
    /// Data recieved event.
    /// </summary>
    public class DataRecievedArgs : EventArgs

    {
        /// <summary>
        /// Gets or sets the recieved data.
        /// </summary>
        /// <value>
        /// The recieved data.
        /// </value>
        public RecievedData recievedData { get; set; }

        /// <summary>
        /// Gets or sets the recieved data inquiry. for Inquiry transaction type.
        /// </summary>
        public RecievedData[] recievedDataInquiry { get; set; }
    }
}
