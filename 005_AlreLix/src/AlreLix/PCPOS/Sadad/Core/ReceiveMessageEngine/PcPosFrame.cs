/*
 * Turns a received frame into its packet type and PDU. It checks the STX byte, the ASCII length
 * digits and that the buffer is long enough, then matches the LRC byte after the PDU. Any failed
 * check gives null.
 */
using System;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;

namespace AlreLix.PCPOS.Sadad.Core.ReceiveMessageEngine
{
    /// <summary>
    /// قاب دریافتی از دستگاه (بدون LF پایانی)، با همان چیدمان PcPosBaseMessage.Build
    /// </summary>
    internal class PcPosFrame
    {
        /// <summary>
        /// Index of the first PDU byte: everything before it is fixed-size header.
        /// </summary>
        private static readonly int PduOffset = FramePduLen.Header + FramePduLen.Length + FramePduLen.Version + FramePduLen.Sync + FramePduLen.PacketType;

        public PacketType PacketType { get; private set; }

        public byte[] Pdu { get; private set; }

        /// <returns>قاب، یا null اگر ناقص یا LRC آن نادرست باشد</returns>
        public static PcPosFrame Parse(byte[] buffer)
        {
            // The LRC is computed from just after STX up to the end of the PDU. It must equal the
            // byte right after the PDU; bytes past that are ignored.
            if (buffer == null || buffer.Length < PduOffset + FramePduLen.Lrc || buffer[0] != (byte)PcPosConstants.ControlChar.Stx
                || !int.TryParse(Encoding.ASCII.GetString(buffer, FramePduLen.Header, FramePduLen.Length), out var length)
                || buffer.Length < PduOffset + length + FramePduLen.Lrc
                || PcPosBaseMessage.Lrc(buffer, FramePduLen.Header, PduOffset + length) != buffer[PduOffset + length])
            {
                return null;
            }

            var pdu = new byte[length];
            Array.Copy(buffer, PduOffset, pdu, 0, length);
            // The packet type is the single byte immediately before the PDU.
            return new PcPosFrame { PacketType = (PacketType)buffer[PduOffset - FramePduLen.PacketType], Pdu = pdu };
        }
    }
}
