/*
 * Menu screen for a seller assigned to an island, the first page after login: it shows one button
 * per task and opens the matching page or runs the matching database lookup and print. The
 * constructor stores the seller's island, shift and name in Application.Current.Properties and
 * reads the database connection settings from there into fields. Each handler then builds its own
 * service object from those three settings. The handlers for sale, logout, consignment, payment
 * form, printing, stock and shift sales share one canClick flag, so while one of them awaits a
 * dialog or a page push, a tap on another of them does nothing.
 */
using System;
using System.Collections.Generic;
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using VelnoTo.Droid.Impresiones;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;

namespace VelnoTo.Droid.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Single shared instance taken from ListaProductosPage.GetInstance(). The basket-sale
        /// handler empties its list before each push instead of building a new page.
        /// </summary>
        ListaProductosPage _listaProductoPage;

        /// <summary>
        /// Island id copied from the seller model. Printing and stock use it to look up the
        /// island's positions and stock, and it appears in the message shown when an island has no
        /// positions.
        /// </summary>
        private int _idIsla;
        /// <summary>
        /// Tap gate shared by every gated handler. Each one clears it before its first await and
        /// sets it again at its end, so a second tap that arrives while a dialog is open is
        /// ignored.
        /// </summary>
        private bool canClick = true;
        /// <summary>
        /// Connection settings read once in the constructor and passed to every service this page
        /// creates. A key missing from Properties leaves the empty string in place.
        /// </summary>
        String _ip = "";
        String _user = "";
        string _pass = "";

        /// <summary>
        /// Binds the page to the seller model and sets the button images for the device size. It
        /// then caches the shared product-list page and the island id, and loads the connection
        /// settings.
        /// </summary>
        public MenuPage(VendedorIslaModel vendedorIslaModel)
        {
            InitializeComponent();

            this.BindingContext = vendedorIslaModel;
            // These values go into the app-wide Properties dictionary rather than fields.
            // Click_Stock reads "Vendedor" back from there, so its print step depends on this
            // constructor having run first.
            Xamarin.Forms.Application.Current.Properties["NumeroIsla"] = vendedorIslaModel.NumeroIsla;
            Xamarin.Forms.Application.Current.Properties["IdTurno"] = vendedorIslaModel.IdTurno;
            Xamarin.Forms.Application.Current.Properties["Vendedor"] = vendedorIslaModel.Nombre + " " + vendedorIslaModel.Apellido;

            // Phone uses the images whose names start with P. Every other idiom, tablet or
            // otherwise, falls into the else branch and uses the names starting with T.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                btn_VentaCanasta.Image = "PCarrito.png";
                btn_BusquedaProducto.Image = "PBuscar.png";
                btn_CerrarSesion.Image = "PLogout.png";
                btn_FormaPago.Image = "PFormaPago.png";
                btn_Consignacion.Image = "PConsignacion.png";

                btn_Imprimir.Image = "PImprimir.png";
                btn_Stock.Image = "PStock.png";
                btn_VentasTurno.Image = "PVentasTurno.png";
            }
            else
            {
                btn_VentaCanasta.Image = "TCarrito.png";
                btn_BusquedaProducto.Image = "TBuscarc.png";
                btn_CerrarSesion.Image = "TLogout.png";
                btn_FormaPago.Image = "TFormaPago.png";
                btn_Consignacion.Image = "TConsignacion.png";

                btn_Imprimir.Image = "TImprimir.png";
                btn_Stock.Image = "TStock.png";
                btn_VentasTurno.Image = "TVentasTurno.png";
            }

            _listaProductoPage = ListaProductosPage.GetInstance();
            _idIsla = vendedorIslaModel.IdIsla;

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
        }

        /// <summary>
        /// Before it opens the basket-sale page, checks that an active invoice range exists and
        /// still has numbers left. On the way it stores IdFactura, RangoFinal and NumeroFactura in
        /// Properties. Any exception from the lookups is shown as an alert, and the catch sets the
        /// gate again.
        /// </summary>
        private async void Click_VentaCanasta(object sender, EventArgs args)
        {
            try
            {
                if (canClick)
                {
                    canClick = false;

                    FacturaModel facturaModel = new FacturaModel();
                    FacturaDetalleModel facturaDetalleModel = new FacturaDetalleModel();

                    ProductoCanasta productoCanastaService = new ProductoCanasta(_ip,_user,_pass);
                    // The detail lookup takes the invoice record found just before as its
                    // argument, so these two calls must run in this order.
                    facturaModel = productoCanastaService.BuscarFactura();
                    facturaDetalleModel = productoCanastaService.BuscarUltimoNumeroFactura(facturaModel);

                

                    // An inactive or expired invoice record stops here with only a message, and
                    // nothing is written to Properties.
                    if (facturaModel.Activa)
                    {

                        Xamarin.Forms.Application.Current.Properties["IdFactura"] = facturaModel.IdFactura;
                        Xamarin.Forms.Application.Current.Properties["RangoFinal"] = facturaModel.RangoFinal;

                        // A detail whose three ids are all zero is treated as no earlier invoice
                        // in this range. In that case NumeroFactura is set one below the start of
                        // the range. For example, RangoInicial 1001 gives 1000, so the next number
                        // to use is 1001.
                        if (facturaDetalleModel.IdFactura == 0 && facturaDetalleModel.NumeroFactura == 0 && facturaDetalleModel.IdDetalleFactura == 0)
                        {
                            facturaDetalleModel.NumeroFactura = (facturaModel.RangoInicial - 1);
                            Xamarin.Forms.Application.Current.Properties["NumeroFactura"] = facturaDetalleModel.NumeroFactura;
                        }
                        else
                        {
                            Xamarin.Forms.Application.Current.Properties["NumeroFactura"] = facturaDetalleModel.NumeroFactura;
                        }

                        // The range counts as used up only when the stored number equals
                        // RangoFinal exactly. For example, RangoFinal 2000 with NumeroFactura 2000
                        // is blocked, and 1999 passes.
                        if (facturaModel.RangoFinal == facturaDetalleModel.NumeroFactura)
                        {
                            await DisplayAlert("Información: ", "El numero de facturas ya llegó al rango final, verifique en el sistema TELVAVIO" , "OK");
                        }
                        else
                        {
                            await DisplayAlert("Informacion", "Ingresa a Carrito Canasta", "OK");
                            // The list is cleared because the same page instance is pushed again
                            // on every visit. Without this, items from the last basket would still
                            // be shown.
                            _listaProductoPage.LimpiarLista();
                            await Navigation.PushModalAsync(_listaProductoPage,false);

                      
                        }

                    }
                    else
                    {
                        await DisplayAlert("Informacion", "No existe Facturacion en el Sistema TELVAVIO o la fecha a caducado, favor verificar en el sistema", "OK");
                    }
                    canClick = true;
                }
            }
            catch (Exception e)
            {
                canClick = true;
                await DisplayAlert("Informacion", e.Message, "OK");
            }
        }

        /// <summary>
        /// Asks for confirmation, then checks for an open session and closes it with the app-level
        /// user, password and device id. Declining leaves the page as it is.
        /// </summary>
        private async void Click_CerrarSesion(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                bool answer = await DisplayAlert("Información", "Esta seguro de cerrar sesión", "OK", "NO");

                if (answer)
                {
                    /* Validacion sesion abierta */
                    SesionVelnoToService sesionVelnoToService = new SesionVelnoToService(_ip,_user,_pass);

                    string usuario = App._Usuario;
                    string password = App._Password;
                    string idEquipo = App._IdEquipo;
                    string mensaje = "";

                    VendedorIslaModel vendedorIslaModel = App._VendedorIslaModel;

                    /* Verificar que la sesion de telvavio plus contenga una sesion abierta asociada al turno (isla) */
                    SesionVelnoToModel sesionVelnoToModel = sesionVelnoToService.ValidarSesionAbierta(usuario, password, ref mensaje, idEquipo);

                    // Closes the session by the id returned from the open-session check; a check that
                    // failed on the database (mensaje set) closes nothing. The login page is shown
                    // only if the close succeeds.
                    bool cerrarsesion = string.IsNullOrEmpty(mensaje) && sesionVelnoToService.CerrarSesion(sesionVelnoToModel.IdSesionUsuario);
                    if (cerrarsesion)
                    {
                        App.IsUserLoggedIn = false;

                        // The login page is put under this page and then this page is popped. The
                        // user lands on login, and the menu is no longer in the stack to go back
                        // to. This needs the page to sit in a navigation stack.
                        Navigation.InsertPageBefore(new LoginPage(),this);
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        await DisplayAlert("Error", "No se puede cerrar sesión", "OK");
                    }
                }
                // Runs on every path of a tap that ran the body, including when logout is declined,
                // so the buttons become active again. A tap skipped above leaves the gate as it is.
                canClick = true;
            }
        }

        /// <summary>
        /// Opens product search as a new modal page each time. This handler neither checks nor sets
        /// canClick, and it does not await the push.
        /// </summary>
        private void Click_BusquedaProducto(object sender, EventArgs args)
        {
             Navigation.PushModalAsync( new BusquedaProductoPage());
        }

        /// <summary>
        /// Asks for confirmation and opens a new consignment page. The gate is set again once the
        /// push finishes, so it covers only the dialog and the push, not the time the consignment
        /// page is open.
        /// </summary>
        private async void Click_Consignacion(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                bool answer = await DisplayAlert("Informacion", "Presione OK para continuar o NO para cancelar", "OK", "NO");
                if (answer)
                {
                 

                    await Navigation.PushModalAsync(new ConsignacionesPage());
                }
                canClick = true;
            }
        }

        /// <summary>
        /// Finds a sale either by pump position or by invoice number. It opens the payment-form
        /// page only when the sale's shift is still open and the invoice has no payment forms yet.
        /// A non-numeric or empty answer makes int.Parse throw, and the catch shows a generic
        /// search error.
        /// </summary>
        private async void Click_FormaPago(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                try
                {
                    // Cancel, or closing the sheet, returns a value that matches neither option,
                    // so both if blocks are skipped and only the gate is set again.
                    string action = await DisplayActionSheet("A cual venta desea aplicar forma de pago?", "Cancel", null, "Ultima Venta", "No. Factura");

                    if (action == "Ultima Venta")
                    {
                        PromptConfig promptConfig = new PromptConfig();
                        promptConfig.InputType = InputType.Number;
                        promptConfig.IsCancellable = true;
                        promptConfig.Message = "Digite numero de la posicion: ";
                        PromptResult resultado = await UserDialogs.Instance.PromptAsync(promptConfig);

                        if (resultado.Ok)
                        {


                            int idPosicion = int.Parse(resultado.Text);
                            FormaPagoService formaPagoService = new FormaPagoService(_ip,_user,_pass);
                            // The sale found for the position supplies the shift id and the
                            // invoice-detail id. Both of the next checks use them.
                            CanastaTransaccionModel canastaTransaccionModel = formaPagoService.ObternerUltimaVentaByPosicion(idPosicion);

                            if (formaPagoService.ValidarTurnoAbierto(canastaTransaccionModel.IdTurno))
                            {
                                FacturaDetalleModel facturaDetalleModel = formaPagoService.ObternerUltimaVentaByidFacturaDetalle(canastaTransaccionModel.IdFacturaDetalle);

                                // A false result here is reported as the invoice already having
                                // its payment forms split, so only a true result opens the page.
                                if (!formaPagoService.ValidarFacuturaCuentaFormaPago(facturaDetalleModel.IdDetalleFactura))
                                {
                                    await DisplayAlert("Error", "La factura ya cuenta con discriminacion de formas de pago", "OK");
                                }
                                else {

                                    await Navigation.PushModalAsync(new FormaPagoPage(canastaTransaccionModel, facturaDetalleModel.NumeroFactura));

                                }
                            }
                            else
                            {
                                // With the shift not open, a transaction state of 0 is read as no
                                // sale found for that position. Any other state is reported as a
                                // closed shift.
                                if (canastaTransaccionModel.IdEstadoTransaccion == 0)
                                {
                                    await DisplayAlert("Error", "No hay facturas para esa posicion", "OK");
                                }
                                else
                                {
                                    await DisplayAlert("Error", "El turno ya se encuentra cerrado ya no es posible ingresar forma de pago", "OK");
                                }
                            }
                        }
                    }

                    if (action == "No. Factura")
                    {
                        PromptConfig promptConfig = new PromptConfig();
                        promptConfig.InputType = InputType.Number;
                        promptConfig.IsCancellable = true;
                        promptConfig.Message = "Digite No de Factura: ";
                        PromptResult resultado = await UserDialogs.Instance.PromptAsync(promptConfig);

                        if (resultado.Ok)
                        {
                            int numeroFactura = int.Parse(resultado.Text);

                            FormaPagoService formaPagoService = new FormaPagoService(_ip,_user,_pass);
                            FacturaDetalleModel facturaDetalleModel = formaPagoService.ObternerUltimaVentaByNoFactura(numeroFactura);

                            // Invoice lookup comes first here, the reverse of the position branch.
                            // A detail id of 0 means the number was not found, and the transaction
                            // is fetched only for a found detail.
                            if (facturaDetalleModel.IdDetalleFactura != 0)
                            {

                                CanastaTransaccionModel canastaTransaccionModel = formaPagoService.ObternerUltimaVentaByNoFacturaDetalle(facturaDetalleModel.IdDetalleFactura);

                                if (formaPagoService.ValidarTurnoAbierto(canastaTransaccionModel.IdTurno))
                                {
                                    if (!formaPagoService.ValidarFacuturaCuentaFormaPago(facturaDetalleModel.IdDetalleFactura))
                                    {
                                        await DisplayAlert("Error", "La factura ya cuenta con discriminacion de formas de pago", "OK");
                                    }
                                    else
                                    {

                                        await Navigation.PushModalAsync(new FormaPagoPage(canastaTransaccionModel, facturaDetalleModel.NumeroFactura));

                                    }
                                }
                                else
                                {
                                    await DisplayAlert("Error", "El turno ya se encuentra cerrado ya no es posible ingresar forma de pago", "OK");
                                }
                            }
                            else
                            {
                                await DisplayAlert("Error", "No. Factura no encontrada", "OK");
                            }

                        }
   
                    }
                }
                catch (Exception e)
                {
                    await DisplayAlert("Error", "Error al buscar la factura", "OK");
                }

                canClick = true;
            }
        }

        /// <summary>
        /// Reprints the last basket sale. A fiscal printer, flagged in Properties, prints the last
        /// sale directly. Otherwise the user picks one of the island's positions, and the last sale
        /// for that position is printed.
        /// </summary>
        private async void Click_Imprimir(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                // An answer that is not a number, or a failed lookup or print, lands in the catch,
                // which reports it; the gate is then reset below.
                try
                {
                    List<PosicionIslaModel> listaPosicionIslaModels = new List<PosicionIslaModel>();
                    ProductoCanasta productoCanastaService = new ProductoCanasta(_ip,_user,_pass);
                    ImpresionService impresionService = new ImpresionService(_ip, _user, _pass);
                    bool ImpresoraFiscal = false;

                    // A missing "ImpresoraFiscal" key leaves the flag false, so the position-based
                    // path is the default.
                    if (Xamarin.Forms.Application.Current.Properties.ContainsKey("ImpresoraFiscal"))
                    {
                        ImpresoraFiscal = Convert.ToBoolean(Xamarin.Forms.Application.Current.Properties["ImpresoraFiscal"]);
                    }

                    if (ImpresoraFiscal)
                    {
                        bool answer = await DisplayAlert("Informacion", "Desea imprimir copia última venta de canasta?", "SI", "NO");
                        if (answer)
                        {
                            if (impresionService.ImprimirUltimaVentaFiscal())
                            {
                                await DisplayAlert("Informacion", "Impresion enviada....", "OK");
                            }
                            else
                            {
                                await DisplayAlert("Informacion", "No fue posible enviar la impresion", "OK");
                            }
                        }
                    }
                    else
                    {
                        listaPosicionIslaModels = productoCanastaService.BuscarPosicionIsla(_idIsla);

                        if (listaPosicionIslaModels.Count > 0)
                        {
                            // The prompt lists the valid answers, starting with 0. For example,
                            // positions 3 and 4 give "0 3 4".
                            string cadena = "0";

                            foreach (PosicionIslaModel posicion in listaPosicionIslaModels)
                            {
                                cadena = cadena + " " + posicion.IdPosicion.ToString();

                            }

                            // An entry with position 0 is added so that the answer 0 listed in the
                            // prompt passes the check below. Printing then runs with position 0.
                            PosicionIslaModel vacio = new PosicionIslaModel()
                            {
                                IdPosicion = 0,
                                IdDispensador = 0,
                                IdIsla = 0,
                                NumeroComunicacion = 0,
                                NumeroIsla = 0,
                            };

                            listaPosicionIslaModels.Add(vacio);

                            PromptConfig promptConfig = new PromptConfig();
                            promptConfig.InputType = InputType.Number;
                            promptConfig.IsCancellable = true;
                            promptConfig.Message = "Digite numero Posicion de la que desea imprimir la copia: " + cadena;
                            PromptResult resultado = await UserDialogs.Instance.PromptAsync(promptConfig);

                            if (resultado.Ok)
                            {
                                bool valida = false;

                                // The answer is converted again for every entry, so text that is
                                // not a number throws on the first pass. Every entry whose
                                // position matches is printed, so a position listed twice is
                                // printed twice.
                                foreach (PosicionIslaModel posicionIslaModel in listaPosicionIslaModels)
                                {
                                    if (posicionIslaModel.IdPosicion == (Convert.ToInt32(resultado.Text)))
                                    {
                                        valida = true;

                                        if (impresionService.ImprimirUltimaVentaByPosicion(posicionIslaModel.IdPosicion))
                                        {
                                            await DisplayAlert("Informacion", "Impresion enviada....", "OK");
                                        }
                                        else
                                        {
                                            await DisplayAlert("Informacion", "No fue posible enviar la impresion", "OK");
                                        }
                                    }
                                }
                                // Reached with valida still false only when no entry matched, and
                                // that includes none matching 0, which the added entry always
                                // does.
                                if (!valida)
                                {
                                    await DisplayAlert("Informacion", "La posicion: " + resultado.Text + " no corresponde a la Isla ",
                                                                "OK");
                                }
                            }
                        }
                        else
                        {
                            // An island with no positions never shows the prompt. The text shows
                            // the island id from the field.
                            await DisplayAlert("Informacion", "La isla: " + _idIsla.ToString() + " no tiene posiciones asociadas verifique en el sistema TELVAVIO", "OK");
                        }
                    }
                }
                catch (Exception)
                {
                    await DisplayAlert("Informacion", "No fue posible enviar la impresion", "OK");
                }
                // Runs on every path of a tap that ran the body so the buttons become active again.
                canClick = true;
            }
        }

        /// <summary>
        /// Prints the island's stock for a position the user picks. It uses the same position list,
        /// the same "0 …" prompt and the same added zero entry as Click_Imprimir. Answering NO to
        /// the first question only sets the gate again.
        /// </summary>
        private async void Click_Stock(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                // An answer that is not a number, or a failed lookup or print, lands in the catch,
                // which reports it; the gate is then reset below.
                try
                {
                    bool imprimir = await DisplayAlert("Informacion", "Desea imprimir el inventario de la isla?", "OK", "NO");

                    // Both services are created before the answer is checked, so they are built
                    // even when the user declines.
                    ProductoCanasta productoCanastaService = new ProductoCanasta(_ip, _user, _pass);
                    ImpresionService impresionService = new ImpresionService(_ip, _user, _pass);

                    if (imprimir)
                    {
                        List<PosicionIslaModel> listaPosicionIslaModels = new List<PosicionIslaModel>();

                        listaPosicionIslaModels = productoCanastaService.BuscarPosicionIsla(_idIsla);
                        if (listaPosicionIslaModels.Count > 0)
                        {
                            string cadena = "0";

                            foreach (PosicionIslaModel posicion in listaPosicionIslaModels)
                            {
                                cadena = cadena + " " + posicion.IdPosicion.ToString();
                            }

                            PosicionIslaModel vacio = new PosicionIslaModel()
                            {
                                IdPosicion = 0,
                                IdDispensador = 0,
                                IdIsla = 0,
                                NumeroComunicacion = 0,
                                NumeroIsla = 0,
                            };

                            listaPosicionIslaModels.Add(vacio);

                            PromptConfig promptConfig = new PromptConfig();
                            promptConfig.InputType = InputType.Number;
                            promptConfig.IsCancellable = true;
                            promptConfig.Message = "Digite numero Posicion de la que desea imprimir: " + cadena;
                            PromptResult resultado = await UserDialogs.Instance.PromptAsync(promptConfig);

                            if (resultado.Ok)
                            {
                                bool valida = false;

                                foreach (PosicionIslaModel posicionIslaModel in listaPosicionIslaModels)
                                {
                                    if (posicionIslaModel.IdPosicion == (Convert.ToInt32(resultado.Text)))
                                    {
                                        valida = true;

                                        // Stock is fetched inside the loop, once for each matching
                                        // entry, just before it is printed.
                                        List<StockModel> listaStockModels = productoCanastaService.ObtenerStockByIsla(_idIsla);

                                        // The seller name comes from the "Vendedor" property that
                                        // the constructor set. The connection settings go to the
                                        // printing code as separate arguments.
                                        if (StockIslaImpresion.ImprimirStockIsla(listaStockModels, posicionIslaModel.IdPosicion, _idIsla, Xamarin.Forms.Application.Current.Properties["Vendedor"].ToString(), _user, _pass, _ip))
                                        {
                                            await DisplayAlert("Informacion", "Impresion enviada....", "OK");
                                        }
                                        else
                                        {
                                            await DisplayAlert("Informacion", "No fue posible enviar la impresion", "OK");
                                        }

                                    }
                                }
                                if (!valida)
                                {
                                    await DisplayAlert("Informacion", "La posicion: " + resultado.Text + " no corresponde a la Isla ",
                                                                "OK");
                                }
                            }
                        }
                        else
                        {
                            // Shown only after the user has agreed to print, because the position
                            // lookup runs inside that branch.
                            await DisplayAlert("Informacion", "La isla: " + _idIsla.ToString() + " no tiene posiciones asociadas verifique en el sistema TELVAVIO", "OK");
                        }
                    }
                }
                catch (Exception)
                {
                    await DisplayAlert("Informacion", "No fue posible enviar la impresion", "OK");
                }
                // Runs on every path of a tap that ran the body so the buttons become active again.
                canClick = true;
            }
        }
    

        /// <summary>
        /// Asks for confirmation and opens a new page listing the shift's sold products. Like
        /// Click_Consignacion, it sets the gate again once the push finishes, not when that page
        /// closes.
        /// </summary>
        private async void Click_VentasTurno(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;

                bool answer = await DisplayAlert("Informacion", "Presione OK para continuar o NO para cancelar", "OK", "NO");
                if (answer)
                {
                    await Navigation.PushModalAsync(new ListaProductosVendidosPage());
                }
                canClick = true;
            }
        }
    }
}
