// Starts the app through MainActivity as the launcher does, on the console screen, with its
// application data kept in a temporary folder.
using System;
using System.IO;
using VelnoTo.Droid.Views;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConfigWithEmptyCredentialsAsksForThemAndStaysOnLogin()
        {
            string data = Path.Combine(Path.GetTempPath(), "velnoto-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            VelnoTo.App.IsUserLoggedIn = false;
            var output = new StringWriter();
            var screen = new ConsoleScreen(new StringReader("tap btn_Config\nanswer OK\n"), output);
            try
            {
                screen.Run(() => new MainActivity().PerformCreate(null));
            }
            finally
            {
                Directory.Delete(data, true);
            }

            Assert.IsType<LoginPage>(screen.VisiblePage);
            Assert.Contains("Version: 1.0.0.0", output.ToString());
            Assert.Contains("-- Alert: Informacion | Ingrese usuario o password | buttons: OK", output.ToString());
        }
    }
}
