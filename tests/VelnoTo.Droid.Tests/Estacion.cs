// The station for a test: a fresh copy of the sample database behind the SQL Server stand-in, the
// TEFCloud stand-in, the app's saved settings, and the app started through MainActivity as the
// launcher does, driven on the console screen.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SqlServerStub;
using TEFCloudStub;
using VelnoTo.Droid.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using ZXing;
using ZXing.Net.Mobile.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelnoTo.Droid.Tests
{
    public sealed class Estacion : IDisposable
    {
        const string Login = "velnoto", Password = "Velnoto.2026";
        static readonly string Schema = Path.Combine(AppContext.BaseDirectory, "schema.sql");
        static readonly string Plantilla = CrearPlantilla();

        readonly string _carpeta = Path.Combine(Path.GetTempPath(), "velnoto-" + Guid.NewGuid().ToString("N"));
        readonly TdsServer _sql;
        readonly TefCloudServer _tef;

        public ConsoleScreen Pantalla { get; private set; }

        public Estacion(bool impuestoIncluido = false, bool impresoraFiscal = false, string passwordBD = Password, string terminal = "0012345678;estacion;tef2026", bool configurada = true)
        {
            Directory.CreateDirectory(Path.Combine(_carpeta, "sql"));
            foreach (string archivo in Directory.GetFiles(Plantilla))
            {
                File.Copy(archivo, Path.Combine(_carpeta, "sql", Path.GetFileName(archivo)));
            }
            _sql = new TdsServer(Path.Combine(_carpeta, "sql"), Schema, Login, Password);
            _sql.Start(0);
            string[] credenciales = terminal.Split(';');
            _tef = new TefCloudServer(credenciales[0], credenciales[1], credenciales[2]);
            _tef.Start(0);

            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _carpeta);
            if (configurada)
            {
                Directory.CreateDirectory(Path.Combine(_carpeta, "VelnoTo.Droid"));
                File.WriteAllText(Path.Combine(_carpeta, "VelnoTo.Droid", "properties.json"), JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["DireccionIp"] = DireccionIp,
                    ["UsuarioBD"] = Login,
                    ["PasswordBD"] = passwordBD,
                    ["Moneda"] = "$",
                    ["UrlTEFCloud"] = _tef.Url,
                    ["Impuesto"] = impuestoIncluido,
                    ["ImpresoraFiscal"] = impresoraFiscal
                }));
            }
        }

        public string DireccionIp => "127.0.0.1," + _sql.Port;

        /// <summary>
        /// Starts the app as the launcher does, in the state of a new process (no one logged in, no
        /// basket page yet), and feeds it these lines; returns what the screen printed. A line
        /// "sql STATEMENT" is not shown to the screen: it runs on the database when the screen
        /// reaches it, as the back office would meanwhile. "taps N BUTTON" taps the visible page's
        /// button N times in a row, faster than the screen shows what a tap opens; "scans N CODE" has
        /// the open scanner report the code N times before it closes. Fails when the screen could not
        /// carry out a line (a `!!` line).
        /// </summary>
        public string Ejecutar(params string[] lineas)
        {
            App.IsUserLoggedIn = false;
            typeof(ListaProductosPage).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var salida = new StringWriter();
            Pantalla = new ConsoleScreen(new Guion(this, lineas), salida);
            Pantalla.Run(() => new MainActivity().PerformCreate(null));
            // A line the screen could not carry out means the script fell out of step with the screens.
            string fuera = salida.ToString().Split('\n').FirstOrDefault(linea => linea.StartsWith("!!"));
            if (fuera != null)
            {
                Assert.Fail("The screen could not carry out a line: " + fuera.TrimEnd() + "\n" + salida);
            }
            return salida.ToString();
        }

        public object Valor(string sql)
        {
            using (var conexion = new SqlConnection("data source=" + DireccionIp + ";user id=" + Login + ";password=" + Password))
            {
                conexion.Open();
                return new SqlCommand(sql, conexion).ExecuteScalar();
            }
        }

        public static string[] Vendedor(string usuario, string password, params string[] despues)
        {
            return new[] { "set UsuarioEntry " + usuario, "set PasswordEntry " + password, "tap btn_Ok" }.Concat(despues).ToArray();
        }

        /// <summary>The seller juan on island 1, then in the basket.</summary>
        public static string[] Canasta(params string[] despues)
        {
            return Vendedor("juan", "1234", "answer OK", "tap btn_VentaCanasta", "answer OK").Concat(despues).ToArray();
        }

        public static string[] Producto(string codigo, int cantidad)
        {
            return new[] { "tap BtnAgregar", "set CodigoProductoEntry " + codigo, "set CantidadEntry " + cantidad, "tap btn_Buscar", "tap btnGuardar", "answer OK" };
        }

        public void Dispose()
        {
            _sql.Dispose();
            _tef.Dispose();
            Directory.Delete(_carpeta, true);
        }

        sealed class Guion : TextReader
        {
            readonly Estacion _estacion;
            readonly Queue<string> _lineas;

            public Guion(Estacion estacion, string[] lineas)
            {
                _estacion = estacion;
                _lineas = new Queue<string>(lineas);
            }

            public override string ReadLine()
            {
                while (_lineas.Count > 0 && _lineas.Peek().StartsWith("sql "))
                {
                    _estacion.Valor(_lineas.Dequeue().Substring(4));
                }
                if (_lineas.Count > 0 && (_lineas.Peek().StartsWith("taps ") || _lineas.Peek().StartsWith("scans ")))
                {
                    string[] partes = _lineas.Dequeue().Split(' ', 3);
                    Page pagina = _estacion.Pantalla.VisiblePage;
                    for (int i = 0; i < int.Parse(partes[1]); i++)
                    {
                        if (partes[0] == "taps")
                            ((IButtonController)pagina.FindByName<Button>(partes[2])).SendClicked();
                        else
                            typeof(ZXingScannerPage).GetMethod("RaiseScanResult", BindingFlags.NonPublic | BindingFlags.Instance)
                                .Invoke(pagina, new object[] { new Result(partes[2], null, null, BarcodeFormat.CODE_128) });
                    }
                    // The screen then settles and shows what the taps or the reports opened.
                    return "# " + string.Join(" ", partes);
                }
                return _lineas.Count > 0 ? _lineas.Dequeue() : null;
            }
        }

        static string CrearPlantilla()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "velnoto-plantilla-" + Guid.NewGuid().ToString("N"));
            using (var servidor = new TdsServer(carpeta, Schema, Login, Password))
            {
                servidor.Start(0);
                servidor.LoadData(Path.Combine(AppContext.BaseDirectory, "sample.sql"));
            }
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Directory.Delete(carpeta, true);
            return carpeta;
        }
    }
}
