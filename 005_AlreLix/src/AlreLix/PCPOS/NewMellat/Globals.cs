/*
 * Holds static strings giving this library build's release marker, version number and platform
 * type.
 */
namespace AlreLix.PCPOS.NewMellat
{
    public class Globals
    {
        public static string DllReleaseDate = "1396/4/24";
        public static string DllVersion = "010500";
        public static string DllType = ".NET";

        public Globals()
        {
        }
    }
}
