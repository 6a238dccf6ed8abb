/*
 * Login screen with three buttons, each gated by the typed username and password. Config compares
 * them with values kept in Application.Current.Properties and opens the database settings page.
 * Admin validates the admin login against the database, asks for an island number and replaces
 * this page with the admin menu. Login looks up the seller's islands on an open shift, deals with
 * a session already open, records a new session for this device and replaces this page with the
 * seller menu. A shared canClick flag ignores taps while a handler is running, and successful
 * logins keep credentials and the chosen island in static App members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using Acr.UserDialogs;
using Plugin.VersionTracking;

namespace VelnoTo.Droid.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Shared by all three handlers: each sets it false on entry and true at its end, so a
        /// second tap while a dialog is awaited is ignored rather than opening a second prompt or
        /// session.
        /// </summary>
        private bool canClick = true;
        /// <summary>
        /// Empty until the constructor finds stored values. Only _ip is checked by the login and
        /// admin handlers, which stop with a message when it is empty.
        /// </summary>
        string _ip = "";
        string _user = "";
        string _pass = "";

        public LoginPage()
        {
            InitializeComponent();

            // Rewritten on every construction, replacing any earlier value; click_Config compares
            // the entries against these two properties.
            Application.Current.Properties["Usuario"] = "63190";
            Application.Current.Properties["Password"] = "<CONFIG_PASSWORD>";

            // Any idiom other than Phone, such as Tablet or Desktop, takes the T image set.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                btn_Ok.Image = "POk.png";
                btn_Config.Image = "PConfiguracion.png";
                btn_Admin.Image = "PIngresoStock.png";
            }

            else
            {
                btn_Ok.Image = "TOk.png";
                btn_Config.Image = "TConfiguracion.png";
                btn_Admin.Image = "TIngresoStock.png";
            }

           
   
            // Read only here, so connection values stored after this page is built are not seen by
            // its handlers until a new LoginPage is created.
            if (Application.Current.Properties.ContainsKey("DireccionIp")){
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

            // Shows the installed app version reported by the version-tracking plugin.
            Version.Text = CrossVersionTracking.Current.CurrentVersion;

        }

        /// <summary>
        /// Admin path, checked in order: both entries filled, a database address configured, the
        /// admin login accepted with no database error, at least one island existing, then a typed
        /// island number that matches one of them.
        /// </summary>
        async void click_Admin(object sender, EventArgs args)
        {

            if (canClick)
            {
                canClick = false;
                // Either field empty stops here, before any database call is made.
                if (string.IsNullOrEmpty(UsuarioEntry.Text) || string.IsNullOrEmpty(PasswordEntry.Text))
                {
                    await DisplayAlert("Informacion", "Ingrese usuario o password", "OK");
                }
                else
                {
                    if (string.IsNullOrEmpty(_ip))
                    {
                        await DisplayAlert("Información", "Debe ingresar los datos de conexion a la Base de datos", "OK");
                    }
                    else
                    {
                        // Both objects are built on each tap from the connection values read in
                        // the constructor.
                        ProductoCanasta productoCanastaRepository = new ProductoCanasta(_ip, _user, _pass);
                        SesionVelnoToService sesionVelnoToService = new SesionVelnoToService(_ip, _user, _pass);
                        string mensajeSQL = "";

                        // LoginAdmin writes database error text into mensajeSQL through ref; the
                        // returned bool is only used when that text stays empty, so a connection
                        // failure never reads as a wrong password.
                        var UserValido = sesionVelnoToService.LoginAdmin(UsuarioEntry.Text, PasswordEntry.Text, ref mensajeSQL);
                        if (string.IsNullOrEmpty(mensajeSQL))
                        {
                            if (UserValido)
                            {

                                List<IslaModel> islasModel = productoCanastaRepository.ObtenerIslas();

                                // No islands means no admin menu can be opened, because the menu
                                // needs an island number.
                                if (islasModel.Count <= 0)
                                {

                                    await DisplayAlert("Informacion", "No existen Islas creadas", "OK");

                                }
                                else
                                {
                                    // Builds the choice list for the prompt; islands 1, 2 and 5
                                    // give " 1 2 5", appended after the colon.
                                    string numeroIslasStr = "";

                                    foreach (IslaModel itemV in islasModel)
                                    {
                                        numeroIslasStr = numeroIslasStr + " " + itemV.NumeroIsla.ToString();

                                    }
                                    // The number keyboard only limits what can be typed, and the
                                    // prompt can be cancelled.
                                    var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                                    {
                                        InputType = Acr.UserDialogs.InputType.Number,
                                        IsCancellable = true,
                                        Message = "Digite numero isla a trabajar: " + numeroIslasStr
                                    });
                                    // The text is checked before Ok: a cancel with an empty box
                                    // shows the "enter island" message, while a cancel after
                                    // typing shows nothing.
                                    if (!string.IsNullOrEmpty(result.Text))
                                    {
                                        if (result.Ok)
                                        {
                                            bool valida = false;
                                            foreach (IslaModel itemV in islasModel)
                                            {

                                                // Text that is not a whole number in int range matches
                                                // no island. The numeric keyboard set on the prompt
                                                // only limits what can be typed.
                                                if (int.TryParse(result.Text, out int numeroIsla) && itemV.NumeroIsla == numeroIsla)
                                                {
                                                    valida = true;
                                                    // Credentials are copied into the static App fields
                                                    // before the entries are cleared, so clearing does
                                                    // not lose them.
                                                    App._Usuario = UsuarioEntry.Text;
                                                    App._Password = PasswordEntry.Text;
                                                    UsuarioEntry.Text = string.Empty;
                                                    PasswordEntry.Text = string.Empty;

                                                    App.IsUserLoggedIn = true;

                                                    // Inserting the menu below this page and then
                                                    // popping this page replaces the login page, so Back
                                                    // from the menu does not return here.
                                                    Navigation.InsertPageBefore(new MenuAdminPage(itemV.NumeroIsla), this);
                                                    await Navigation.PopAsync();
                                                }
                                            }

                                            // Still false when no island matched, including text
                                            // that did not parse as a number.
                                            if (!valida)
                                            {
                                                await DisplayAlert("Informacion", "Isla numero: " + result.Text + " no corresponde a las islas creadas", "OK");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert("Información", "Ingrese número Isla", "OK");
                                    }

                                }

                            }
                            else
                            {
                                await DisplayAlert("Información", "Usuario o Password incorrecto", "OK");
                            }
                        }
                        else
                        {
                            // The database's own error text is placed before the generic
                            // connection message.
                            await DisplayAlert("Información", " " + mensajeSQL + " Error en la conexión a la base de datos, verifique la IP y las Credenciales de Conexión", "OK");
                        }
                    }
                }

                // Reached after every branch above, so the buttons respond again once the awaited
                // alerts and prompts finish.
                canClick = true;
            }


        }


        /// <summary>
        /// Seller path: validate entries and address, load the seller's islands on an open shift,
        /// then read the current session state for this user. With no open session a new one is
        /// recorded; with one open on this same device it is closed and a new one started; with one
        /// open on another device the login is refused.
        /// </summary>
        async void click_Login(object sender, EventArgs args)
        {

            if (canClick)
            {
                canClick = false;



                if (string.IsNullOrEmpty(UsuarioEntry.Text) || string.IsNullOrEmpty(PasswordEntry.Text))
                {
                    await DisplayAlert("Informacion", "Ingrese usuario o password", "OK");
                }
                else
                {
                    if (string.IsNullOrEmpty(_ip))
                    {
                        await DisplayAlert("Información", "Debe ingresar los datos de conexion a la Base de datos", "OK");
                    }
                    else
                    {
                        ProductoCanasta productoCanastaRepository = new ProductoCanasta(_ip, _user, _pass);
                        SesionVelnoToService sesionVelnoToService = new SesionVelnoToService(_ip, _user, _pass);
                        string mensajeSQL = "";
                        // Identifies this device; it is stored with a new session and compared
                        // against the device of an already open session.
                        string idEquipo = App._IdEquipo;


                        // One row per island the seller may work, each carrying the island, shift
                        // and seller ids. Database failures come back as text in mensajeSQL; an
                        // empty list with no message is reported as no open shift or a wrong
                        // password.
                        List<VendedorIslaModel> vendedorIslas = productoCanastaRepository.LoginVendedor(UsuarioEntry.Text, PasswordEntry.Text, ref mensajeSQL);

                        if (string.IsNullOrEmpty(mensajeSQL))
                        {
                            if (vendedorIslas.Count > 0)
                            {
                                //  valida la si existe inicio de sesion con ese usuario
                                SesionVelnoToModel sesionVelnoToModel = sesionVelnoToService.ValidarSesionAbierta(UsuarioEntry.Text, PasswordEntry.Text, ref mensajeSQL, idEquipo);

                                // A check that failed on the database shows the connection error.
                                if (!string.IsNullOrEmpty(mensajeSQL))
                                {
                                    await DisplayAlert("Información", "Error en la conexión a la base de datos, verifique la IP y las Credenciales de Conexión", "OK");
                                }
                                else if (sesionVelnoToModel.IdEstadoSesion == 0)
                                {

                                    // Name and surname come from the first row; the island, shift
                                    // and seller ids are filled in once the island is known.
                                    var vendedorIslaModel = new VendedorIslaModel
                                    {
                                        Nombre = vendedorIslas[0].Nombre,
                                        Apellido = vendedorIslas[0].Apellido
                                    };

                                    // A single row needs no prompt, so its island is used
                                    // directly.
                                    if (vendedorIslas.Count == 1)
                                    {

                                        // Records the session for this seller on this device; on
                                        // false the error is shown and the page stays as it is.
                                        bool inicioSesion = sesionVelnoToService.InsertarSesionVelnoTo(vendedorIslas[0].IdIslero, idEquipo);

                                        if (inicioSesion)
                                        {
                                            App._Usuario = UsuarioEntry.Text;
                                            App._Password = PasswordEntry.Text;
                                            UsuarioEntry.Text = string.Empty;
                                            PasswordEntry.Text = string.Empty;
                                            vendedorIslaModel.IdIsla = vendedorIslas[0].IdIsla;
                                            vendedorIslaModel.NumeroIsla = vendedorIslas[0].NumeroIsla;
                                            vendedorIslaModel.IdTurno = vendedorIslas[0].IdTurno;
                                            // Awaited before navigating, so the seller sees which
                                            // island was assigned before the menu opens.
                                            await DisplayAlert("Informacion", "Vendedor: " + vendedorIslas[0].Nombre + " " + vendedorIslas[0].Apellido + " Isla: " + vendedorIslas[0].NumeroIsla.ToString(), "OK");
                                            // Other pages can read the chosen island through
                                            // App._VendedorIslaModel; MenuPage receives the same
                                            // instance.
                                            App._VendedorIslaModel = vendedorIslaModel;
                                            App.IsUserLoggedIn = true;
                                            Navigation.InsertPageBefore(new MenuPage(vendedorIslaModel), this);
                                            await Navigation.PopAsync();

                                        }
                                        else
                                        {
                                            await DisplayAlert("Error", "Error al insertar el inicio de sesión", "OK");
                                        }
                                    }
                                    else
                                    {
                                        // Same prompt list as the admin path, built from the
                                        // seller's rows; rows 3 and 7 give " 3 7".
                                        string numeroIslasStr = "";

                                        foreach (VendedorIslaModel itemV in vendedorIslas)
                                        {
                                            numeroIslasStr = numeroIslasStr + " " + itemV.NumeroIsla.ToString();
                                        }

                                        var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                                        {
                                            InputType = Acr.UserDialogs.InputType.Number,
                                            IsCancellable = true,
                                            Message = "Digite numero isla a trabajar: " + numeroIslasStr
                                        });
                                        // As in the admin path, a cancel with an empty box shows
                                        // the "enter island" message and a cancel after typing
                                        // shows nothing.
                                        if (!string.IsNullOrEmpty(result.Text))
                                        {
                                            if (result.Ok)
                                            {
                                                bool valida = false;
                                                // Only the first row with the typed number is used, so
                                                // two rows that share a number open one session. Text
                                                // that is not a whole number matches no row.
                                                foreach (VendedorIslaModel itemV in vendedorIslas)
                                                {

                                                    if (int.TryParse(result.Text, out int numeroIsla) && itemV.NumeroIsla == numeroIsla)
                                                    {
                                                        valida = true;
                                                        // The matched row's ids overwrite the blank fields,
                                                        // including IdIslero, which the session insert then
                                                        // uses.
                                                        vendedorIslaModel.NumeroIsla = itemV.NumeroIsla;
                                                        vendedorIslaModel.IdIsla = itemV.IdIsla;
                                                        vendedorIslaModel.IdTurno = itemV.IdTurno;
                                                        vendedorIslaModel.IdIslero = itemV.IdIslero;
                                                        // Shown before the insert, so the seller sees this
                                                        // confirmation even when the insert then fails and
                                                        // the error alert follows.
                                                        await DisplayAlert("Informacion", "Vendedor: " + itemV.Nombre + " " + itemV.Apellido + " Isla: " + itemV.NumeroIsla.ToString(), "OK");



                                                        bool inicioSesion = sesionVelnoToService.InsertarSesionVelnoTo(vendedorIslaModel.IdIslero, idEquipo);

                                                        if (inicioSesion)
                                                        {
                                                            App._Usuario = UsuarioEntry.Text;
                                                            App._Password = PasswordEntry.Text;
                                                            UsuarioEntry.Text = string.Empty;
                                                            PasswordEntry.Text = string.Empty;
                                                            App._VendedorIslaModel = vendedorIslaModel;
                                                            App.IsUserLoggedIn = true;
                                                            Navigation.InsertPageBefore(new MenuPage(vendedorIslaModel), this);
                                                            await Navigation.PopAsync();
                                                        }
                                                        else
                                                        {
                                                            await DisplayAlert("Error", "Error al insertar el inicio de sesión", "OK");
                                                        }
                                                        // Leaves the loop after the first match whether or
                                                        // not the insert succeeded, so a failed insert is
                                                        // reported only once.
                                                        break;

                                                    }
                                                }

                                                if (!valida)
                                                {
                                                    // Shown when no row matched, including text that did
                                                    // not parse as a number.
                                                    await DisplayAlert("Informacion", "Isla numero: " + result.Text + " no corresponde al turno abierto ", "OK");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            await DisplayAlert("Información", "Ingrese número Isla", "OK");
                                        }
                                    }

                                }
                                else
                                {
                                    // A non-zero IdEstadoSesion means a session is already open;
                                    // it can be closed and replaced only when it belongs to this
                                    // same device.
                                    if (idEquipo.Equals(sesionVelnoToModel.IdEquipo))
                                    {
                                        // Closes the old session by its id, then starts a fresh
                                        // one with the rows already loaded, so the seller does not
                                        // have to log in twice.
                                        bool cierreSesion = sesionVelnoToService.CerrarSesion(sesionVelnoToModel.IdSesionUsuario);
                                        // If closing fails, the seller is told and stays on this
                                        // page.
                                        if (cierreSesion)
                                        {
                                            IniciarSesion(vendedorIslas);
                                        }
                                        else
                                        {
                                            await DisplayAlert("Error", "No se puede cerrar sesión", "OK");
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert("Información", "Ud. tiene una sesión abierta en otro equipo, cierre la sesión en el otro equipo", "OK");
                                    }

                                }


                            }
                            else
                            {
                                // No rows and no database error: the seller has no open shift or
                                // the password did not match.
                                await DisplayAlert("Informacion", "Vendedor: " + UsuarioEntry.Text + " no tiene turno abierto, abrir turno desde TELVAVIO o el password esta errado", "OK");
                            }
                        }
                        else
                        {
                            // Database failure while loading the seller's islands.
                            await DisplayAlert("Información", "Error en la conexión a la base de datos, verifique la IP y las Credenciales de Conexión", "OK");
                        }

                    }
                }

                canClick = true;
            }
        }

        /// <summary>
        /// Opens the database settings page only when the entries equal the Usuario and Password
        /// properties set in the constructor; no database call is made.
        /// </summary>
        async void click_Config(object sender, EventArgs args)
        {
            if (canClick)
            {
                canClick = false;
                string usuario = "";
                string password = "";

                // Defaults stay empty when a property is missing, and since empty entries are
                // rejected below, a missing property can never be matched.
                if (Application.Current.Properties.ContainsKey("Usuario"))
                {
                    usuario = Convert.ToString(Application.Current.Properties["Usuario"]);
                }
                if (Application.Current.Properties.ContainsKey("Password"))
                {
                    password = Convert.ToString(Application.Current.Properties["Password"]);
                }



                if (string.IsNullOrEmpty(UsuarioEntry.Text) || string.IsNullOrEmpty(PasswordEntry.Text))
                {
                    await DisplayAlert("Informacion", "Ingrese usuario o password", "OK");
                }
                else
                {
                    if (UsuarioEntry.Text == usuario && PasswordEntry.Text == password)
                    {
                        // Cleared before navigating, so the credentials are not left on screen
                        // when the user comes back.
                        UsuarioEntry.Text = string.Empty;
                        PasswordEntry.Text = string.Empty;
                        // Pushed rather than swapped in, so Back returns to this login page.
                        await Navigation.PushAsync(new ConfiguracionBDPage());
                    }
                    else
                    {
                        await DisplayAlert("Información", "Usuario o password invalido", "OK");
                    }

                }

                canClick = true;
            }



        }

        /// <summary>
        /// Starts a session after an old one on this device has been closed. It follows the same
        /// single-island and prompted paths as click_Login. The list must not be empty, because
        /// element 0 is read before the count is checked; its only caller passes it after checking
        /// that the count is above zero.
        /// </summary>
        private async void IniciarSesion(List<VendedorIslaModel> listaVendedorIslaModels)
        {
            // A new service is built from the same connection values the caller used.
            SesionVelnoToService sesionVelnoToService = new SesionVelnoToService(_ip, _user, _pass);
            string idEquipo = App._IdEquipo;
            var vendedorIslaModel = new VendedorIslaModel
            {
                Nombre = listaVendedorIslaModels[0].Nombre,
                Apellido = listaVendedorIslaModels[0].Apellido
            };

            // One row means no prompt: the session is recorded for that row's seller and the menu
            // opens on its island.
            if (listaVendedorIslaModels.Count == 1)
            {

                bool inicioSesion = sesionVelnoToService.InsertarSesionVelnoTo(listaVendedorIslaModels[0].IdIslero, idEquipo);
                if (inicioSesion)
                {
                    App._Usuario = UsuarioEntry.Text;
                    App._Password = PasswordEntry.Text;
                    UsuarioEntry.Text = string.Empty;
                    PasswordEntry.Text = string.Empty;
                    vendedorIslaModel.IdIsla = listaVendedorIslaModels[0].IdIsla;
                    vendedorIslaModel.NumeroIsla = listaVendedorIslaModels[0].NumeroIsla;
                    vendedorIslaModel.IdTurno = listaVendedorIslaModels[0].IdTurno;
                    await DisplayAlert("Informacion", "Vendedor: " + listaVendedorIslaModels[0].Nombre + " " + listaVendedorIslaModels[0].Apellido + " Isla: " + listaVendedorIslaModels[0].NumeroIsla.ToString(), "OK");
                    App._VendedorIslaModel = vendedorIslaModel;
                    App.IsUserLoggedIn = true;
                    // Replaces the login page with the seller menu, as in click_Login.
                    Navigation.InsertPageBefore(new MenuPage(vendedorIslaModel), this);
                    await Navigation.PopAsync();

                }
                else
                {
                    await DisplayAlert("Error", "Error al insertar el inicio de sesión", "OK");
                }
            }
            else
            {
                // Builds the island list for the prompt, as in click_Login.
                string numeroIslasStr = "";

                foreach (VendedorIslaModel itemV in listaVendedorIslaModels)
                {
                    numeroIslasStr = numeroIslasStr + " " + itemV.NumeroIsla.ToString();
                }

                var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                {
                    InputType = Acr.UserDialogs.InputType.Number,
                    IsCancellable = true,
                    Message = "Digite numero isla a trabajar: " + numeroIslasStr
                });
                // A cancel with an empty box shows the "enter island" message; a cancel after
                // typing does nothing.
                if (!string.IsNullOrEmpty(result.Text))
                {
                    if (result.Ok)
                    {
                        bool valida = false;
                        foreach (VendedorIslaModel itemV in listaVendedorIslaModels)
                        {

                            // Text that is not a whole number in int range matches no row; only the
                            // first row with the typed number is used.
                            if (int.TryParse(result.Text, out int numeroIsla) && itemV.NumeroIsla == numeroIsla)
                            {
                                valida = true;
                                vendedorIslaModel.NumeroIsla = itemV.NumeroIsla;
                                vendedorIslaModel.IdIsla = itemV.IdIsla;
                                vendedorIslaModel.IdTurno = itemV.IdTurno;
                                vendedorIslaModel.IdIslero = itemV.IdIslero;
                                await DisplayAlert("Informacion", "Vendedor: " + itemV.Nombre + " " + itemV.Apellido + " Isla: " + itemV.NumeroIsla.ToString(), "OK");


                                //Abrir la sesión sql
                                bool inicioSesion = sesionVelnoToService.InsertarSesionVelnoTo(vendedorIslaModel.IdIslero, idEquipo);
                                if (inicioSesion)
                                {
                                    App._Usuario = UsuarioEntry.Text;
                                    App._Password = PasswordEntry.Text;
                                    UsuarioEntry.Text = string.Empty;
                                    PasswordEntry.Text = string.Empty;
                                    App._VendedorIslaModel = vendedorIslaModel;
                                    App.IsUserLoggedIn = true;
                                    Navigation.InsertPageBefore(new MenuPage(vendedorIslaModel), this);
                                    await Navigation.PopAsync();
                                }
                                else
                                {
                                    await DisplayAlert("Error", "Error al insertar el inicio de sesión", "OK");
                                }
                                // Only the first row with the typed number is used, even if the
                                // insert failed.
                                break;
                            }
                        }

                        // Shown when the typed text matched no row, including text that did not
                        // parse as a number.
                        if (!valida)
                        {
                            await DisplayAlert("Informacion", "Isla numero: " + result.Text + " no corresponde al turno abierto ", "OK");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Información", "Ingrese número Isla", "OK");
                }
            }
        }
    }
}
