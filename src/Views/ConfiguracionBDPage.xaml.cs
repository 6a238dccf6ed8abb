/*
 * Fills the form from the saved connection and sale settings and writes them back under the same
 * keys when saved. After saving, it replaces the whole navigation stack with a fresh login page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelnoTo.Droid.Views
{
    /// <summary>
    /// Connection and sale settings of the device, kept in the application properties.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfiguracionBDPage : ContentPage
    {
        public ConfiguracionBDPage()
        {
            InitializeComponent();

            DireccionIpEntry.Text = Leer("DireccionIp");
            UsuarioBDEntry.Text = Leer("UsuarioBD");
            PasswordBDEntry.Text = Leer("PasswordBD");
            MonedaEntry.Text = Leer("Moneda");
            UrlTEFCloudEntry.Text = Leer("UrlTEFCloud");
            // Switch values are stored as booleans, which Leer turns into "True" or "False"; a
            // missing key gives an empty string and the switch starts off.
            ImpuestoSwitch.IsToggled = Leer("Impuesto") == bool.TrueString;
            ImpresoraFiscalSwitch.IsToggled = Leer("ImpresoraFiscal") == bool.TrueString;
        }

        private static string Leer(string clave)
        {
            return Application.Current.Properties.ContainsKey(clave) ? Convert.ToString(Application.Current.Properties[clave]) : "";
        }

        /// <summary>
        /// Saves the settings and returns to a new LoginPage, which reads the connection when it is
        /// built.
        /// </summary>
        private async void click_Guardar(object sender, EventArgs args)
        {
            Application.Current.Properties["DireccionIp"] = DireccionIpEntry.Text;
            Application.Current.Properties["UsuarioBD"] = UsuarioBDEntry.Text;
            Application.Current.Properties["PasswordBD"] = PasswordBDEntry.Text;
            Application.Current.Properties["Moneda"] = MonedaEntry.Text;
            Application.Current.Properties["UrlTEFCloud"] = UrlTEFCloudEntry.Text;
            Application.Current.Properties["Impuesto"] = ImpuestoSwitch.IsToggled;
            Application.Current.Properties["ImpresoraFiscal"] = ImpresoraFiscalSwitch.IsToggled;
            // Writes the properties to storage now rather than waiting for the application to go
            // to sleep.
            await Application.Current.SavePropertiesAsync();

            await DisplayAlert("Informacion", "Configuracion guardada", "OK");
            // Removes every page but this one, then puts a new LoginPage beneath it and pops this
            // page, which leaves the login page alone on the stack. InsertPageBefore and PopAsync
            // need this page to sit inside a NavigationPage.
            foreach (var pagina in Navigation.NavigationStack.Where(p => p != this).ToList())
            {
                Navigation.RemovePage(pagina);
            }
            Navigation.InsertPageBefore(new LoginPage(), this);
            await Navigation.PopAsync();
        }
    }
}
