/*
 * Records the device id, then opens the login page or the menu page inside a navigation page,
 * depending on a static login flag.
 */
using VelnoTo.Droid.Views;
using VelnoTo.Droid.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.DeviceInfo;

namespace VelnoTo
{
    public class App : Application
    {
        /// <summary>
        /// Static, so these values are shared by every page while the process runs.
        /// </summary>
        public static bool IsUserLoggedIn { get; set; }
        public static VendedorIslaModel _VendedorIslaModel { get; set; }
        public static string _IdEquipo { get; set; }
        public static string _Usuario { get; set; }
        public static string _Password { get; set; }

        public App()
        {

            // Read before the page is chosen.
            _IdEquipo = CrossDeviceInfo.Current.Id;

            //Por defecto nunca estaria logeado
            if (!IsUserLoggedIn)
            {
                MainPage = new NavigationPage(new LoginPage());
            }
            else
            {
                // The menu receives whatever seller model is stored in the static property.
                MainPage = new NavigationPage(new MenuPage(_VendedorIslaModel));
            }
        }

        /// <summary>
        /// These lifecycle hooks do nothing.
        /// </summary>
        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
