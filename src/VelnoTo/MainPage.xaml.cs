/*
 * Start page whose login and configuration buttons get tablet or phone icons in the constructor,
 * and whose click handlers push the login page or the database configuration page onto the
 * navigation stack.
 */
using VelnoTo.Droid.Views;
using System;
using Xamarin.Forms;

namespace VelnoTo
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                btn_Login.Image = "Plogin.png";
                btn_Configuracion.Image = "PConfiguracion.png";
            }
            else
            {
                btn_Login.Image = "Tlogin.png";
                btn_Configuracion.Image = "TConfiguracion.png";
            }
        }
        //-----------------------------Eventos--------------------------

        //----Llamada a formularios----
        private async void OnCallConfiguracionBD(object sender, EventArgs args)
        {
            await Navigation.PushAsync(new ConfiguracionBDPage());
        }

        private async void OnCallLogin(object sender, EventArgs args)
        {
            // The cast requires this page's parent to be a NavigationPage, and false pushes the
            // login page without animation.
            await ((NavigationPage)this.Parent).PushAsync(new LoginPage(),false);
        }
    }
}
