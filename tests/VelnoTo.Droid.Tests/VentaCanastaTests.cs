// Basket sales, run on the console screen as the seller juan (island 1, shift 1) runs them.
using System;
using System.Linq;
using VelnoTo.Droid.Views;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    /// <summary>
    /// Each test builds its own Estacion, runs a script of UI steps through Ejecutar, and checks
    /// the returned screen text or the visible page; Valor runs SQL against the station's data and
    /// returns a single value. Valor results come back as object, so each expected literal's type
    /// (int, double or decimal with m) must match the column's type or Assert.Equal fails.
    /// </summary>
    public class VentaCanastaTests
    {
        /// <summary>
        /// Joins two step lists in order, so a prepared series such as Estacion.Producto can be
        /// followed by more steps in one script.
        /// </summary>
        static string[] Con(string[] primero, params string[] despues) => primero.Concat(despues).ToArray();

        [Fact]
        public void Canasta_SeAbreSoloConResolucionVigenteYRangoDisponible()
        {
            using (var estacion = new Estacion())
            {
                estacion.Ejecutar(Estacion.Canasta());
                Assert.IsType<ListaProductosPage>(estacion.Pantalla.VisiblePage);

                // The same login-and-open script is run twice, each time after the data has been
                // changed to break one precondition.
                string[] abrir = Estacion.Vendedor("juan", "1234", "answer OK", "tap btn_VentaCanasta");
                // A detail row numbered 2000 on invoice 1 fills the invoice range, so the basket
                // must refuse to open.
                estacion.Valor("INSERT INTO dbo.FacturaDetalle (NumeroFactura, Fk_IdFactura) VALUES (2000, 1)");
                Assert.Contains("El numero de facturas ya llegó al rango final", estacion.Ejecutar(abrir));

                // The row from the previous step stays, so this run has both a full range and an
                // expired date; the expiry message is the one checked, and the app falls back to
                // MenuPage.
                estacion.Valor("UPDATE dbo.Factura SET FechaFinal = '2021-01-01 00:00:00'");
                Assert.Contains("No existe Facturacion en el Sistema TELVAVIO o la fecha a caducado", estacion.Ejecutar(abrir));
                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
            }
        }

        [Fact]
        public void ProductoQueNoEstaOSinStockSuficiente_SeRechaza()
        {
            using (var estacion = new Estacion())
            {
                // One script adds an unknown code (9999) and then asks for 6 of 7703, more than is
                // in stock; each attempt is closed with OK.
                string salida = estacion.Ejecutar(Estacion.Canasta(
                    "tap BtnAgregar", "set CodigoProductoEntry 9999", "set CantidadEntry 1", "tap btn_Buscar", "answer OK",
                    "tap BtnAgregar", "set CodigoProductoEntry 7703", "set CantidadEntry 6", "tap btn_Buscar", "answer OK"));

                // Split gives one more piece than there are matches: two matches give three
                // pieces, and 3 - 1 = 2, so both attempts were rejected with the same message.
                Assert.Equal(2, salida.Split("Codigo de producto no existe en la Isla").Length - 1);
                Assert.IsType<ListaProductosPage>(estacion.Pantalla.VisiblePage);
                // Only the last dump of the list page is searched, so earlier output cannot match;
                // a total of 0 shows neither line reached the cart.
                Assert.Contains("Total: $ 0", salida.Substring(salida.LastIndexOf("== ListaProductosPage")));
            }
        }

        [Fact]
        public void AgregarEscanearCambiarYEliminarLineas_LlevaElTotalDeLaCanasta()
        {
            using (var estacion = new Estacion())
            {
                // Adds 2 of 7701, adds 7702 through the scan flow with quantity 1, changes row 0
                // to quantity 3, then deletes row 1.
                string salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7701", 2),
                    "tap BtnAgregar", "tap btnScan", "back", "set CantidadEntry 1", "tap btnScan", "scans 2 7702", "tap btnGuardar", "answer OK",
                    "select lsvProductos 0", "set CodigoProductoEntry 7701", "set CantidadEntry 3", "tap btn_Buscar", "tap btnGuardar", "answer OK",
                    "select lsvProductos 1", "tap btnEliminar", "answer OK")));

                Assert.Contains("[1] Id=2, Codigo=7702, Nombre=Gaseosa Cola 4, Cantidad=1, PrecioVenta=3000.00", salida);
                Assert.Contains("El producto existe en la carrito y fue modificado", salida);
                string canasta = salida.Substring(salida.LastIndexOf("== ListaProductosPage"));
                // The line price is quantity times unit price: 3 x 2000 = 6000, after the edit
                // replaced the earlier quantity of 2.
                Assert.Contains("[0] Id=1, Codigo=7701, Nombre=Agua 600ml, Cantidad=3, PrecioVenta=6000.00", canasta);
                // No second row is left in the last dump once row 1 is deleted, so the total
                // equals the single remaining line.
                Assert.DoesNotContain("[1]", canasta);
                Assert.Contains("Total: $ 6000.00", canasta);
            }
        }

        [Fact]
        public void CantidadNoEnteraOCambiadaTrasBuscar_NoLlegaAlCarrito()
        {
            using (var estacion = new Estacion())
            {
                // Quantity 1.5 is refused; after a search with 1, changing the quantity to 6 or to
                // x and saving is refused too; only saving with the searched quantity 1 adds the
                // line.
                string salida = estacion.Ejecutar(Estacion.Canasta(
                    "tap BtnAgregar", "set CodigoProductoEntry 7703", "set CantidadEntry 1.5", "tap btn_Buscar", "answer OK",
                    "set CantidadEntry 1", "tap btn_Buscar", "set CantidadEntry 6", "tap btnGuardar", "answer OK",
                    "set CantidadEntry x", "tap btnGuardar", "answer OK",
                    "set CantidadEntry 1", "tap btnGuardar", "answer OK"));

                Assert.Contains("-- Alert: Informacion | Ingrese codigo producto y cantidad", salida);
                // Counts matches with Split as above; two refusals come from the changes to 6 and
                // to x.
                Assert.Equal(2, salida.Split("-- Alert: Informacion | Debe buscar un producto").Length - 1);
                Assert.Contains("[0] Id=3, Codigo=7703, Nombre=Aceite Motor 2, Cantidad=1, PrecioVenta=25000.00", salida.Substring(salida.LastIndexOf("== ListaProductosPage")));
            }
        }

        [Fact]
        public void VentaEnEfectivo_RegistraLaVentaBajaElStockYEncolaElRecibo()
        {
            using (var estacion = new Estacion())
            {
                // Cash sale with customer name, tax id and position 1 as the prompted answers; the
                // invoice number comes out as 1001.
                string salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7701", 2),
                    "tap BtnFinVenta", "answer OK", "answer Pedro Ruiz", "answer 900123", "answer 1", "answer OK")));

                Assert.Contains("La factura No.1001 fue generada satisfactoriamente", salida);
                Assert.IsType<MenuPage>(estacion.Pantalla.VisiblePage);
                // Prices without tax: 2 x 2000 plus 19 % gives 4760.
                Assert.Equal(4760.0, estacion.Valor("SELECT TotalDineroTransaccion FROM Canasta.Transaccion WHERE Fk_IdPosicion = 1 AND Cliente = 'Pedro Ruiz' AND Nit = '900123'"));
                // The base is the untaxed 2 x 2000, and the tax is 19 % of it: 4000 x 0.19 = 760.
                Assert.Equal(4000.0, estacion.Valor("SELECT Totalbase FROM Canasta.Transaccion"));
                Assert.Equal(760.0, estacion.Valor("SELECT TotalImpuesto FROM Canasta.Transaccion"));
                Assert.Equal(2, estacion.Valor("SELECT Cantidad FROM Canasta.DetalleTransaccion WHERE Fk_IdProductoCanasta = 1"));
                // Two units leave the warehouse stock of product 1, which ends at 48.
                Assert.Equal(48, estacion.Valor("SELECT Cantidad FROM Canasta.Stock WHERE Fk_IdAlmacen = 1 AND Fk_IdProductoCanasta = 1"));
                // The receipt is stored as text for position 1 with Impreso = 0, waiting to be
                // printed; lines in the text are separated by '|'.
                string recibo = (string)estacion.Valor("SELECT Texto FROM dbo.ImpresionPosicion WHERE Posicion = 1 AND ConsecutivoVenta = 1001 AND Impreso = 0");
                Assert.Contains("FACTURA DE VENTA|No. 1001|", recibo);
                Assert.Contains("Total:    $ 4760.00|", recibo);
            }
        }

        [Fact]
        public void VentaConImpuestoIncluido_SacaLaBaseDelPrecio()
        {
            using (var estacion = new Estacion(impuestoIncluido: true))
            {
                estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7701", 2),
                    "tap BtnFinVenta", "answer OK", "answer Pedro", "answer ", "answer 1", "answer OK")));

                // 4000 with 19 % inside: base 4000 / 1.19, tax the rest.
                Assert.Equal(4000.0, estacion.Valor("SELECT TotalDineroTransaccion FROM Canasta.Transaccion WHERE Nit = '222222222'"));
                // 4000 / 1.19 = 3361.344..., so the value is rounded to two places before
                // comparing; the tax is the remainder, 4000 - 3361.34 = 638.66.
                Assert.Equal(3361.34, Math.Round((double)estacion.Valor("SELECT Totalbase FROM Canasta.Transaccion"), 2));
                Assert.Equal(638.66, Math.Round((double)estacion.Valor("SELECT TotalImpuesto FROM Canasta.Transaccion"), 2));
            }
        }

        [Fact]
        public void VentaSinProductosOEnPosicionDeOtraIsla_SeRechaza()
        {
            using (var estacion = new Estacion())
            {
                // The cart is still empty here, so finishing the sale fails before the position is
                // asked for.
                string salida = estacion.Ejecutar(Estacion.Canasta(
                    "tap BtnFinVenta", "answer OK", "answer Pedro", "answer 1", "answer OK"));
                Assert.Contains("El carrito no posee productos para facturar", salida);

                salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7701", 1),
                    "tap BtnFinVenta", "answer OK", "answer Pedro", "answer 1", "answer 3", "answer OK")));
                Assert.Contains("La posicion: 3 no corresponde a la Isla", salida);
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM Canasta.Transaccion"));
            }
        }

        [Fact]
        public void VentaConImpresoraFiscal_PideUnPagoQueCubraElTotal()
        {
            using (var estacion = new Estacion(impresoraFiscal: true))
            {
                // The minimum payment is the taxed total, 2000 x 1.19 = 2380, so 2000 is refused
                // and a second attempt with 3000 succeeds.
                string salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7701", 1),
                    "tap BtnFinVenta", "answer OK", "answer Pedro", "answer 1", "answer 2000", "answer OK",
                    "tap BtnFinVenta", "answer OK", "answer Pedro", "answer 1", "answer 3000", "answer OK")));

                Assert.Contains("La Forma de Pago debe ser mayor o igual a $ 2380.00", salida);
                Assert.Contains("Recibo No.1001 fue generado satisfactoriamente", salida);
                // The payment is kept as entered, 3000, not as the total due.
                Assert.Equal(3000m, estacion.Valor("SELECT ValorPago FROM Canasta.VentaFiscal WHERE NumeroFactura = 1001"));
                // With the fiscal printer on, the transaction and its print text are stored under
                // position 0 rather than the chosen position 1.
                Assert.Equal(0, estacion.Valor("SELECT Fk_IdPosicion FROM Canasta.Transaccion"));
                Assert.Contains("Agua 600ml", (string)estacion.Valor("SELECT Texto FROM dbo.ImpresionPosicion WHERE Posicion = 0"));
            }
        }

        [Fact]
        public void VentaACuenta_PrepagoLoDescuentaDelCupoYPrivadaLoDeja()
        {
            using (var estacion = new Estacion())
            {
                // The first answer gives the account serial and a second value, then the position.
                string salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7701", 1),
                    "tap BtnCliente", "answer ID-1001 1111", "answer 1", "answer OK")));

                Assert.Contains("La factura No.1001 fue generada satisfactoriamente", salida);
                // The prepaid account's Cupo falls by the sale total of 2380 (2000 plus 19 %),
                // leaving 497620.
                Assert.Equal(497620m, estacion.Valor("SELECT Cupo FROM Cuentas.Cuenta WHERE Pk_IdCuenta = 1"));
                Assert.Equal("ID-1001", estacion.Valor("SELECT Serial FROM Canasta.Transaccion WHERE Fk_IdCuenta = 1 AND Placa = 'ABC123'"));
                // The receipt prints the remaining balance with four decimal places.
                Assert.Contains("Saldo:    $ 497620.0000|", (string)estacion.Valor("SELECT Texto FROM dbo.ImpresionPosicion"));

                // The private account (type 4, Cupo 0) takes a sale of 29750 and keeps its Cupo.
                salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7703", 1),
                    "tap BtnCliente", "answer ID-1003 3333", "answer 2", "answer OK")));

                Assert.Contains("La factura No.1002 fue generada satisfactoriamente", salida);
                Assert.Equal(0m, estacion.Valor("SELECT Cupo FROM Cuentas.Cuenta WHERE Pk_IdCuenta = 3"));
                // A single row must match every field at once, so this count checks the account,
                // vehicle, type, zero balance, total and position together.
                Assert.Equal(1, estacion.Valor("SELECT COUNT(*) FROM Canasta.Transaccion WHERE Fk_IdCuenta = 3 AND Fk_IdIdentificador = 3 AND NombreCuenta = 'Empresa Privada' " +
                    "AND Placa = 'GHI789' AND Serial = 'ID-1003' AND TipoCuenta = 'PrivadaLocal' AND Saldo = 0 AND TotalDineroTransaccion = 29750 AND Fk_IdPosicion = 2"));
            }
        }

        [Fact]
        public void VentaACuenta_SinCupoBloqueadaVencidaODesconocida_SeRechaza()
        {
            using (var estacion = new Estacion())
            {
                // Four account attempts on a 29750 sale: three serials that each fail a different
                // account check, then a known serial with a second value that does not match.
                string salida = estacion.Ejecutar(Estacion.Canasta(Con(Estacion.Producto("7703", 1),
                    "tap BtnCliente", "answer ID-1002 2222", "answer 1", "answer OK",
                    "tap BtnCliente", "answer ID-1004 4444", "answer 1", "answer OK",
                    "tap BtnCliente", "answer ID-1005 5555", "answer 1", "answer OK",
                    "tap BtnCliente", "answer ID-1001 0000", "answer 1", "answer OK")));

                Assert.Contains("La Cuenta Flota Norte no posee cupo suficiente", salida);
                Assert.Contains("La Cuenta esta Bloqueda", salida);
                Assert.Contains("Fecha de Vigencia de la Cuenta esta vencida", salida);
                Assert.Contains("El identificador del vehiculo no existe en base de datos o esta inactivo", salida);
                // None of the four attempts records a transaction.
                Assert.Equal(0, estacion.Valor("SELECT COUNT(*) FROM Canasta.Transaccion"));
                // Account 2 keeps its Cupo of 10000, which is below the 29750 total.
                Assert.Equal(10000m, estacion.Valor("SELECT Cupo FROM Cuentas.Cuenta WHERE Pk_IdCuenta = 2"));
            }
        }
    }
}
