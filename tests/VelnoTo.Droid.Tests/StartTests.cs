// Starts the app through MainActivity as the launcher does, on a station not yet configured.
using VelnoTo.Droid.Views;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    public class StartTests
    {
        [Fact]
        public void Inicio_MuestraLaVersionYConfigSinCredencialesLasPide()
        {
            using (var estacion = new Estacion(configurada: false))
            {
                string salida = estacion.Ejecutar("tap btn_Config", "answer OK");

                Assert.IsType<LoginPage>(estacion.Pantalla.VisiblePage);
                Assert.Contains("Version: 1.0.0.0", salida);
                Assert.Contains("-- Alert: Informacion | Ingrese usuario o password | buttons: OK", salida);
            }
        }
    }
}
