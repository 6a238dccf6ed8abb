/*
 * Shows the name, price and tax rate of the product whose code is typed in, looked up for the
 * island stored in the application properties; the result only fills the page's labels.
 */
using System;
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelnoTo.Droid.Views
{
    /// <summary>
    /// Looks up a product by code on the seller's island, as VentaCanastaPage does, without adding
    /// it to the basket.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BusquedaProductoPage : ContentPage
    {
        string _moneda = "";

        public BusquedaProductoPage()
        {
            InitializeComponent();
            if (Application.Current.Properties.ContainsKey("Moneda"))
            {
                // Without a Moneda setting the price is shown with a leading space and no symbol.
                _moneda = Convert.ToString(Application.Current.Properties["Moneda"]);
            }
        }

        private async void clickBuscarProducto(object sender, EventArgs args)
        {
            if (string.IsNullOrEmpty(CodigoProductoEntry.Text))
            {
                await DisplayAlert("Informacion", "Ingrese codigo producto", "OK");
                return;
            }
            var properties = Application.Current.Properties;
            // Reads the saved connection settings directly, so every key saved by
            // ConfiguracionBDPage must exist; a missing one makes the indexer throw here.
            ProductoCanasta productoService = new ProductoCanasta(Convert.ToString(properties["DireccionIp"]), Convert.ToString(properties["UsuarioBD"]), Convert.ToString(properties["PasswordBD"]));
            ProductoCanastaModel producto = productoService.BuscarProductoCanasta(CodigoProductoEntry.Text, 1, Convert.ToInt32(properties["NumeroIsla"]));
            if (producto.Codigo != null)
            {
                Nombre.Text = producto.Nombre;
                PrecioVenta.Text = _moneda + " " + producto.PrecioVenta.ToString();
                // Pads to two digits on each side of the current culture's decimal separator: 19
                // shows as 19.00 % and 5.5 as 05.50 %.
                Impuesto.Text = producto.Impuesto.ToString("00.00") + " %";
            }
            else
            {
                // Clears the previous product's values so they are not left beside the alert.
                Nombre.Text = PrecioVenta.Text = Impuesto.Text = "";
                await DisplayAlert("Informacion", "Codigo de producto no existe en la Isla", "OK");
            }
        }
    }
}
