/*
 * Shows how many consignments the current shift already has and their total, and records a new one
 * from the entered amount. The constructor reads the connection settings, shift and seller from
 * the application properties, fills the summary and picks the button image. Each tap creates fresh
 * services with the same connection values, checks that the shift is still open, inserts the
 * consignment and closes the modal page on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelnoTo.Droid.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConsignacionesPage : ContentPage
    {
		/// <summary>
		/// Set once in the constructor and used for the listing, the open-shift check and the
		/// insert.
		/// </summary>
		int _idTurno;
        /// <summary>
        /// Blocks a second tap while the awaited alerts of the first are still open.
        /// </summary>
        bool canClick = true;

        /// <summary>
        /// Stays empty when the key is absent, and is passed to the services as it is.
        /// </summary>
        string _ip = "";
        string _user = "";
        string _pass = "";

        public ConsignacionesPage ()
		{
			InitializeComponent ();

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

            // Unlike the three settings above, these two keys have no fallback and must already be
            // in the properties.
            _idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
            txtTurno.Text = _idTurno.ToString();
            txtNombre.Text = Application.Current.Properties["Vendedor"].ToString();

            // Runs synchronously, so the page is built only after the service returns the list.
            MostrarConsignaciones();

            if (Device.Idiom == TargetIdiom.Phone)
            {
                btn_Ok.Image = "POk.png";
            }
            else
            {
                btn_Ok.Image = "TOk.png";
            }
        }

        /// <summary>
        /// Counts the shift's consignments and sums their Valor, for example 100.5 and 200 give 2
        /// and 300.5. An empty list shows 0 and a zero amount.
        /// </summary>
        private void MostrarConsignaciones()
        {
            int cont = 0;
            double total = 0.0;
            ConsignacionesService consignacionesService = new ConsignacionesService(_ip, _user, _pass);
            List<ConsignacionModel> consignaciones = consignacionesService.ObternerConsignacionesByIdTurno(_idTurno);

            foreach (ConsignacionModel item in consignaciones)
            {
                cont = cont + 1;
                total = total + item.Valor;
            }

            txtNoConsignaciones.Text = cont.ToString();
            // The "c" format follows the device's current culture for the symbol and decimals.
            txtTotalConsignado.Text = total.ToString("c", NumberFormatInfo.CurrentInfo);
        }

        private async void click_Ok(Object sender,EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                // Besides these exact strings, any text that is not a number (for example "abc") is
                // rejected here with the same message.
                if (string.IsNullOrWhiteSpace(txtConsignar.Text) || txtConsignar.Text == "0" || txtConsignar.Text == "." || txtConsignar.Text == "-" || !double.TryParse(txtConsignar.Text, out double valor))
                {
                    await DisplayAlert("Informacion", "Ingrese valor a consignar", "OK");
                }
                else
                {
                    FormaPagoService formaPagoService = new FormaPagoService(_ip, _user, _pass);
                    // A closed shift stops here with an error, before any model is built or
                    // inserted.
                    if (formaPagoService.ValidarTurnoAbierto(_idTurno) == true)
                    {
                        ConsignacionModel consignacionModel = new ConsignacionModel()
                        {
                            IdTurno = _idTurno,
                            Valor = valor,
                            Fecha = DateTime.Now
                        };

                        ConsignacionesService consignacionesService = new ConsignacionesService(_ip, _user, _pass);
                        if (consignacionesService.InsertarConsignacion(consignacionModel) == true)
                        {
                            await DisplayAlert("Informacion", "Operacion realizada correctamente", "OK");
                            // Not awaited, so the flag is reset while the page is still closing.
                            Navigation.PopModalAsync();
                        }
                        else
                        {
                            await DisplayAlert("Error", "No fue posible realizar la consignacion", "OK");
                        }

                    }
                    else
                    {
                        await DisplayAlert("Error", "El turno ya se encuentra cerrado, no es posible realizar consignaciones", "OK");
                    }
                }
                // Runs on every path of the tap that ran the body, including after a rejected input
                // or failed insert, so the button works again once the alert is dismissed. A tap
                // skipped above leaves the flag as it is.
                canClick = true;
            }
        }

    }
}
