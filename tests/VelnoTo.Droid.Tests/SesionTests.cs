// Logins, configuration and logout, run on the console screen as a user runs them.
using Plugin.DeviceInfo;
using VelnoTo.Droid.Views;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    /// <summary>
    /// Each Ejecutar resets the logged-in flag and the basket page, so every call behaves as a
    /// fresh launch over the same database and saved settings.
    /// </summary>
    public class SesionTests
    {
        [Fact]
        public void Configuracion_PideSusCredencialesYSobreviveAlReinicio()
        {
            // No settings file is written, so the database address can only come from the
            // configuration page.
            using (var estacion = new Estacion(configurada: false))
            {
                string salida = estacion.Ejecutar(
                    "set UsuarioEntry 63190", "set PasswordEntry otra", "tap btn_Config", "answer OK",
                    "set PasswordEntry <CONFIG_PASSWORD>", "tap btn_Config",
                    "set DireccionIpEntry " + estacion.DireccionIp, "set UsuarioBDEntry velnoto", "set PasswordBDEntry Velnoto.2026",
                    "tap btn_Guardar", "answer OK");
                Assert.Contains("Usuario o password invalido", salida);
                Assert.IsType<LoginPage>(estacion.Pantalla.VisiblePage);

                // A second Ejecutar is a new launch: the address typed before must come back from
                // the saved settings.
                salida = estacion.Ejecutar("set UsuarioEntry 63190", "set PasswordEntry <CONFIG_PASSWORD>", "tap btn_Config");
                Assert.Contains("DireccionIpEntry: [" + estacion.DireccionIp + "]", salida);

                // Logging in as juan shows that the saved settings reach the database.
                salida = estacion.Ejecutar(Estacion.Vendedor("juan", "1234"));
                Assert.Contains("Vendedor: Juan Perez Isla: 1", salida);
            }
        }

        [Fact]
        public void VendedorDeUnaIsla_LlegaAlMenuConSesionAbiertaEnEsteEquipo()
        {
            using (var estacion = new Estacion())
            {
                estacion.Ejecutar(Estacion.Vendedor("juan", "1234", "answer OK"));

                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
                // The open session is tied to the id CrossDeviceInfo reports for this device, with
                // the open state 1.
                Assert.Equal(CrossDeviceInfo.Current.Id, estacion.Valor("SELECT IdEquipo FROM dbo.SesionUsuario WHERE Fk_IdIslero = 1 AND Fk_IdEstadoSesion = 1"));
            }
        }

        [Fact]
        public void VendedorDeDosIslas_EligeUnaDeLasSuyas()
        {
            using (var estacion = new Estacion())
            {
                // ana works islands 1 and 2. Island 5 is not among them and sends her back to the
                // login page.
                string salida = estacion.Ejecutar(Estacion.Vendedor("ana", "5678", "answer 5", "answer OK"));
                Assert.Contains("-- Prompt: Digite numero isla a trabajar:  1 2", salida);
                Assert.Contains("Isla numero: 5 no corresponde al turno abierto", salida);
                Assert.IsType<LoginPage>(estacion.Pantalla.VisiblePage);

                salida = estacion.Ejecutar(Estacion.Vendedor("ana", "5678", "answer 2", "answer OK"));
                Assert.Contains("Vendedor: Ana Gomez Isla: 2", salida);
                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
                // Island 2 gives ana's shift 3 from the sample data.
                Assert.Equal(3, App._VendedorIslaModel.IdTurno);

                // juan with two open shifts on island 1: one session, one way into the menu.
                estacion.Valor("INSERT INTO Turnos.Turno (Fk_IdIsla, Fk_IdIslero, FechaApertura, Fk_IdPosicionApertura, Fk_IdEstadoTurno, NumeroTurnoDia) VALUES (1, 1, '2026-01-01 14:00:00', 1, 1, 2)");
                // juan now has two open shifts on island 1 and is asked which island. The alert
                // must show once, and only one session row may exist.
                salida = estacion.Ejecutar(Estacion.Vendedor("juan", "1234", "answer 1", "answer OK"));
                Assert.Equal(1, salida.Split("-- Alert: Informacion | Vendedor: Juan Perez Isla: 1").Length - 1);
                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
                Assert.Equal(1, estacion.Valor("SELECT COUNT(*) FROM dbo.SesionUsuario WHERE Fk_IdIslero = 1"));
            }
        }

        [Fact]
        public void SegundoIngresoEnEsteEquipo_CierraLaSesionAnteriorYAbreOtra()
        {
            using (var estacion = new Estacion())
            {
                estacion.Ejecutar(Estacion.Vendedor("juan", "1234", "answer OK"));
                // The second login on the same device must close session 1 (state 2) and open
                // session 2 (state 1), ending in the menu again.
                estacion.Ejecutar(Estacion.Vendedor("juan", "1234", "answer OK"));

                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
                Assert.Equal(2, estacion.Valor("SELECT Fk_IdEstadoSesion FROM dbo.SesionUsuario WHERE Pk_IdSesionUsuario = 1"));
                Assert.Equal(1, estacion.Valor("SELECT Fk_IdEstadoSesion FROM dbo.SesionUsuario WHERE Pk_IdSesionUsuario = 2"));
            }
        }

        [Fact]
        public void SesionAbiertaEnOtroEquipo_RechazaElIngreso()
        {
            using (var estacion = new Estacion())
            {
                // An open session for juan on another device id must block the login.
                estacion.Valor("INSERT INTO dbo.SesionUsuario (Fk_IdIslero, IdEquipo, FechaInicio, Fk_IdEstadoSesion) VALUES (1, 'otro-equipo', '2026-01-01 07:00:00', 1)");

                string salida = estacion.Ejecutar(Estacion.Vendedor("juan", "1234"));

                Assert.Contains("Ud. tiene una sesión abierta en otro equipo", salida);
                Assert.IsType<LoginPage>(estacion.Pantalla.VisiblePage);
            }
        }

        [Fact]
        public void SinTurnoAbiertoOConPasswordErrado_SeRechaza()
        {
            using (var estacion = new Estacion())
            {
                // luis, who has no open shift, and juan with a wrong password get the same
                // message. Neither may write a session row.
                Assert.Contains("Vendedor: luis no tiene turno abierto", estacion.Ejecutar(Estacion.Vendedor("luis", "9999")));
                Assert.Contains("Vendedor: juan no tiene turno abierto", estacion.Ejecutar(Estacion.Vendedor("juan", "0000")));
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM dbo.SesionUsuario"));
            }
        }

        [Fact]
        public void PasswordDeLaBaseErrado_MuestraElErrorDeConexion()
        {
            using (var estacion = new Estacion(passwordBD: "mala"))
            {
                string salida = estacion.Ejecutar(Estacion.Vendedor("juan", "1234"));

                Assert.Contains("Error en la conexión a la base de datos", salida);
            }
        }

        [Fact]
        public void Supervisor_LlegaAlMenuDeLaIslaElegida()
        {
            using (var estacion = new Estacion())
            {
                // admin with a wrong password is refused. With admin1 the island prompt is
                // answered 2, which must open the admin menu for island 2.
                string salida = estacion.Ejecutar("set UsuarioEntry admin", "set PasswordEntry mala", "tap btn_Admin", "answer OK",
                    "set PasswordEntry admin1", "tap btn_Admin", "answer 2");

                Assert.Contains("Usuario o Password incorrecto", salida);
                Assert.IsType<MenuAdminPage>(estacion.Pantalla.VisiblePage);
                Assert.Contains("txtIsla: Isla 2", salida);
            }
        }

        [Fact]
        public void CerrarSesion_CierraLaSesionYVuelveAlLogin()
        {
            using (var estacion = new Estacion())
            {
                // Three fast taps must ask only once. The final set line makes the run fail unless
                // the login page's user field is showing.
                estacion.Ejecutar(Estacion.Vendedor("juan", "1234", "answer OK", "taps 3 btn_CerrarSesion", "answer OK", "set UsuarioEntry juan"));

                Assert.IsType<LoginPage>(estacion.Pantalla.VisiblePage);
                // State 2 marks juan's session as closed.
                Assert.Equal(2, estacion.Valor("SELECT Fk_IdEstadoSesion FROM dbo.SesionUsuario WHERE Fk_IdIslero = 1"));
            }
            using (var estacion = new Estacion())
            {
                // The open-session check fails on the database: the session stays open and the seller in the menu.
                string salida = estacion.Ejecutar(Estacion.Vendedor("juan", "1234", "answer OK", "sql DROP TABLE dbo.Islero", "tap btn_CerrarSesion", "answer OK", "answer OK"));

                Assert.Contains("No se puede cerrar sesión", salida);
                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
                // The session row keeps state 1, still open.
                Assert.Equal(1, estacion.Valor("SELECT Fk_IdEstadoSesion FROM dbo.SesionUsuario WHERE Fk_IdIslero = 1"));
            }
        }
    }
}
