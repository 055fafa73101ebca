/*
 * Scale models by number; Default, Legacy and Mk2 are other names for the first two values.
 */
namespace AlreLix.Models
{
    public enum ScaleModel
    {
        Radin6700 = 0,
        Default = Radin6700,
        Legacy = Radin6700,
        RadinMk2 = 1,
        Mk2 = RadinMk2,
        DalbebexM525 = 2
    }
}
