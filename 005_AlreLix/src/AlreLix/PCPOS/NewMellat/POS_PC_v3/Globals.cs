/*
 * Holds static DLL version and type strings that are readable without creating an instance.
 */
namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public class Globals
    {
        static public string DllReleaseDate = "1405/04/01";
        static public string dllVersion = "010448";
        static public string dllType = ".NET";

        public Globals()
        {
        }
    }
}
