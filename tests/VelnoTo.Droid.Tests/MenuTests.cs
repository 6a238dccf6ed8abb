// The seller's menu jobs, run on the console screen as the seller juan (island 1, shift 1).
using System.Globalization;
using System.Linq;
using VelnoTo.Droid.Views;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    /// <summary>
    /// Each test builds its own Estacion over a fresh copy of the sample data, so rows inserted
    /// here with Valor never reach another test, and the expected counts start from the sample
    /// rows.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Logs in as juan and answers the island alert with OK, which leaves the menu open. Unlike
        /// Estacion.Canasta, it does not go on into the basket, so each menu test taps its own
        /// button next.
        /// </summary>
        static string[] Menu(params string[] despues) => Estacion.Vendedor("juan", "1234", "answer OK").Concat(despues).ToArray();

        /// <summary>A cash sale of one unit of the product at position 1: invoice 1001.</summary>
        static string[] VentaDeUno(string codigo) => Estacion.Canasta(Estacion.Producto(codigo, 1).Concat(new[]
        {
            "tap BtnFinVenta", "answer OK", "answer Pedro", "answer 1", "answer 1", "answer OK"
        }).ToArray());

        [Fact]
        public void BusquedaProducto_MuestraElProductoDeLaIslaOAvisaQueNoEsta()
        {
            using (var estacion = new Estacion())
            {
                // 7705 is stocked only on island 2.
                estacion.Valor("INSERT INTO Canasta.Producto (Pk_IdProductoCanasta, Codigo, Nombre, PrecioVenta, Impuesto) VALUES (5, '7705', 'Refrigerante', 9000, 19)");
                estacion.Valor("INSERT INTO Canasta.Stock (Fk_IdAlmacen, Fk_IdProductoCanasta, Cantidad) VALUES (2, 5, 8)");

                // 7702 is found on island 1 and its fields are printed. 7705 then brings the
                // not-on-island alert, which is answered OK, and the search page must still be the
                // visible page afterwards.
                string salida = estacion.Ejecutar(Menu("tap btn_BusquedaProducto",
                    "set CodigoProductoEntry 7702", "tap btn_Buscar", "set CodigoProductoEntry 7705", "tap btn_Buscar", "answer OK"));

                // The carriage returns are dropped so that the three-line block matches whatever
                // line endings the screen writes.
                Assert.Contains("Nombre: Gaseosa Cola 400ml\nPrecioVenta: $ 3000.0000\nImpuesto: 19.00 %", salida.Replace("\r", ""));
                Assert.Contains("Codigo de producto no existe en la Isla", salida);
                Assert.IsType<BusquedaProductoPage>(estacion.Pantalla.VisiblePage);
            }
        }

        [Fact]
        public void Stock_SeEncolaParaUnaPosicionDeLaIsla()
        {
            using (var estacion = new Estacion())
            {
                // The three fast taps must open only one prompt. Position 2 is queued. Position 3
                // is refused as not on island 1. An empty answer gets the cannot-send alert. The
                // fourth run is answered NO.
                string salida = estacion.Ejecutar(Menu("taps 3 btn_Stock", "answer OK", "answer 2", "answer OK",
                    "tap btn_Stock", "answer OK", "answer 3", "answer OK",
                    "tap btn_Stock", "answer OK", "answer ", "answer OK", "tap btn_Stock", "answer NO"));

                Assert.Contains("-- Prompt: Digite numero Posicion de la que desea imprimir: 0 1 2", salida);
                Assert.Contains("La posicion: 3 no corresponde a la Isla", salida);
                Assert.Contains("No fue posible enviar la impresion", salida);
                // After all four runs there is one queued row only: the extra taps, the refused
                // position, the empty answer and the NO add nothing.
                Assert.Equal(1, estacion.Valor("SELECT COUNT(*) FROM dbo.ImpresionPosicion"));
                // The stock print is the row with ConsecutivoVenta 0 at the position chosen, 2.
                string stock = (string)estacion.Valor("SELECT Texto FROM dbo.ImpresionPosicion WHERE Posicion = 2 AND ConsecutivoVenta = 0");
                Assert.Contains("STOCK ISLA 1|", stock);
                Assert.Contains("Agua 600ml              50|", stock);
                // Island 2's warehouse holds water too (10): it is not on island 1's print.
                Assert.Equal(1, stock.Split("Agua 600ml").Length - 1);
            }
        }

        [Fact]
        public void Reimpresion_MarcaLaUltimaVentaDeLaPosicionOLaFiscal()
        {
            using (var estacion = new Estacion())
            {
                // Position 1 holds two sales, 1000 and 1001, and a stock row with ConsecutivoVenta
                // 0. Only the latest sale, 'venta', may be reset to Impreso = 0. The older sale,
                // the stock row, position 2's row and the position 0 row must stay printed.
                estacion.Valor("INSERT INTO dbo.ImpresionPosicion (Posicion, ConsecutivoVenta, Texto, Impreso) VALUES (1, 1000, 'anterior', 1), (1, 1001, 'venta', 1), (1, 0, 'stock', 1), (2, 1002, 'otra', 1), (0, 1003, 'fiscal', 1)");

                // Three fast taps with position 1 send one reprint. The next tap, with an empty
                // position, is refused and resets nothing.
                string salida = estacion.Ejecutar(Menu("taps 3 btn_Imprimir", "answer 1", "answer OK", "tap btn_Imprimir", "answer ", "answer OK"));

                Assert.Contains("No fue posible enviar la impresion", salida);
                Assert.Contains("Impresion enviada....", salida);
                Assert.Equal(1, estacion.Valor("SELECT COUNT(*) FROM dbo.ImpresionPosicion WHERE Impreso = 0"));
                Assert.Equal("venta", estacion.Valor("SELECT Texto FROM dbo.ImpresionPosicion WHERE Impreso = 0"));
            }
            // With the fiscal printer set, answering SI aims at position 0. Its latest row, 1001
            // 'fiscal', is reset, while 1000 and position 1's sale stay printed.
            using (var estacion = new Estacion(impresoraFiscal: true))
            {
                estacion.Valor("INSERT INTO dbo.ImpresionPosicion (Posicion, ConsecutivoVenta, Texto, Impreso) VALUES (0, 1000, 'anterior', 1), (0, 1001, 'fiscal', 1), (1, 1002, 'venta', 1)");

                estacion.Ejecutar(Menu("tap btn_Imprimir", "answer SI", "answer OK"));

                Assert.Equal(1, estacion.Valor("SELECT COUNT(*) FROM dbo.ImpresionPosicion WHERE Impreso = 0"));
                Assert.Equal("fiscal", estacion.Valor("SELECT Texto FROM dbo.ImpresionPosicion WHERE Impreso = 0"));
            }
        }

        [Fact]
        public void Consignacion_SeGuardaYSeCuentaAlVolverAEntrar()
        {
            using (var estacion = new Estacion())
            {
                // The values 0 and abc are each refused with the enter-a-value alert, hence the
                // count of 2 below. Then 50000 with three fast taps of btn_Ok must store a single
                // consignment. Reopening the page afterwards shows it in the count.
                string salida = estacion.Ejecutar(Menu("taps 3 btn_Consignacion", "answer OK",
                    "set txtConsignar 0", "tap btn_Ok", "answer OK", "set txtConsignar abc", "tap btn_Ok", "answer OK",
                    "set txtConsignar 50000", "taps 3 btn_Ok", "answer OK",
                    "tap btn_Consignacion", "answer OK"));

                Assert.Equal(2, salida.Split("-- Alert: Informacion | Ingrese valor a consignar").Length - 1);
                Assert.Contains("Operacion realizada correctamente", salida);
                // Only the text after the last ConsignacionesPage render is searched, so the count
                // checked is the one shown after reopening, not the first visit's.
                Assert.Contains("txtNoConsignaciones: 1", salida.Substring(salida.LastIndexOf("== ConsignacionesPage")));
                // The amount comes back as a double, so the expected value is written as 50000.0.
                Assert.Equal(50000.0, estacion.Valor("SELECT Valor FROM Consignaciones.Consignacion WHERE Fk_IdTurno = 1 AND Activa = 1"));
                Assert.Equal(1, estacion.Valor("SELECT COUNT(*) FROM Consignaciones.Consignacion"));
            }
        }

        [Fact]
        public void TurnoCerradoMientrasTrabaja_NoRegistraConsignacionNiVenta()
        {
            using (var estacion = new Estacion())
            {
                // The sql line runs once the consignment page is open, closing shift 1 as the back
                // office would. The 50000 consignment is then refused. After going back, the
                // basket is entered and a sale is attempted on the closed shift.
                string[] consignar = Menu("tap btn_Consignacion", "answer OK",
                    "sql UPDATE Turnos.Turno SET Fk_IdEstadoTurno = 2 WHERE Pk_IdTurno = 1",
                    "set txtConsignar 50000", "tap btn_Ok", "answer OK", "back", "tap btn_VentaCanasta", "answer OK");

                string salida = estacion.Ejecutar(consignar.Concat(Estacion.Producto("7701", 1)).Concat(new[] { "tap BtnFinVenta", "answer OK", "tap BtnCliente", "answer OK" }).ToArray());

                Assert.Contains("El turno ya se encuentra cerrado, no es posible realizar consignaciones", salida);
                // The sales message must appear exactly twice during the basket steps. Nothing may
                // reach the consignment, transaction or print tables.
                Assert.Equal(2, salida.Split("El turno ya se encuentra cerrado, no es posible realizar ventas de canasta").Length - 1);
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM Consignaciones.Consignacion"));
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM Canasta.Transaccion"));
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM dbo.ImpresionPosicion"));
            }
        }

        [Fact]
        public void VentasDelTurno_ListaLoVendidoConSuTotal()
        {
            using (var estacion = new Estacion())
            {
                // juan's cash sale of 7701 becomes shift 1's only sale.
                estacion.Ejecutar(VentaDeUno("7701"));
                // A sale of ana's shift on the same island.
                estacion.Valor("INSERT INTO Canasta.Transaccion (FechaTransaccion, TotalDineroTransaccion, Totalbase, TotalImpuesto, Fk_Idturno, Fk_IdPosicion, Fk_IdEstadoTransaccion, Fk_IdFacturaDetalle, Activa) VALUES ('2026-01-01 08:00:00', 3570, 3000, 570, 2, 2, 2, 0, 1)");
                estacion.Valor("INSERT INTO Canasta.DetalleTransaccion (Fk_IdCanastaTransaccion, Fk_IdProductoCanasta, Fk_IdAlmacen, Cantidad, TotalRegistrado, Impuesto, Base) VALUES (2, 2, 1, 1, 3570, 570, 3000)");

                // The list must hold only shift 1's sale. So the total is 2380 alone, not 2380
                // plus the 3570 inserted for shift 2.
                string salida = estacion.Ejecutar(Menu("taps 3 btn_VentasTurno", "answer OK", "back"));

                Assert.Contains("Codigo=7701, Nombre=Agua 600ml, Cantidad=1, PrecioVenta=2380.0000", salida);
                Assert.DoesNotContain("Codigo=7702", salida);
                Assert.Contains("Total: $ 2380.0000", salida);
            }
        }

        [Fact]
        public void FormasDePago_EfectivoYTarjetaPorElGateway()
        {
            using (var estacion = new Estacion())
            {
                // 29750, tax 4750 in it.
                estacion.Ejecutar(VentaDeUno("7703"));

                // First, 30000 in cash is more than the 29750 invoice and is refused. Row 0 of the
                // list is then selected and answered OK. Next, 10000 cash plus 19750 card are
                // added; together they make exactly 29750. A later look-up by invoice 1001 finds
                // the split already done.
                string salida = estacion.Ejecutar(Menu("taps 3 btn_FormaPago", "answer Ultima Venta", "answer 1",
                    "set ListFormasPago Efectivo", "set txtValor 30000", "tap btn_AgregarFP", "tap btn_Ok", "answer OK", "answer OK",
                    "select lsvFPago 0", "answer OK",
                    "set ListFormasPago Efectivo", "set txtValor 10000", "tap btn_AgregarFP",
                    "set ListFormasPago Tarjeta", "set txtValor 19750", "tap btn_AgregarFP", "tap btn_Ok", "answer OK", "answer OK",
                    "tap btn_FormaPago", "answer No. Factura", "answer 1001", "answer OK"));

                Assert.Contains("El valor discrimiado es mayor al valor total de la factura", salida);
                Assert.Contains("Transaccion finalizada correctamente", salida);
                Assert.Contains("La factura ya cuenta con discriminacion de formas de pago", salida);
                // The cash part is stored as a decimal against transaction 1, while the card
                // amount lands in dbo.OrdenCredibanco.
                Assert.Equal(10000m, estacion.Valor("SELECT Valor FROM FormaPago.DetalleFormaPago WHERE Fk_IdFormaPago = 1 AND ConsecutivoReferenciaTabla = 1"));
                // For the data checked next: 19750/29750 of 25000 is 16596.64, sent as 16597, and
                // of 4750 is 3153.36, sent as 3153. The two still add up to 19750.
                Assert.Equal(19750, estacion.Valor("SELECT Valor FROM dbo.OrdenCredibanco WHERE IdVenta = 1 AND IdTransaccion = 101"));
                // The card's share of net and tax, as sent to the gateway: 19750 / 29750 of 25000 and of 4750.
                Assert.StartsWith("valorVenta:16597,valorIva:3153,valorImpuestos:0,valorPropina:0,valorTotal:19750,", (string)estacion.Valor("SELECT DataCreacion FROM dbo.OrdenCredibanco"));
            }
        }

        [Fact]
        public void FormasDePago_ElValorConDecimalesSeGuardaEnLaCulturaDelEquipo()
        {
            // The culture is restored in finally, so es-CO does not carry over to later tests on
            // this thread, even when an assertion fails.
            CultureInfo cultura = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("es-CO");
            try
            {
                using (var estacion = new Estacion())
                {
                    estacion.Ejecutar(VentaDeUno("7701"));

                    // es-CO uses the comma as decimal separator, so 1000,5 must be read and stored
                    // as 1000.5, not as 10005 or refused.
                    estacion.Ejecutar(Menu("tap btn_FormaPago", "answer Ultima Venta", "answer 1",
                        "set ListFormasPago Efectivo", "set txtValor 1000,5", "tap btn_AgregarFP", "tap btn_Ok", "answer OK", "answer OK"));

                    Assert.Equal(1000.5m, estacion.Valor("SELECT Valor FROM FormaPago.DetalleFormaPago WHERE ConsecutivoReferenciaTabla = 1"));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }
        }

        [Fact]
        public void FormasDePago_ConCredencialesDelTerminalErradasOVentaAnuladaLaTarjetaFalla()
        {
            using (var estacion = new Estacion(terminal: "0012345678;estacion;otra"))
            {
                estacion.Ejecutar(VentaDeUno("7701"));

                string salida = estacion.Ejecutar(Menu("tap btn_FormaPago", "answer Ultima Venta", "answer 1",
                    "set ListFormasPago Tarjeta", "set txtValor 2380", "tap btn_AgregarFP", "tap btn_Ok", "answer OK", "answer OK"));

                Assert.Contains("Transaccion finalizada incorrectamente", salida);
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM dbo.OrdenCredibanco"));
            }
            // A default station, whose terminal credentials match, so only the voided sale can
            // stop the card payment.
            using (var estacion = new Estacion())
            {
                estacion.Ejecutar(VentaDeUno("7701"));

                // The back office voids the sale while its payment page is open: nothing goes to the gateway.
                string salida = estacion.Ejecutar(Menu("tap btn_FormaPago", "answer Ultima Venta", "answer 1",
                    "sql UPDATE Canasta.Transaccion SET Activa = 0",
                    "set ListFormasPago Tarjeta", "set txtValor 2380", "tap btn_AgregarFP", "tap btn_Ok", "answer OK", "answer OK"));

                Assert.Contains("Transaccion finalizada incorrectamente", salida);
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM dbo.OrdenCredibanco"));
            }
        }
    }
}
