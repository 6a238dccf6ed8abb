/*
 * Runs the product cart screen of a sales app: it lists the cart lines with their summed
 * PrecioVenta, sends the user to VentaCanastaPage to add or edit a line, and closes a sale in one
 * of three ways. btnFacturar_Click records a sale for a chosen island position and stores its
 * printable text, or hands off to ImpresionFiscal when the ImpresoraFiscal setting is on;
 * btnFacturarCliente_Click does the same for an account checked through
 * ProductoCanasta.ValidarCupoCredito. Each sale path works out base, tax and money totals from
 * every line, registers one header through ProductoCanasta, then one detail row per line carrying
 * the returned transaction id, and finally builds receipt text with FacturaImpresionVenta. All of
 * them share the single cart list, the connection settings read once in the constructor and the
 * canClick flag that keeps the two sale buttons from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelnoTo.Droid.Enumeraciones;
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using Acr.UserDialogs;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VelnoTo.Droid.Impresiones;
using System.Data.SqlClient;

namespace VelnoTo.Droid.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListaProductosPage : ContentPage
    {
        /// <summary>
        /// Holds the page handed out by GetInstance. The cart lives in this instance's list, so
        /// code that reaches the page through GetInstance and the page the user sees share one cart
        /// only when they are this same object; the constructor is public, and each page built with
        /// new has its own empty cart.
        /// </summary>
        private static ListaProductosPage _instance;
        /// <summary>
        /// Creates the page on the first call and returns that same object on every later call.
        /// Because the object is kept, its cart and the settings read in the constructor carry over
        /// from one opening to the next; those settings are read only once, so later changes to the
        /// stored properties do not reach _ip, _user, _pass, _idTurno or _moneda.
        /// </summary>
        public static ListaProductosPage GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ListaProductosPage();
            }
            return _instance;
        }
        /// <summary>
        /// Shared by both sale buttons: each handler sets it to false before its first await and
        /// back to true at its end, so a second tap on either button while the dialogs of a sale
        /// are open does nothing. A handler that leaves by an exception does not reach the reset.
        /// </summary>
        bool canClick = true;
        private string _posicion = "";

        /// <summary>
        /// The cart shown by lsvProductos and read by every sale path. It is changed in place by
        /// AgregarProducto, EliminarProducto, LimpiarLista and btnMenu_Click; since it is a plain
        /// List, the ListView is only told about changes when ItemsSource is assigned again.
        /// </summary>
        List<ProductoCanastaModel> _listaProductoCanastaModel;
        /// <summary>
        /// Starts empty, and this page only ever assigns it as ItemsSource, which makes the
        /// ListView show no rows while the real cart keeps its contents.
        /// </summary>
        List<ProductoCanastaModel> _listaProductoCanastaModelLimpia = new List<ProductoCanastaModel>();
        /// <summary>
        /// Connection settings passed to every FormaPagoService and ProductoCanasta created here;
        /// each stays an empty string when its key is missing from the stored properties.
        /// </summary>
        private string _ip = "";
        private string _user = "";
        private string _pass = "";
        /// <summary>
        /// Used only for the open-shift check. The sale records read IdTurno from the stored
        /// properties again at sale time, so the two values can differ if the property changed
        /// after this page was built.
        /// </summary>
        private int _idTurno;
        /// <summary>
        /// Written in front of the total label and passed to the receipt builders and prompts. It
        /// stays null when the Moneda key is missing; string concatenation then treats it as empty,
        /// so the label reads " 0" for an empty cart.
        /// </summary>
        private string _moneda;

        private bool _okImprimir = false;

        public ListaProductosPage()
        {
            // InitializeComponent must run before the button setup below, because BtnMenu,
            // BtnAgregar, BtnFinVenta, BtnCliente, Total and lsvProductos are created by it and
            // are null until then.
            InitializeComponent();
            _listaProductoCanastaModel = new List<ProductoCanastaModel>();
            _listaProductoCanastaModel.Clear();
            // Tablets get the images whose names start with P and a fixed width of 80 for each of
            // the four buttons; every other idiom, phones included, gets the T images and keeps
            // the width set in the XAML.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                BtnMenu.Image = "PHome.png";
                BtnMenu.WidthRequest = 80;

                BtnAgregar.Image = "PAgregarCarrito.png";
                BtnAgregar.WidthRequest = 80;

                BtnFinVenta.Image = "PFinVenta.png";
                BtnFinVenta.WidthRequest = 80;

                BtnCliente.Image = "PClientes.png";
                BtnCliente.WidthRequest = 80;
            }
            else
            {
                BtnMenu.Image = "THome.png";

                BtnAgregar.Image = "TAgregarCarrito.png";

                BtnFinVenta.Image = "TFinVenta.png";

                BtnCliente.Image = "TClientes.png";
            }

            //Cargar Variables de Entorno
            if (Application.Current.Properties.ContainsKey("DireccionIp"))
            {
                // Each setting is optional: a key that is absent leaves its field at the initial
                // value, and only keys present at construction time are ever read, because the
                // page is normally reused through GetInstance.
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
                // Convert.ToInt32 accepts whatever object was stored under IdTurno, such as an int
                // or a numeric string; a value it cannot convert throws during construction.
                _idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
            }
            if (Application.Current.Properties.ContainsKey("Moneda"))
            {
                _moneda = Convert.ToString(Application.Current.Properties["Moneda"]);
            }
        }

        /// <summary>
        /// Runs each time the page comes on screen, including when it returns after
        /// VentaCanastaPage. It binds the cart again, which also undoes the empty list set by
        /// EliminarProducto or LimpiarLista, and rebuilds the total label.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            lsvProductos.ItemsSource = _listaProductoCanastaModel;
            // The total adds PrecioVenta as it stands, without multiplying by Cantidad and without
            // adding tax. For lines priced 10 and 25.50 with _moneda set to USD, the label reads
            // "USD 35.50". When the Impuesto setting is off, the amount recorded at sale time also
            // adds tax on top, so it can be higher than this label.
            decimal total = 0;
            foreach (var productoCanastaModel in _listaProductoCanastaModel)
            {
                total += productoCanastaModel.PrecioVenta;
            }
            Total.Text = _moneda + " " + total;
        }

        private void btnAgregar_Click(object sender, EventArgs a)
        {
            // A new, empty model tells the editor page that a line is being added rather than
            // edited.
            NavegarProductoCanasta(new ProductoCanastaModel());
        }

        /// <summary>
        /// Hands the given model to a fresh VentaCanastaPage, closes the top modal page without
        /// waiting and then opens the editor without animation. The cart is not lost while this
        /// page is off screen because it is held by this page object, which GetInstance keeps.
        /// </summary>
        private async void NavegarProductoCanasta(ProductoCanastaModel productoCanastaModel)
        {
            var ventaCanastaPage = new VentaCanastaPage();
            // ProductoCanastaModel is a reference type (the as cast in lsvProducto_Selected
            // requires one), so for an edit the editor receives the very object stored in the
            // cart, and changes it makes to that object are already in the list.
            ventaCanastaPage.productoCanastaModel = productoCanastaModel;
            Navigation.PopModalAsync();
            Navigation.PushModalAsync(ventaCanastaPage, false);
        }

        /// <summary>
        /// Adds a line to the cart or replaces the line with the same Codigo, returning true when a
        /// line was replaced and false when it was appended. Codigo is the only field compared, so
        /// two different objects with equal Codigo count as the same product.
        /// </summary>
        public bool AgregarProducto(ProductoCanastaModel productoCanasta)
        {
            // Any and FindIndex both scan the list by Codigo; because this method never appends a
            // second line with a Codigo already present, FindIndex finds exactly the line Any
            // reported.
            bool existeProducto = _listaProductoCanastaModel.Any(x => x.Codigo == productoCanasta.Codigo);

            if (existeProducto)
            {
                // On a duplicate Codigo, the incoming line replaces the existing one, so Cantidad
                // and PrecioVenta are the new ones, not added to the old. For example, an existing
                // Cantidad of 2 with an incoming 3 becomes 3, priced for 3 units.
                _listaProductoCanastaModel[_listaProductoCanastaModel.FindIndex(d => d.Codigo == productoCanasta.Codigo)] = productoCanasta;
                // Setting null first makes ItemsSource change to a new value, so the ListView
                // redraws even though the same list object is assigned again right after.
                lsvProductos.ItemsSource = null;
                lsvProductos.ItemsSource = _listaProductoCanastaModel;
            }
            else
            {
                // An appended line is not shown until ItemsSource is assigned again, as
                // RefreshData or OnAppearing do.
                _listaProductoCanastaModel.Add(productoCanasta);
            }

            return existeProducto;
        }

        /// <summary>
        /// Removes the first line equal to the argument by the type's Equals; if no line matches,
        /// the list stays as it was. The ListView is then pointed at the always-empty list, so no
        /// rows appear until RefreshData or OnAppearing binds the cart again.
        /// </summary>
        public void EliminarProducto(ProductoCanastaModel productoCanasta)
        {
            _listaProductoCanastaModel.Remove(productoCanasta);
            lsvProductos.ItemsSource = _listaProductoCanastaModelLimpia;
        }

        /// <summary>
        /// Rebinds the ListView to the cart so that lines changed outside this page become visible;
        /// the null step forces the bound value to change.
        /// </summary>
        public void RefreshData()
        {

            lsvProductos.ItemsSource = null;
            lsvProductos.ItemsSource = _listaProductoCanastaModel;
        }

        /// <summary>
        /// Opens the tapped line in the editor. Clearing the selection first lets the same row be
        /// tapped again later; that clearing raises this event once more with a null SelectedItem,
        /// which the null check below ignores.
        /// </summary>
        private async void lsvProducto_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            if (e.SelectedItem != null)
            {
                // A selected item that is not a ProductoCanastaModel becomes null through the as
                // cast and is passed on as such.
                NavegarProductoCanasta(e.SelectedItem as ProductoCanastaModel);


            }
        }


        /// <summary>
        /// Closes a sale without an account. The order is: open-shift check, a yes/no confirmation,
        /// prompts for customer name and NIT, the empty-cart check, and then either ImpresionFiscal
        /// or the position-based registration. Saying no to the confirmation, or cancelling a later
        /// prompt that is checked, ends the handler with no sale and re-enables the buttons.
        /// </summary>
        private async void btnFacturar_Click(object sender, EventArgs a)
        {
            if (canClick)
            {
                canClick = false;
                // Built with the connection settings read in the constructor; it is used here only
                // for the open-shift check.
                FormaPagoService formaPagoService = new FormaPagoService(_ip, _user, _pass);
                var impresoraFiscal = false;
                // Read at each sale, unlike the connection settings, so changing ImpresoraFiscal
                // takes effect on the next sale without rebuilding the page.
                if (Application.Current.Properties.ContainsKey("ImpresoraFiscal"))
                {
                    impresoraFiscal = Convert.ToBoolean(Application.Current.Properties["ImpresoraFiscal"]);
                }
                var impuestoIncluido = false;
                // When true, PrecioVenta is treated as already including tax and is split into
                // base and tax; when false or missing, tax is computed on top of PrecioVenta. Each
                // branch below follows this flag.
                if (Application.Current.Properties.ContainsKey("Impuesto"))
                {
                    impuestoIncluido = Convert.ToBoolean(Application.Current.Properties["Impuesto"]);
                }

                // Checks the shift id taken in the constructor; a closed shift shows an error and
                // nothing else happens.
                if (formaPagoService.ValidarTurnoAbierto(_idTurno))
                {
                    // DisplayAlert returns true only for the OK button; Cancel ends the handler
                    // here.
                    var result = await DisplayAlert("Información", "Esta seguro de generar la impresión de venta?", "OK", "Cancel");
                    if (result)
                    {
                        // The Ok flag of this result is not checked, so cancelling the name prompt
                        // still goes on to the NIT prompt and the sale; whatever Text the result
                        // carries becomes the Cliente of the sale.
                        var cliente = await UserDialogs.Instance.PromptAsync(new PromptConfig
                        {
                            InputType = InputType.Name,
                            IsCancellable = true,
                            Message = "Digite Nombre Cliente: "
                        });

                        // As with the name, cancelling here does not stop the sale. Both prompts
                        // are answered before the empty-cart check, and neither answer is passed
                        // to ImpresionFiscal.
                        var nit = await UserDialogs.Instance.PromptAsync(new PromptConfig
                        {
                            InputType = InputType.Name,
                            IsCancellable = true,
                            Message = "Digite Nit/CC: "
                        });
                        var nitCliente = "";
                        // An empty or null NIT is replaced by the fixed value 222222222 before it
                        // is stored on the sale.
                        if (string.IsNullOrEmpty(nit.Text))
                        {
                            nitCliente = "222222222";
                        }
                        else
                        {
                            nitCliente = nit.Text;
                        }

                        // The empty-cart check comes after the dialogs, so with an empty cart the
                        // user answers the confirmation and both prompts before seeing the message
                        // below.
                        if (_listaProductoCanastaModel.Count > 0)
                        {
                                if (impresoraFiscal)
                                {
                                    // Awaited, so canClick stays false until the whole fiscal
                                    // flow, dialogs included, has finished.
                                    await ImpresionFiscal();
                                }
                                else
                                {
                                    List<PosicionIslaModel> listaPosicionIslaModels = new List<PosicionIslaModel>();
                                    ProductoCanasta productoCanasta = new ProductoCanasta(_ip, _user, _pass);
                                    // The island for the whole sale is taken from the first cart
                                    // line only; lines from other islands are not compared.
                                    listaPosicionIslaModels = productoCanasta.BuscarPosicionIsla(_listaProductoCanastaModel[0].NumeroIsla);

                                    if (listaPosicionIslaModels.Count > 0)
                                    {
                                        // Builds the text listed in the prompt, starting with 0.
                                        // For positions 3 and 4 the prompt ends with "0 3 4".
                                        var posiciones = "0";
                                        foreach (PosicionIslaModel posicion in listaPosicionIslaModels)
                                        {
                                            posiciones = posiciones + " " + posicion.IdPosicion.ToString();
                                        }
                                        // Adds an entry with IdPosicion 0 after the text is built,
                                        // so typing 0 passes the check below and registers the
                                        // sale with position 0.
                                        listaPosicionIslaModels.Add(new PosicionIslaModel { IdPosicion = 0, IdDispensador = 0, IdIsla = 0, NumeroComunicacion = 0, NumeroIsla = 0 });

                                        var resultado = await UserDialogs.Instance.PromptAsync(new PromptConfig
                                        {
                                            InputType = InputType.Number,
                                            IsCancellable = true,
                                            Message = "Digite numero Posicion para Impresión: " + posiciones
                                        });

                                        // A cancelled position prompt ends silently, without a
                                        // message.
                                        if (resultado.Ok)
                                        {
                                            if (string.IsNullOrEmpty(resultado.Text))
                                            {
                                                await DisplayAlert("Información", "Debe ingresar una posición para imprimir", "OK");
                                            }
                                            else
                                            {
                                                // Stays false when no entry matches the typed
                                                // number, which selects the message after the loop.
                                                bool valida = false;
                                                foreach (PosicionIslaModel item in listaPosicionIslaModels)
                                                {
                                                    // Text that Convert.ToInt32 cannot parse throws a
                                                    // FormatException here. The loop has no break, so
                                                    // the whole registration runs once for each entry
                                                    // whose IdPosicion equals the typed number.
                                                    if (item.IdPosicion == Convert.ToInt32(resultado.Text))
                                                    {
                                                        valida = true;
                                                        decimal totalImpuestos = 0;
                                                        decimal totalBase = 0;
                                                        decimal totalDinero = 0;

                                                        // Tax-included split, for a decimal Impuesto of 19
                                                        // and PrecioVenta of 119: base 119 / 1.19 = 100, tax
                                                        // 119 - 100 = 19, money 119. Base and tax are not
                                                        // rounded here, so a price of 10 gives a base with
                                                        // many decimals.
                                                        if (impuestoIncluido)
                                                        {
                                                            foreach (var productoCanastaModel in _listaProductoCanastaModel)
                                                            {
                                                                totalBase += productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                                                                totalImpuestos += productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                                                                totalDinero += productoCanastaModel.PrecioVenta;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Tax added on top, rounded to two decimals with
                                                            // Math.Round's default to-even mode. For PrecioVenta
                                                            // 100 and Impuesto 19: ValorImpuesto 19.00, base
                                                            // 100, tax 19.00, money 119.00; a raw tax of 0.125
                                                            // becomes 0.12.
                                                            foreach (var productoCanastaModel in _listaProductoCanastaModel)
                                                            {
                                                                // ValorImpuesto is written only in this branch; in
                                                                // the tax-included branch each line keeps whatever
                                                                // ValorImpuesto it already held when the receipt
                                                                // text is built.
                                                                productoCanastaModel.ValorImpuesto = Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                totalBase += productoCanastaModel.PrecioVenta;
                                                                totalImpuestos += Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                totalDinero += Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2) + productoCanastaModel.PrecioVenta;
                                                            }
                                                        }

                                                        RegistrarVentaCanastaModel registrarVentaCanastaModel = new RegistrarVentaCanastaModel();
                                                        var idTurno = 0;
                                                        var numeroFactura = 0;
                                                        var idFactura = 0;
                                                        // IdTurno, NumeroFactura and IdFactura are read from
                                                        // the stored properties at this moment; any that is
                                                        // missing is recorded as 0.
                                                        if (Application.Current.Properties.ContainsKey("IdTurno"))
                                                        {
                                                            idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
                                                        }

                                                        if (Application.Current.Properties.ContainsKey("NumeroFactura"))
                                                        {
                                                            numeroFactura = Convert.ToInt32(Application.Current.Properties["NumeroFactura"]);
                                                        }

                                                        if (Application.Current.Properties.ContainsKey("IdFactura"))
                                                        {
                                                            idFactura = Convert.ToInt32(Application.Current.Properties["IdFactura"]);
                                                        }

                                                        // The stored number plus one is only a first value;
                                                        // it is replaced after registration by the number
                                                        // looked up from the new transaction, and this page
                                                        // never writes NumeroFactura back to the stored
                                                        // properties.
                                                        registrarVentaCanastaModel.NumeroFactura = numeroFactura + 1;
                                                        registrarVentaCanastaModel.IdFactura = idFactura;
                                                        registrarVentaCanastaModel.IdTurno = idTurno;
                                                        registrarVentaCanastaModel.IdPosicion = item.IdPosicion;
                                                        // Every sale registered by this page uses the state
                                                        // value 2.
                                                        registrarVentaCanastaModel.IdEstadoTransaccion = 2;
                                                        registrarVentaCanastaModel.TotalDinero = totalDinero;
                                                        registrarVentaCanastaModel.TotalBase = totalBase;
                                                        registrarVentaCanastaModel.TotalImpuesto = totalImpuestos;
                                                        registrarVentaCanastaModel.Cliente = cliente.Text;
                                                        registrarVentaCanastaModel.Nit = nitCliente;

                                                        // The header must be registered first: its returned
                                                        // id is needed for the invoice lookup and for every
                                                        // detail row below.
                                                        var idTransaccion = productoCanasta.RegistrarVentaCanasta(registrarVentaCanastaModel);
                                                        numeroFactura = productoCanasta.ObtenerFacturaByidCanastaTransaccion(idTransaccion);
                                                        // From here on the receipt text and the success
                                                        // message use the number looked up for this
                                                        // transaction, not the stored number plus one.
                                                        registrarVentaCanastaModel.NumeroFactura = numeroFactura;

                                                        // Detail rows repeat the header formulas line by
                                                        // line, so in the tax-added branch the rounded tax
                                                        // of each row equals the amount added into the
                                                        // header totals, and the rows sum to them.
                                                        if (impuestoIncluido)
                                                        {
                                                            foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                                                            {
                                                                RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                                                detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                                                detalleTransaccionModel.TotalRegistrado = productoCanastaModel.PrecioVenta;
                                                                detalleTransaccionModel.Impuesto = productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                                                                detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                                                                detalleTransaccionModel.IdTransaccion = idTransaccion;
                                                                detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                                                detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                                                productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                                                            {
                                                                RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                                                detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                                                detalleTransaccionModel.TotalRegistrado =
                                                                    Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2) + productoCanastaModel.PrecioVenta;
                                                                detalleTransaccionModel.Impuesto =
                                                                    Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta;
                                                                detalleTransaccionModel.IdTransaccion = idTransaccion;
                                                                detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                                                detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                                                productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                                                            }
                                                        }


                                                        // The seller name is optional; when the Vendedor key
                                                        // is missing the receipt is built with an empty
                                                        // seller.
                                                        var userVendedor = "";
                                                        if (Application.Current.Properties.ContainsKey("Vendedor"))
                                                        {
                                                            userVendedor = Application.Current.Properties["Vendedor"].ToString();
                                                        }
                                                        // A null configuration skips the receipt entirely:
                                                        // nothing is stored, no message is shown and the
                                                        // cart page stays open, although the sale and its
                                                        // details are already registered.
                                                        var canastaConfiguracionModel = productoCanasta.BuscarCanastaConfiguracion();
                                                        if (canastaConfiguracionModel != null)
                                                        {
                                                            // The configuration value selects the wording: 1
                                                            // gives the invoice message below, any other number
                                                            // the receipt message; it is also passed to the
                                                            // receipt builder.
                                                            var valor = Convert.ToInt32(canastaConfiguracionModel.Valor);
                                                            FacturaImpresionVenta print = new FacturaImpresionVenta();
                                                            var data = print.CargarDatosVentaCanasta(registrarVentaCanastaModel, _listaProductoCanastaModel, userVendedor, valor, _moneda, impuestoIncluido);
                                                            // An empty receipt text is also skipped without any
                                                            // message.
                                                            if (!string.IsNullOrEmpty(data))
                                                            {
                                                                // Stores the receipt text with the sale; only a true
                                                                // result shows the success message and closes the
                                                                // page. The cart list is not cleared after the sale,
                                                                // so it still holds the sold lines until
                                                                // LimpiarLista or btnMenu_Click empties it.
                                                                bool resultadoInsertarRecibo = productoCanasta.InsertarRecibo(data, registrarVentaCanastaModel);
                                                                if (resultadoInsertarRecibo == true)
                                                                {
                                                                    if (valor == 1)
                                                                    {
                                                                        await DisplayAlert("Información", "La factura No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generada satisfactoriamente", "OK");
                                                                    }
                                                                    else
                                                                    {
                                                                        await DisplayAlert("Información", "Recibo No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generado satisfactoriamente", "OK");
                                                                    }

                                                                    await Navigation.PopModalAsync();
                                                                }
                                                                else
                                                                {
                                                                    await DisplayAlert("Información", "Hubo un error en la generación de la factura o recibo", "OK");
                                                                }


                                                            }
                                                        }
                                                    }
                                                }
                                                // Shown after the loop when the typed number matched
                                                // no entry, including the added position 0.
                                                if (valida == false)
                                                {
                                                    await DisplayAlert("Informacion", "La posicion: " + resultado.Text + " no corresponde a la Isla ", "OK");
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Shown when the first line's island has no positions; no
                                        // prompt is offered and nothing is registered.
                                        await DisplayAlert("Informacion", "La isla: " + _listaProductoCanastaModel[0].NumeroIsla.ToString() + " no tiene posiciones asociadas verifique en el sistema TELVAVIO", "OK");
                                    }
                                }
                        }
                        else
                        {
                            // The cart was empty, so nothing is registered; the name and NIT
                            // answers given above are discarded.
                            await DisplayAlert("Información", "El carrito no posee productos para facturar, agregue productos al carrito", "OK");
                        }



                    }
                }
                else
                {
                    await DisplayAlert("Error", "El turno ya se encuentra cerrado, no es posible realizar ventas de canasta", "OK");
                }
                // Reached on every path that ends without an exception, including a declined
                // confirmation, so the sale buttons work again.
                canClick = true;

            }
        }

        /// <summary>
        /// Empties the cart in place, so the ListView, still bound to this list, has nothing to
        /// show next time, then closes the top modal page without animation and without waiting.
        /// </summary>
        private void btnMenu_Click(object sender, EventArgs a)
        {
            _listaProductoCanastaModel.Clear();
            Navigation.PopModalAsync(false);
        }

        /// <summary>
        /// Shows the empty list first and then empties the cart itself; OnAppearing binds the now
        /// empty cart again on the next appearance.
        /// </summary>
        public void LimpiarLista()
        {
            lsvProductos.ItemsSource = _listaProductoCanastaModelLimpia;
            _listaProductoCanastaModel.Clear();
        }

        /// <summary>
        /// Records a sale for the fiscal printer path. It works out the totals, asks for the
        /// payment amount, rejects an amount below the money total, registers the header and its
        /// details, calls RegistrarVentaCanastaFiscal with the amount, shows a success message and
        /// closes the page, and only then builds and stores the receipt text. No customer, NIT or
        /// position is recorded, and the receipt number shown is the stored number plus one.
        /// </summary>
        public async Task ImpresionFiscal()
        {

            // Read again here rather than passed in, so it reflects the stored setting at the
            // moment this method runs.
            var impuestoIncluido = false;
            if (Application.Current.Properties.ContainsKey("Impuesto"))
            {
                impuestoIncluido = Convert.ToBoolean(Application.Current.Properties["Impuesto"]);
            }

            ProductoCanasta productoCanasta = new ProductoCanasta(_ip, _user, _pass);

            decimal totalImpuestos = 0;
            decimal totalBase = 0;
            decimal totalDinero = 0;

            if (impuestoIncluido)
            {
                foreach (var productoCanastaModel in _listaProductoCanastaModel)
                {
                    totalBase += productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                    totalImpuestos += productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                    totalDinero += productoCanastaModel.PrecioVenta;
                }
            }
            else
            {
                foreach (var productoCanastaModel in _listaProductoCanastaModel)
                {
                    // Unlike the other sale paths, rounding here uses
                    // MidpointRounding.AwayFromZero. For PrecioVenta 12.5 and Impuesto 1, the raw
                    // tax 0.125 becomes 0.13 here but 0.12 in btnFacturar_Click.
                    productoCanastaModel.ValorImpuesto = Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2, MidpointRounding.AwayFromZero);
                    totalBase += productoCanastaModel.PrecioVenta;
                    totalImpuestos += Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2, MidpointRounding.AwayFromZero);
                    totalDinero += Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2, MidpointRounding.AwayFromZero) + productoCanastaModel.PrecioVenta;
                }
            }

            // The format "00.00" always shows two decimals and at least two digits before the
            // separator: 5.5 shows as 05.50 and 119 as 119.00. The separator follows the current
            // culture.
            var result = await UserDialogs.Instance.PromptAsync(new PromptConfig
            {
                InputType = InputType.DecimalNumber,
                IsCancellable = true,
                Message = "Valor Forma Pago mayor o igual a " + _moneda + " " + totalDinero.ToString("00.00") + "  :"
            });

            // Cancelling the payment prompt returns without any message and without registering
            // anything.
            if (result.Ok)
            {
                if (string.IsNullOrEmpty(result.Text))
                {
                    await DisplayAlert("Información", "Debe ingresar el valor de la forma de pago", "OK");
                }
                else
                {
                    // Convert.ToDecimal parses with the current culture and throws on text it
                    // cannot read. An amount equal to the total is accepted: for a total of 119,
                    // typing 119 goes on to the sale.
                    if (Convert.ToDecimal(result.Text) < totalDinero)
                    {
                        await DisplayAlert("Información", "La Forma de Pago debe ser mayor o igual a " + _moneda + " " + totalDinero.ToString("00.00"), "OK");
                    }
                    else
                    {
                        decimal valorPago = Convert.ToDecimal(result.Text);
                        // The payment amount is passed on as text in the same two-decimal format,
                        // for example 120 becomes 120.00 and 7.25 becomes 07.25.
                        string strValorPago = valorPago.ToString("00.00");
                        RegistrarVentaCanastaModel registrarVentaCanastaModel = new RegistrarVentaCanastaModel();
                        var idTurno = 0;
                        var numeroFactura = 0;
                        var idFactura = 0;

                        if (Application.Current.Properties.ContainsKey("IdTurno"))
                        {
                            idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
                        }

                        if (Application.Current.Properties.ContainsKey("NumeroFactura"))
                        {
                            numeroFactura = Convert.ToInt32(Application.Current.Properties["NumeroFactura"]);
                        }

                        if (Application.Current.Properties.ContainsKey("IdFactura"))
                        {
                            idFactura = Convert.ToInt32(Application.Current.Properties["IdFactura"]);
                        }

                        // No lookup follows the registration in this path, so the stored number
                        // plus one is what the success message and the receipt text show.
                        registrarVentaCanastaModel.NumeroFactura = numeroFactura + 1;
                        registrarVentaCanastaModel.IdFactura = idFactura;
                        registrarVentaCanastaModel.IdTurno = idTurno;
                        // The fiscal path always records position 0 and sets no Cliente or Nit on
                        // the sale.
                        registrarVentaCanastaModel.IdPosicion = 0;
                        registrarVentaCanastaModel.IdEstadoTransaccion = 2;
                        registrarVentaCanastaModel.TotalDinero = totalDinero;
                        registrarVentaCanastaModel.TotalBase = totalBase;
                        registrarVentaCanastaModel.TotalImpuesto = totalImpuestos;


                        // The header is registered before the details because each detail row
                        // carries the returned id.
                        var idTransaccion = productoCanasta.RegistrarVentaCanasta(registrarVentaCanastaModel);

                        if (impuestoIncluido)
                        {
                            foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                            {
                                RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                detalleTransaccionModel.TotalRegistrado = productoCanastaModel.PrecioVenta;
                                detalleTransaccionModel.Impuesto = productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                                detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                                detalleTransaccionModel.IdTransaccion = idTransaccion;
                                detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                            }
                        }
                        else
                        {
                            // Detail rows use the same away-from-zero rounding as the totals
                            // above, so the rows add up to the header totals.
                            foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                            {
                                RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                detalleTransaccionModel.TotalRegistrado =
                                    Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2, MidpointRounding.AwayFromZero) + productoCanastaModel.PrecioVenta;
                                detalleTransaccionModel.Impuesto =
                                    Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2, MidpointRounding.AwayFromZero);
                                detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta;
                                detalleTransaccionModel.IdTransaccion = idTransaccion;
                                detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                            }
                        }


                        // Called after all details are registered, with the new transaction id and
                        // the payment text built above.
                        productoCanasta.RegistrarVentaCanastaFiscal(registrarVentaCanastaModel, idTransaccion, strValorPago);


                        // The message and the closing of the page happen before the receipt text
                        // is built; what follows runs after the page has been popped.
                        await DisplayAlert("Información", "Recibo No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generado satisfactoriamente", "OK");
                        await Navigation.PopModalAsync();


                        var userVendedor = "";
                        if (Application.Current.Properties.ContainsKey("Vendedor"))
                        {
                            userVendedor = Application.Current.Properties["Vendedor"].ToString();
                        }
                        // As in the other paths, a null configuration skips the receipt; here no
                        // message is shown on that path either way.
                        var canastaConfiguracionModel = productoCanasta.BuscarCanastaConfiguracion();
                        if (canastaConfiguracionModel != null)
                        {
                            var valor = Convert.ToInt32(canastaConfiguracionModel.Valor);
                            FacturaImpresionVenta print = new FacturaImpresionVenta();
                            var data = print.CargarDatosVentaCanasta(registrarVentaCanastaModel, _listaProductoCanastaModel, userVendedor, valor, _moneda, impuestoIncluido);
                            if (!string.IsNullOrEmpty(data))
                            {
                                // The result of InsertarReciboFiscal is not checked, so the user
                                // sees the same success message whether or not the receipt text
                                // was stored.
                                productoCanasta.InsertarReciboFiscal(data, registrarVentaCanastaModel);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Closes a sale charged to an account. Its checks run in this order: cart not empty, shift
        /// open, an ID and password entered, a valid position for the first line's island, and then
        /// the account checks on the result of ValidarCupoCredito. Only prepaid, credit and private
        /// account types register a sale; each failed check shows its own message and nothing is
        /// registered.
        /// </summary>
        private async void btnFacturarCliente_Click(object sender, EventArgs a)
        {

            if (canClick)
            {
                canClick = false;
                // Read before any dialog, so the value is the one stored when the button is
                // tapped.
                var impuestoIncluido = false;
                if (Application.Current.Properties.ContainsKey("Impuesto"))
                {
                    impuestoIncluido = Convert.ToBoolean(Application.Current.Properties["Impuesto"]);
                }
                // Unlike btnFacturar_Click, the empty cart is checked first, before any dialog or
                // database call.
                if (_listaProductoCanastaModel.Count > 0)
                {
                    FormaPagoService formaPagoService = new FormaPagoService(_ip, _user, _pass);
                    if (formaPagoService.ValidarTurnoAbierto(_idTurno))
                    {


                        // The ID typed here is sent to ValidarCupoCredito and later stored as the
                        // sale's Serial.
                        var result = await UserDialogs.Instance.LoginAsync("LOGIN", "Ingrese ID y Password para validar venta canasta cliente");
                        if (result.Ok)
                        {
                            // Either field blank shows one message and ends the handler; a
                            // cancelled login ends it silently.
                            if (string.IsNullOrEmpty(result.LoginText) || string.IsNullOrEmpty(result.Password))
                            {
                                await DisplayAlert("Informacion", "Ingrese ID o password", "OK");
                            }
                            else
                            {
                                List<PosicionIslaModel> listaPosicionIslaModels = new List<PosicionIslaModel>();
                                ProductoCanasta productoCanasta = new ProductoCanasta(_ip, _user, _pass);
                                // As in btnFacturar_Click, the island comes from the first cart
                                // line and the typed position must belong to it or be 0.
                                listaPosicionIslaModels = productoCanasta.BuscarPosicionIsla(_listaProductoCanastaModel[0].NumeroIsla);

                                if (listaPosicionIslaModels.Count > 0)
                                {
                                    var posiciones = "0";
                                    foreach (PosicionIslaModel posicion in listaPosicionIslaModels)
                                    {
                                        posiciones = posiciones + " " + posicion.IdPosicion.ToString();
                                    }
                                    listaPosicionIslaModels.Add(new PosicionIslaModel { IdPosicion = 0, IdDispensador = 0, IdIsla = 0, NumeroComunicacion = 0, NumeroIsla = 0 });

                                    var resultado = await UserDialogs.Instance.PromptAsync(new PromptConfig
                                    {
                                        InputType = InputType.Number,
                                        IsCancellable = true,
                                        Message = "Digite numero Posicion para Impresión: " + posiciones
                                    });

                                    if (resultado.Ok)
                                    {
                                        if (string.IsNullOrEmpty(resultado.Text))
                                        {
                                            await DisplayAlert("Información", "Debe ingresar una posición para imprimir", "OK");
                                        }
                                        else
                                        {
                                            bool valida = false;
                                            foreach (PosicionIslaModel item in listaPosicionIslaModels)
                                            {
                                                // Unparsable text throws here, and with no break
                                                // each matching entry runs the account checks and
                                                // registration once.
                                                if (item.IdPosicion == Convert.ToInt32(resultado.Text))
                                                {
                                                    valida = true;
                                                    // The account is looked up only after the position
                                                    // is accepted. The checks below are nested in this
                                                    // order: identifier active, vehicle not blocked,
                                                    // vehicle exists, validity date in the future,
                                                    // account not blocked, account exists; the first one
                                                    // that fails shows its message.
                                                    CuentaModel cuentaModel = productoCanasta.ValidarCupoCredito(result.LoginText, result.Password);
                                                    if (cuentaModel.IdentificadorVehiculoActivo == true)
                                                    {
                                                        if (cuentaModel.BloqueoVehiculo == false)
                                                        {
                                                            if (cuentaModel.Existevehiculo == true)
                                                            {
                                                                var fechaActual = DateTime.Now;
                                                                // The comparison is strict and uses the local time
                                                                // of day, so an account whose FechaVigenciaCuenta is
                                                                // at or before this moment is treated as expired.
                                                                if (cuentaModel.FechaVigenciaCuenta > fechaActual)
                                                                {
                                                                    if (cuentaModel.BloqueoCuenta == false)
                                                                    {
                                                                        if (cuentaModel.ExisteCuenta == true)
                                                                        {
                                                                            decimal totalImpuestos = 0;
                                                                            decimal totalBase = 0;
                                                                            decimal totalDinero = 0;
                                                                            if (impuestoIncluido)
                                                                            {
                                                                                foreach (var productoCanastaModel in _listaProductoCanastaModel)
                                                                                {
                                                                                    totalBase += productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                                                                                    totalImpuestos += productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                                                                                    totalDinero += productoCanastaModel.PrecioVenta;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // ValorImpuesto, totalImpuestos and totalDinero all
                                                                                // use Math.Round's default to-even mode, as the
                                                                                // detail lines below do. For example, a raw tax of
                                                                                // 0.025 adds 0.02 to both the money and tax totals.
                                                                                foreach (var productoCanastaModel in _listaProductoCanastaModel)
                                                                                {
                                                                                    productoCanastaModel.ValorImpuesto = Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                                    totalBase += productoCanastaModel.PrecioVenta;
                                                                                    totalImpuestos += Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                                    totalDinero += Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2) + productoCanastaModel.PrecioVenta;
                                                                                }
                                                                            }

                                                                            // Prepaid and credit accounts require the credit limit
                                                                            // to cover the total. Private accounts are handled
                                                                            // below without that check. Any other type registers
                                                                            // nothing and shows no message.
                                                                            if (cuentaModel.IdTipoTransaccion == (int)TipoTransaccionEnum.PrepagoLocal || cuentaModel.IdTipoTransaccion == (int)TipoTransaccionEnum.CreditoLocal)
                                                                            {
                                                                                // Equality passes: a limit of 119 with a money total
                                                                                // of 119 is accepted and the recorded Saldo is 0.
                                                                                if (cuentaModel.CupoCuenta >= totalDinero)
                                                                                {
                                                                                    RegistrarVentaCanastaModel registrarVentaCanastaModel = new RegistrarVentaCanastaModel();
                                                                                    var idTurno = 0;
                                                                                    var numeroFactura = 0;
                                                                                    var idFactura = 0;
                                                                                    if (Application.Current.Properties.ContainsKey("IdTurno"))
                                                                                    {
                                                                                        idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
                                                                                    }

                                                                                    if (Application.Current.Properties.ContainsKey("NumeroFactura"))
                                                                                    {
                                                                                        numeroFactura = Convert.ToInt32(Application.Current.Properties["NumeroFactura"]);
                                                                                    }

                                                                                    if (Application.Current.Properties.ContainsKey("IdFactura"))
                                                                                    {
                                                                                        idFactura = Convert.ToInt32(Application.Current.Properties["IdFactura"]);
                                                                                    }

                                                                                    registrarVentaCanastaModel.NumeroFactura = numeroFactura + 1;
                                                                                    registrarVentaCanastaModel.IdFactura = idFactura;
                                                                                    registrarVentaCanastaModel.IdTurno = idTurno;
                                                                                    registrarVentaCanastaModel.IdPosicion = item.IdPosicion;
                                                                                    registrarVentaCanastaModel.IdEstadoTransaccion = 2;
                                                                                    registrarVentaCanastaModel.TotalDinero = totalDinero;
                                                                                    registrarVentaCanastaModel.TotalBase = totalBase;
                                                                                    registrarVentaCanastaModel.TotalImpuesto = totalImpuestos;
                                                                                    // Account fields from the lookup go on the sale so
                                                                                    // that the client receipt can show them.
                                                                                    registrarVentaCanastaModel.Idcuenta = cuentaModel.Idcuenta;
                                                                                    registrarVentaCanastaModel.IdIdentificador = cuentaModel.IdIdentificador;
                                                                                    registrarVentaCanastaModel.NombreCuenta = cuentaModel.NombreCuenta;
                                                                                    registrarVentaCanastaModel.Placa = cuentaModel.PlacaVehiculo;
                                                                                    registrarVentaCanastaModel.Serial = result.LoginText;
                                                                                    registrarVentaCanastaModel.TipoCuenta = cuentaModel.TipoTransaccion;
                                                                                    // Stores the remaining limit as text. A limit of
                                                                                    // 500.00 and a total of 119 give 381.00; the
                                                                                    // decimals shown follow the scale of the values.
                                                                                    registrarVentaCanastaModel.Saldo = (cuentaModel.CupoCuenta - totalDinero).ToString();

                                                                                    // The client registration returns the id used for
                                                                                    // the detail rows. No invoice number lookup follows,
                                                                                    // so the number shown is the stored number plus one.
                                                                                    var idTransaccion = productoCanasta.RegistrarVentaCanastaCliente(registrarVentaCanastaModel);

                                                                                    if (impuestoIncluido)
                                                                                    {
                                                                                        foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                                                                                        {
                                                                                            RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                                                                            detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                                                                            detalleTransaccionModel.TotalRegistrado = productoCanastaModel.PrecioVenta;
                                                                                            detalleTransaccionModel.Impuesto = productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                                                                                            detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                                                                                            detalleTransaccionModel.IdTransaccion = idTransaccion;
                                                                                            detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                                                                            detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                                                                            productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                                                                                        {
                                                                                            RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                                                                            detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                                                                            detalleTransaccionModel.TotalRegistrado =
                                                                                                Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2) + productoCanastaModel.PrecioVenta;
                                                                                            detalleTransaccionModel.Impuesto =
                                                                                                Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                                            detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta;
                                                                                            detalleTransaccionModel.IdTransaccion = idTransaccion;
                                                                                            detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                                                                            detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                                                                            productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                                                                                        }
                                                                                    }

                                                                                    var userVendedor = "";
                                                                                    if (Application.Current.Properties.ContainsKey("Vendedor"))
                                                                                    {
                                                                                        userVendedor = Application.Current.Properties["Vendedor"].ToString();
                                                                                    }
                                                                                    // The rest matches btnFacturar_Click, except that
                                                                                    // the receipt text comes from the client builder,
                                                                                    // which receives the account fields on the sale.
                                                                                    var canastaConfiguracionModel = productoCanasta.BuscarCanastaConfiguracion();
                                                                                    if (canastaConfiguracionModel != null)
                                                                                    {
                                                                                        var valor = Convert.ToInt32(canastaConfiguracionModel.Valor);
                                                                                        FacturaImpresionVenta print = new FacturaImpresionVenta();
                                                                                        var data = print.CargarDatosVentaCanastaCliente(registrarVentaCanastaModel, _listaProductoCanastaModel, userVendedor, valor, _moneda, impuestoIncluido);
                                                                                        if (!string.IsNullOrEmpty(data))
                                                                                        {
                                                                                            bool resultadoInsertarRecibo = productoCanasta.InsertarRecibo(data, registrarVentaCanastaModel);
                                                                                            if (resultadoInsertarRecibo == true)
                                                                                            {
                                                                                                if (valor == 1)
                                                                                                {
                                                                                                    await DisplayAlert("Información", "La factura No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generada satisfactoriamente", "OK");
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    await DisplayAlert("Información", "Recibo No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generado satisfactoriamente", "OK");
                                                                                                }

                                                                                                // The cart still holds the sold lines after the page
                                                                                                // closes; it is not cleared here.
                                                                                                await Navigation.PopModalAsync();
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                await DisplayAlert("Información", "Hubo un error en la generación de la factura o recibo", "OK");
                                                                                            }


                                                                                        }
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // The sale is refused when the limit is below the
                                                                                    // money total; nothing is registered.
                                                                                    await DisplayAlert("Error", "La Cuenta " + cuentaModel.NombreCuenta + " no posee cupo suficiente para la transacción- Cupo : " + cuentaModel.CupoCuenta.ToString(), "OK");
                                                                                }
                                                                            }

                                                                            // A private account skips the credit limit check
                                                                            // entirely. A sale here goes through whatever the total.
                                                                            if (cuentaModel.IdTipoTransaccion == (int)TipoTransaccionEnum.PrivadaLocal)
                                                                            {
                                                                                // Built the same way as the prepaid and credit sale,
                                                                                // except that Saldo below is the full limit rather
                                                                                // than the limit minus the total.
                                                                                RegistrarVentaCanastaModel registrarVentaCanastaModel = new RegistrarVentaCanastaModel();
                                                                                var idTurno = 0;
                                                                                var numeroFactura = 0;
                                                                                var idFactura = 0;
                                                                                if (Application.Current.Properties.ContainsKey("IdTurno"))
                                                                                {
                                                                                    idTurno = Convert.ToInt32(Application.Current.Properties["IdTurno"]);
                                                                                }

                                                                                if (Application.Current.Properties.ContainsKey("NumeroFactura"))
                                                                                {
                                                                                    numeroFactura = Convert.ToInt32(Application.Current.Properties["NumeroFactura"]);
                                                                                }

                                                                                if (Application.Current.Properties.ContainsKey("IdFactura"))
                                                                                {
                                                                                    idFactura = Convert.ToInt32(Application.Current.Properties["IdFactura"]);
                                                                                }

                                                                                registrarVentaCanastaModel.NumeroFactura = numeroFactura + 1;
                                                                                registrarVentaCanastaModel.IdFactura = idFactura;
                                                                                registrarVentaCanastaModel.IdTurno = idTurno;
                                                                                registrarVentaCanastaModel.IdPosicion = item.IdPosicion;
                                                                                registrarVentaCanastaModel.IdEstadoTransaccion = 2;
                                                                                registrarVentaCanastaModel.TotalDinero = totalDinero;
                                                                                registrarVentaCanastaModel.TotalBase = totalBase;
                                                                                registrarVentaCanastaModel.TotalImpuesto = totalImpuestos;
                                                                                registrarVentaCanastaModel.Idcuenta = cuentaModel.Idcuenta;
                                                                                registrarVentaCanastaModel.IdIdentificador = cuentaModel.IdIdentificador;
                                                                                registrarVentaCanastaModel.NombreCuenta = cuentaModel.NombreCuenta;
                                                                                registrarVentaCanastaModel.Placa = cuentaModel.PlacaVehiculo;
                                                                                registrarVentaCanastaModel.Serial = result.LoginText;
                                                                                registrarVentaCanastaModel.TipoCuenta = cuentaModel.TipoTransaccion;
                                                                                // Stores the limit unchanged, for example 500.00
                                                                                // stays 500.00 after a sale of 119.
                                                                                registrarVentaCanastaModel.Saldo = cuentaModel.CupoCuenta.ToString();

                                                                                var idTransaccion = productoCanasta.RegistrarVentaCanastaCliente(registrarVentaCanastaModel);

                                                                                if (impuestoIncluido)
                                                                                {
                                                                                    foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                                                                                    {
                                                                                        RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                                                                        detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                                                                        detalleTransaccionModel.TotalRegistrado = productoCanastaModel.PrecioVenta;
                                                                                        detalleTransaccionModel.Impuesto = productoCanastaModel.PrecioVenta - (productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100)));
                                                                                        detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta / (1 + (productoCanastaModel.Impuesto / 100));
                                                                                        detalleTransaccionModel.IdTransaccion = idTransaccion;
                                                                                        detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                                                                        detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                                                                        productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    foreach (ProductoCanastaModel productoCanastaModel in _listaProductoCanastaModel)
                                                                                    {
                                                                                        RegistrarDetalleTransaccionModel detalleTransaccionModel = new RegistrarDetalleTransaccionModel();
                                                                                        detalleTransaccionModel.Cantidad = productoCanastaModel.Cantidad;
                                                                                        detalleTransaccionModel.TotalRegistrado =
                                                                                            Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2) + productoCanastaModel.PrecioVenta;
                                                                                        detalleTransaccionModel.Impuesto =
                                                                                            Math.Round(productoCanastaModel.PrecioVenta * productoCanastaModel.Impuesto / 100, 2);
                                                                                        detalleTransaccionModel.Base = productoCanastaModel.PrecioVenta;
                                                                                        detalleTransaccionModel.IdTransaccion = idTransaccion;
                                                                                        detalleTransaccionModel.IdProductoCanasta = productoCanastaModel.Id;
                                                                                        detalleTransaccionModel.IdAlmacen = productoCanastaModel.IdAlmacen;
                                                                                        productoCanasta.RegistrarDetalleTransaccion(detalleTransaccionModel);

                                                                                    }
                                                                                }

                                                                                var userVendedor = "";
                                                                                if (Application.Current.Properties.ContainsKey("Vendedor"))
                                                                                {
                                                                                    userVendedor = Application.Current.Properties["Vendedor"].ToString();
                                                                                }
                                                                                var canastaConfiguracionModel = productoCanasta.BuscarCanastaConfiguracion();
                                                                                if (canastaConfiguracionModel != null)
                                                                                {
                                                                                    var valor = Convert.ToInt32(canastaConfiguracionModel.Valor);
                                                                                    FacturaImpresionVenta print = new FacturaImpresionVenta();
                                                                                    // The private account receipt uses the same client
                                                                                    // builder and the same stored-number-plus-one value
                                                                                    // as the prepaid and credit case.
                                                                                    var data = print.CargarDatosVentaCanastaCliente(registrarVentaCanastaModel, _listaProductoCanastaModel, userVendedor, valor, _moneda, impuestoIncluido);
                                                                                    if (!string.IsNullOrEmpty(data))
                                                                                    {
                                                                                        bool resultadoInsertarRecibo = productoCanasta.InsertarRecibo(data, registrarVentaCanastaModel);
                                                                                        if (resultadoInsertarRecibo == true)
                                                                                        {
                                                                                            if (valor == 1)
                                                                                            {
                                                                                                await DisplayAlert("Información", "La factura No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generada satisfactoriamente", "OK");
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                await DisplayAlert("Información", "Recibo No." + registrarVentaCanastaModel.NumeroFactura.ToString() + " fue generado satisfactoriamente", "OK");
                                                                                            }

                                                                                            await Navigation.PopModalAsync();
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            await DisplayAlert("Información", "Hubo un error en la generación de la factura o recibo", "OK");
                                                                                        }


                                                                                    }
                                                                                }
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            // These messages answer the nested account checks
                                                                            // above, innermost first; only the first failing
                                                                            // check is reported.
                                                                            await DisplayAlert("Error", "La Cuenta no existe", "OK");
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        await DisplayAlert("Error", "La Cuenta esta Bloqueda", "OK");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    await DisplayAlert("Error", "Fecha de Vigencia de la Cuenta esta vencida", "OK");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                await DisplayAlert("Error", "El Vehiculo no existe", "OK");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            await DisplayAlert("Error", "El vehiculo esta bloqueado", "OK");
                                                        }

                                                    }
                                                    else
                                                    {
                                                        await DisplayAlert("Error", "El identificador del vehiculo no existe en base de datos o esta inactivo", "OK");
                                                    }

                                                }
                                            }
                                            // Shown when no entry matched the typed position,
                                            // after any matching entries have already run.
                                            if (valida == false)
                                            {
                                                await DisplayAlert("Informacion", "La posicion: " + resultado.Text + " no corresponde a la Isla ", "OK");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Shown when the first line's island has no positions; the
                                    // login was accepted but the account is never looked up.
                                    await DisplayAlert("Informacion", "La isla: " + _listaProductoCanastaModel[0].NumeroIsla.ToString() + " no tiene posiciones asociadas verifique en el sistema TELVAVIO", "OK");
                                }
                            }
                        }
                    }
                    else
                    {
                        // A closed shift is reported before the login prompt, so no credentials
                        // are asked for.
                        await DisplayAlert("Error", "El turno ya se encuentra cerrado, no es posible realizar ventas de canasta", "OK");
                    }


                }
                else
                {
                    await DisplayAlert("Información", "El carrito no posee productos para facturar, agregue productos al carrito", "OK");
                }
                // Re-enables both sale buttons on every path that ends without an exception,
                // including a cancelled login or prompt.
                canClick = true;
            }
        }
    }
}
