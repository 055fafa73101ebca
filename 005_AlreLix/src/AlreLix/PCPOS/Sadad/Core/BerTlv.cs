/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class BerTlv
    {
        public BerTlv()
        {
            
        }
    }
}
