using TEFCloudStub;
using VelnoTo.Droid.Services;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    /// <summary>
    /// A card purchase through the app's CredibancoService and its TEFCloud client, against the
    /// TEFCloud stand-in. The client reads UrlTEFCloud from Application.Current.Properties, so Forms
    /// is initialised through the Android stand-in; the collection keeps tests that touch
    /// Application.Current from running at the same time.
    /// </summary>
    [Collection("Forms")]
    public class TEFCloudTests
    {
        [Fact]
        public void CrearTransaccionCompra_SoloConLasCredencialesDelTerminal()
        {
            Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
            if (Xamarin.Forms.Application.Current == null)
            {
                Xamarin.Forms.Application.Current = new Xamarin.Forms.Application();
            }

            using (TefCloudServer servidor = new TefCloudServer("900123", "terminal1", "clave"))
            {
                servidor.Start(0);
                Xamarin.Forms.Application.Current.Properties["UrlTEFCloud"] = servidor.Url;
                CredibancoService servicio = new CredibancoService();

                Assert.True(servicio.CrearTransaccionCompra("1001", "valor:15000,iva:0", "900123;terminal1;clave", out string respuesta));
                Assert.StartsWith("estado:00", respuesta);

                Assert.False(servicio.CrearTransaccionCompra("1002", "valor:15000,iva:0", "900123;terminal1;otra", out respuesta));
                Assert.Equal("", respuesta);
            }
        }
    }
}
