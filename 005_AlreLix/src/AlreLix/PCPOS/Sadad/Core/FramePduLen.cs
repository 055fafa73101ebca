/*
 * Mutable static field widths for a frame's footer, header, length, version, sync, LRC and packet
 * type.
 */
using System;

namespace AlreLix.PCPOS.Sadad.Core
{
    internal class FramePduLen
    {
        public static int Footer = 1;
        public static int Header = 1;
        public static int Length = 3;
        public static int Version = 3;
        public static int Sync = 1;
        public static int Lrc = 1;
        public static int PacketType = 1;
    }
}
