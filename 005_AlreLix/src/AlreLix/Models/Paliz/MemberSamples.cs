/*
 * Defines two member records. DeviceEventTime pairs a member code with an event time, and
 * MemberCoFPoPW_Samples holds a member's identity, password, card ID, admin and inactive flags and
 * two fingerprint samples as strings.
 */
using System;

namespace AlreLix.Models.Paliz
{
    public class DeviceEventTime
    {
        public string MemberCode { get; set; }
        public DateTime EventTime { get; set; }
    }

    public class MemberCoFPoPW_Samples
    {
        public long id { get; set; }

        /// <summary>
        /// Nullable, unlike DeviceEventTime.EventTime, so a record can have no creation time.
        /// </summary>
        public DateTime? creationTime { get; set; }

        public string memberCode { get; set; }

        public string memberFullName { get; set; }

        public string mPassword { get; set; }

        public string cardID { get; set; }

        public bool isAdmin { get; set; }

        public bool inactive { get; set; }

        public string fingerPrintSample { get; set; }

        public string fingerPrintSample2 { get; set; }

        public string switchLocker { get; set; }

        public string fileName { get; set; }
    }
}
