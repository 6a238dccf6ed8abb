/*
 * Shows the products sold during the current shift. The constructor reads the connection values,
 * shift, currency, seller name and island number from Application.Current.Properties and puts the
 * seller, island and shift into the header labels. Each time the page appears, OnAppearing queries
 * the sold products for that shift, binds them to the list and writes their summed sale prices
 * into the total label.
 */
using System;
using VelnoTo.Droid.Services;
using VelnoTo.Droid.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;

namespace VelnoTo.Droid.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListaProductosVendidosPage : ContentPage
    {
        private bool canClick = true;
        /// <summary>
        /// Stays 0 when no IdTurno property is stored, so the header then shows 0 and the query
        /// runs for shift 0.
        /// </summary>
        private int _idTurno;
        private string _moneda;
        string _ip = "";
        string _user = "";
        string _pass = "";

        public ListaProductosVendidosPage()
        {
            InitializeComponent();

            if (Application.Current.Properties.ContainsKey("DireccionIp"))
            {
                _ip = Convert.ToString(Application.Current.Properties["DireccionIp"]);
            }
            if (Application.Current.Properties.ContainsKey("UsuarioBD"))
            {
                _user = Convert.ToString(Application.Current.Properties["UsuarioBD"]);
            }
            if (Application.Current.Properties.ContainsKey("PasswordBD"))
            {
                _pass = Convert.ToString(Application.Current.Properties["PasswordBD"]);
            }


            if (Application.Current.Properties.ContainsKey("IdTurno"))
            {
                _idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
            }
            if (Application.Current.Properties.ContainsKey("Vendedor"))
            {
                txtNombre.Text = (Application.Current.Properties["Vendedor"]).ToString();
            }
            if (Application.Current.Properties.ContainsKey("NumeroIsla"))
            {
                txtIsla.Text = (Application.Current.Properties["NumeroIsla"]).ToString();
            }
            if (Application.Current.Properties.ContainsKey("Moneda"))
            {
                _moneda = Convert.ToString(Application.Current.Properties["Moneda"]);
            }
            // Set after the property reads so the label shows the loaded shift, or 0 if none was
            // stored.
            txtTurno.Text = _idTurno.ToString();
        }

        protected override void OnAppearing()
        {
            // The connection fields are only set in the constructor, so every appearance queries
            // with the values read when the page was built.
            ProductoCanasta productoCanastaRepository = new ProductoCanasta(_ip, _user, _pass);
            base.OnAppearing();
            lsvVentasIsla.ItemsSource = productoCanastaRepository.ObtenerProductodVendidosByTurno(_idTurno);

            // Worked example: prices 1500.50 and 2000 give 3500.50, shown after the currency text
            // as, say, "$ 3500.50". Decimal.ToString uses the current culture, so the separator
            // may differ. An empty list leaves 0, and a null _moneda concatenates as empty, giving
            // " 0".
            decimal total = 0;
            // suma total ventas turno
            foreach (ProductoCanastaModel productoCanastaModel in lsvVentasIsla.ItemsSource)
            {
                total = total + productoCanastaModel.PrecioVenta;
            }
            Total.Text = _moneda + " " + total.ToString();



        }

        public void MostrarVentasTurno()
        {
            ProductoCanasta productoCanastaRepository = new ProductoCanasta(_ip, _user, _pass);
            var productosVendidos = productoCanastaRepository.ObtenerProductodVendidosByTurno(_idTurno);

        }
    }
}
