/*
 * Shows the supervisor's island and, after a confirmation, logs out by swapping this page for a
 * new login page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelnoTo.Droid.Views
{
    /// <summary>
    /// The supervisor's menu for the island chosen at login.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuAdminPage : ContentPage
    {
        public MenuAdminPage(int numeroIsla)
        {
            InitializeComponent();
            txtIsla.Text = "Isla " + numeroIsla.ToString();
        }

        private async void Click_CerrarSesion(object sender, EventArgs args)
        {
            bool answer = await DisplayAlert("Información", "Esta seguro de cerrar sesión", "OK", "NO");
            if (answer)
            {
                App.IsUserLoggedIn = false;
                // The login page takes this page's place in the stack, so back from it does not
                // return to the menu.
                Navigation.InsertPageBefore(new LoginPage(), this);
                await Navigation.PopAsync();
            }
        }
    }
}
