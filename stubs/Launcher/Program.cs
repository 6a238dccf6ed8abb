// Stand-in for what Android does when the app is launched: it creates MainActivity, calls its
// OnCreate, and the phone's screen (here the console: see stubs/Host/ConsoleScreen.cs) shows the
// app and takes the user's input until the input ends or back is pressed on the first page.
using System;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    static class Program
    {
        static void Main()
        {
            new ConsoleScreen(Console.In, Console.Out).Run(() => new VelnoTo.Droid.MainActivity().PerformCreate(null));
        }
    }
}
