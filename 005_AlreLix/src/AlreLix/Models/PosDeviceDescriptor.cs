/*
 * A POS device entry made of a name, a code and a number; both texts default to empty rather than
 * null.
 */
namespace AlreLix.Models
{
    public class PosDeviceDescriptor
    {
        public string Name { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public int Number { get; set; }
    }
}
