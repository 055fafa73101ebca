/*
 * Defines the supported POS scale models, the settings that pick a model with its COM port and
 * baud rate, and a mapping from each model to the label shown to users.
 */
using AlreLix.PCPOS;

namespace AlreLix.PCPOS
{
    public enum PosScaleType
    {
        NoPosScale,

        SadrKara,

        TakinArka,

        TozinElectronic,

        Vista,

        VistaU,

        T7,
        Cs1200,

        OldTozin,

        NewTakin,

        ZEQB,

        VistaBOld,
        DigiM1,

        Simulator
    }
}

namespace AlreLix.Models
{
    public class PosScaleSettings
    {
        public PosScaleType Model { get; set; }

        public string ComPort { get; set; } = string.Empty;

        /// <summary>
        /// 9600 baud applies until configuration supplies another rate; ComPort starts empty.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
    }

    public static class PosScaleTypeExtensions
    {
        /// <summary>
        /// Every named model has its own label, some in Persian and some in Latin script. The
        /// default arm only handles values outside the named members: for example, (PosScaleType)99
        /// is shown as "99" through ToString.
        /// </summary>
        public static string ToDisplayName(this PosScaleType type)
        {
            return type switch
            {
                PosScaleType.NoPosScale => "بدون ترازو",
                PosScaleType.SadrKara => "صدرکارا",
                PosScaleType.TakinArka => "تکین آرکا",
                PosScaleType.TozinElectronic => "توزین الکترونیک",
                PosScaleType.Vista => "ویستا",
                PosScaleType.VistaU => "Vista U",
                PosScaleType.T7 => "T7",
                PosScaleType.Cs1200 => "CS1200",
                PosScaleType.OldTozin => "توزین قدیم",
                PosScaleType.NewTakin => "تکین جدید",
                PosScaleType.ZEQB => "ZEQB",
                PosScaleType.VistaBOld => "Vista B Old",
                PosScaleType.DigiM1 => "Digi M1",
                PosScaleType.Simulator => "شبیه ساز POS Scale",
                _ => type.ToString(),
            };
        }
    }
}
