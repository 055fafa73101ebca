/*
 * Byte tags for the fields of a PC-to-POS request. Because the enum is byte-backed, each value
 * casts directly to the tag byte, and the values come in two runs, 0xA0 to 0xA4 without 0xA3, and
 * 0xB0 to 0xBB.
 */
namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    // تگ‌های پیام درخواست PC به POS (همان بایت‌های RunTransaction)
    public enum POSPC_TLV : byte
    {
        POSPC_TYP = 0xA0,
        POSPC_VER = 0xA1,
        POSPC_TRA = 0xA2,
        POSPC_POS = 0xA4,
        POSPC_AMO = 0xB0,
        POSPC_PYI = 0xB1,
        POSPC_ACN = 0xB2,
        POSPC_BIN = 0xB3,
        POSPC_PID = 0xB4,
        POSPC_RI = 0xB5,
        POSPC_C2 = 0xB6,
        POSPC_C3 = 0xB7,
        POSPC_C4 = 0xB8,
        POSPC_DF = 0xB9,
        POSPC_REQID = 0xBA,
        POSPC_DE = 0xBB
    }
}
