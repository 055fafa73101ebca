/*
 * Ways a cash drawer can be attached, with None meaning no drawer.
 */
namespace AlreLix.Models
{
    public enum CashDrawerType
    {
        None,
        Printer,
        Serial,
        Usb
    }
}
