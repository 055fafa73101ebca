// Stands in for System.Windows.Forms.Control (WinForms, Windows only) in the net10.0 target: only the static switch
// that the Pasargad NetworkManager sets before opening a serial port. The windows target uses the real WinForms.
namespace System.Windows.Forms
{
    public class Control
    {
        public static bool CheckForIllegalCrossThreadCalls { get; set; }
    }
}
