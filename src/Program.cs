using System;
using System.Windows.Forms;

namespace HorizonShippingApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Where Windows offers to continue after an exception in a window (ScaleManager's
            // SetParent is Windows-only), Mono ends the application unless it is handled here.
            Application.ThreadException += (sender, e) => Console.Error.WriteLine(e.Exception);
            // This runs the message loop until the context exits, for instance through Exit on the
            // tray menu.
            Application.Run(new HorizonShippingAppContext());
        }
    }
}
