/*
 * Lets the user split an invoice's total across several payment methods and saves each split as a
 * payment detail record. The constructor reads connection settings from the application
 * properties, loads the available payment methods into a picker and shows the invoice number and
 * total. Each added entry goes into an in-memory list whose sum is kept in _totalDiscriminado by
 * CalcularTotal. On confirmation every entry is sent to FormaPagoService, and the page closes only
 * if all inserts report success.
 */
using System;
using System.Collections.Generic;
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelnoTo.Droid.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FormaPagoPage : ContentPage
    {
        private List<FormaPagoModel> _listaFormaPago;
        /// <summary>
        /// Entries the user has added so far; the list view is bound to this same instance, and it
        /// is the source of both the running total and the records saved on confirmation.
        /// </summary>
        private List<FormaPagoSeleccionadoModel> _listaFPSelecionada=new List<FormaPagoSeleccionadoModel>();
        private string _fpSeleccionda="";
        private double _totalFactura;
        private string _credenciales="";
        private string _ip="", _user="", _pass="";
        private int _idCanastaTransaccion;
        private int _idTurno;
        /// <summary>
        /// Sum of the added entries, recomputed by CalcularTotal after every add or removal.
        /// </summary>
        private double _totalDiscriminado;

        public FormaPagoPage(CanastaTransaccionModel canastaTransaccionModel, int noFactura)
        {
            InitializeComponent();
            // The connection values must be read before InsertarListaFormaPago runs, because the
            // service it creates is built from them; any missing key leaves the empty-string
            // default.
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("DireccionIp"))
            {
                _ip = Convert.ToString(Xamarin.Forms.Application.Current.Properties["DireccionIp"]);
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("UsuarioBD"))
            {
                _user = Convert.ToString(Xamarin.Forms.Application.Current.Properties["UsuarioBD"]);
            }
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("PasswordBD"))
            {
                _pass = Convert.ToString(Xamarin.Forms.Application.Current.Properties["PasswordBD"]);
            }
            // Fills _listaFormaPago, which the add handler later uses to map the picked name back
            // to its id.
            InsertarListaFormaPago();
            string valorFacturaString = canastaTransaccionModel.TotalDineroTransaccion.ToString("c",System.Globalization.NumberFormatInfo.CurrentInfo);



            lbNoFacura.Text = "Factura No. " + noFactura.ToString();
            lbValorFacura.Text = "Total Factura: " + valorFacturaString;
            
            _totalFactura = canastaTransaccionModel.TotalDineroTransaccion;

            _idCanastaTransaccion = canastaTransaccionModel.IdCanastaTransaccion;
            _idTurno = canastaTransaccionModel.IdTurno;
        }

        public void InsertarListaFormaPago()
        {
            FormaPagoService formaPagoService = new FormaPagoService(_ip, _user, _pass);
            _listaFormaPago = formaPagoService.ObternerFormasPago();
            foreach (var fpago in _listaFormaPago)
            {
                this.ListFormasPago.Items.Add(fpago.Nombre);
                // The description of the method whose type id is 15 is kept in _credenciales and
                // replaces the receipt number of any entry with that id when saving.
                if (fpago.IdTipoFormaPago == 15)
                {
                    _credenciales = fpago.Descripcion;
                } 
            }
        }
        private void MainListFormasPago_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the display name is kept; the id is looked up by name when an entry is added.
            _fpSeleccionda = ListFormasPago.Items[ListFormasPago.SelectedIndex];
        }

        private async void btnAgregarFP_Click(object sender, EventArgs a)
        {
            double valor;

            // An empty amount or no picked method shows the same message as an unparseable amount,
            // and the inputs are still cleared below.
            if ((string.IsNullOrEmpty(txtValor.Text) ||(string.IsNullOrEmpty(_fpSeleccionda))))
            {
                await DisplayAlert("Informacion", "Ingrese el valor a discriminar o la forma de pago", "OK");
            }
            else if (!double.TryParse(txtValor.Text, out valor))
            {
                await DisplayAlert("Informacion", "Ingrese el valor a discriminar o la forma de pago", "OK");
            }
            else
            {
                int idFormaPago = 0;
                // The first method whose name equals the picked one wins; if none matches, the id
                // stays 0.
                foreach (var fpago in _listaFormaPago)
                {
                    if (fpago.Nombre == _fpSeleccionda)
                    {
                        idFormaPago = fpago.IdTipoFormaPago;
                        break;
                    }
                }

                var fp = new FormaPagoSeleccionadoModel()
                {
                    IdFormaPago= idFormaPago,
                    Nombre = _fpSeleccionda, 
                    NoComprobante = txtNoComprobante.Text, 
                    Valor = valor
                };
                
                _listaFPSelecionada.Add(fp);
                // Clearing ItemsSource before reassigning the same list makes the view rebuild its
                // rows, since a List raises no change notifications.
                lsvFPago.ItemsSource = null;
                lsvFPago.ItemsSource = _listaFPSelecionada;

                CalcularTotal();
            }

            // Runs on every path, so a rejected input is also erased.
            txtNoComprobante.Text = "";
            txtValor.Text = "";
        }

        private void CalcularTotal()
        {
            double total=0;
            foreach (var fpago in _listaFPSelecionada)
            {
                total+= fpago.Valor;
            }
            _totalDiscriminado = total;
            lblTotal.Text = total.ToString("c",System.Globalization.NumberFormatInfo.CurrentInfo);
        }

        private async void btnOK_Click(object sender, EventArgs a)
        {
            var confirm = await DisplayAlert("Informacion", "Desea finalizar las formas de pago?", "OK", "NO");
            if (confirm)
            {
                var formaPagoService= new FormaPagoService(_ip, _user, _pass);
                // Only an overpayment is rejected; a smaller sum is accepted. For a total of 100,
                // entries of 60 and 50 give 110 and show the error, while 60 and 30 give 90 and
                // proceed.
                if (_totalDiscriminado > _totalFactura)
                {
                    await  DisplayAlert("Error", "El valor discrimiado es mayor al valor total de la factura", "OK");
                }
                else
                {
                    if (_listaFPSelecionada.Count == 0)
                    {
                        // With no entries the dialog was confirmed but nothing is saved and no
                        // message is shown.
                        return;
                    }

                    Boolean resultado = true;
                    foreach (var fp in _listaFPSelecionada)
                    {
                        var detalleFP = new DetalleFormaPagoModel()
                        {
                            Valor = fp.Valor,
                            Identificador = fp.NoComprobante,
                            IdConsecutivoVenta = _idCanastaTransaccion,
                            IdTipoCompra = 2,
                            IdFormaPago = fp.IdFormaPago,
                            IdTurno = _idTurno,
                            Activa = true
                        };
                    
                        if(fp.IdFormaPago==15)
                        {
                            detalleFP.Identificador = _credenciales;
                        }
                     
                        // The non-short-circuit & still sends every remaining entry after a failed
                        // insert; resultado only records whether any insert failed.
                        resultado = resultado & formaPagoService.InsertarDetalleFormaPago(detalleFP);
                    }

                    if(!resultado)
                        await DisplayAlert("Informacion","Transaccion finalizada incorrectamente", "OK");
                    else
                    {
                        await DisplayAlert("Informacion", "Transaccion finalizada correctamente", "OK");
                        // The modal page is closed only after every insert succeeded.
                        Navigation.PopModalAsync();
                    }
                    
                }
               
            }
        }

        async void lsvFPago_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // Resetting SelectedItem above lets the same row be tapped again and raises this
            // handler once more with a null item, which this check ignores.
            if (e.SelectedItem != null)
            {
                var confirm = await DisplayAlert("Informacion", "Esta seguro de eliminar la forma de pago?", "OK", "NO");
                if (confirm)
                {
                    // Removes the entry taken from the event arguments, then refreshes the view
                    // and total the same way as an add.
                    this._listaFPSelecionada.Remove(e.SelectedItem as FormaPagoSeleccionadoModel);
                    
                    lsvFPago.ItemsSource = null;
                    lsvFPago.ItemsSource = _listaFPSelecionada;
                    CalcularTotal();
                }
            }
        }
    }
}
