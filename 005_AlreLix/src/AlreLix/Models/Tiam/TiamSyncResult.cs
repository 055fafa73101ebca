/*
 * Counts the members requested and synced, and keeps their codes in a list that starts empty.
 */
using System.Collections.Generic;

namespace AlreLix.Models.Tiam
{
    public class TiamSyncResult
    {
        public int RequestedMembers { get; set; }
        public int SuccessfulMembers { get; set; }
        public IList<string> MemberCodes { get; set; } = new List<string>();
    }
}
