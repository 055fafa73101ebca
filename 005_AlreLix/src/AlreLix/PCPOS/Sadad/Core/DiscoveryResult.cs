/*
 * Event arguments holding the discovered POS devices; the constructor appends the given sequence
 * to a list that starts empty.
 */
using System;
using System.Collections.Generic;
namespace AlreLix.PCPOS.Sadad.Core
{
    public class DiscoveryResult : EventArgs
    {
        public List<PosDevice> Devices { get; set; } = new List<PosDevice>();
        public DiscoveryResult(IEnumerable<PosDevice> devices)
        {
            Devices.AddRange(devices);
        }
    }
}
