// Stand-in for System.Windows.MessageBox (WPF) in the net10.0 build of AlreLix.Core, where no desktop exists:
// the message goes to standard error instead of a dialog. The net10.0-windows build uses the real WPF one.
using System;

namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
        }
    }
}
