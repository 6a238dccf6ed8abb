/*
 * Builds a sale's printable text as one string in which each "|" ends a printed line. Both public
 * methods join the same header and the same detail-and-totals block, and the client variant puts
 * account lines between them. The header picks the title and stamps the current time. The detail
 * lists the products in fixed-width columns and then the sale's totals. Nothing is kept between
 * calls.
 */
using VelnoTo.Droid.Models;
using System;
using System.Collections.Generic;

namespace VelnoTo.Droid.Impresiones
{
    /// <summary>
    /// Builds the pipe-delimited text of a basket sale's invoice or receipt, in the format of
    /// StockIslaImpresion; the "|" marks each line end.
    /// </summary>
    public class FacturaImpresionVenta
    {
        /// <summary>
        /// Thirty-two "=" signs plus the line end, so the rule fills a 32-character line and closes
        /// it.
        /// </summary>
        private const string linea = "================================|";
        private const string newLine = "|";

        /// <summary>
        /// valor 1 prints an invoice (FACTURA), any other value a receipt (RECIBO).
        /// </summary>
        public string CargarDatosVentaCanasta(RegistrarVentaCanastaModel venta, List<ProductoCanastaModel> productos, string vendedor, int valor, string moneda, bool impuestoIncluido)
        {
            return Encabezado(venta, vendedor, valor) + Detalle(venta, productos, moneda, impuestoIncluido);
        }

        public string CargarDatosVentaCanastaCliente(RegistrarVentaCanastaModel venta, List<ProductoCanastaModel> productos, string vendedor, int valor, string moneda, bool impuestoIncluido)
        {
            // The account lines (name, type, plate, balance) go after the customer lines and
            // before the product table.
            return Encabezado(venta, vendedor, valor) +
                "Cuenta:   " + venta.NombreCuenta + newLine +
                "Tipo:     " + venta.TipoCuenta + newLine +
                "Placa:    " + venta.Placa + newLine +
                "Saldo:    " + moneda + " " + venta.Saldo + newLine +
                Detalle(venta, productos, moneda, impuestoIncluido);
        }

        private static string Encabezado(RegistrarVentaCanastaModel venta, string vendedor, int valor)
        {
            // Each title carries its own "|" because it is appended straight after the rule.
            var titulo = valor == 1 ? "          FACTURA DE VENTA|" : "              RECIBO|";
            return " " + newLine +
                linea + titulo +
                "No. " + venta.NumeroFactura.ToString() + newLine +
                linea + " " + newLine +
                "Fecha:    " + DateTime.Now.ToString() + newLine +
                "Vendedor: " + vendedor + newLine +
                "Cliente:  " + venta.Cliente + newLine +
                "Nit/CC:   " + venta.Nit + newLine;
        }

        /// <summary>
        /// Each line shows its quantity and its price with tax: PrecioVenta when the tax is
        /// included, PrecioVenta plus ValorImpuesto when it is added on top.
        /// </summary>
        private static string Detalle(RegistrarVentaCanastaModel venta, List<ProductoCanastaModel> productos, string moneda, bool impuestoIncluido)
        {
            string receipt_data = " " + newLine +
                linea +
                "Producto     Cant        Valor|" +
                linea;
            foreach (var item in productos)
            {
                // For example, PrecioVenta 10000 and ValorImpuesto 1900 print 10000 when the tax
                // is included and 11900 otherwise.
                var precio = impuestoIncluido ? item.PrecioVenta : item.PrecioVenta + item.ValorImpuesto;
                // Names are cut or padded to exactly 12 characters, so the quantity column always
                // starts at the same place. For example, "Aceite 20W50 Motor" becomes "Aceite
                // 20W50".
                var nombre = item.Nombre.Length > 12 ? item.Nombre.Substring(0, 12) : item.Nombre.PadRight(12);
                // A row is 12+1+4+1+12 = 30 characters, matching the column heading. PadLeft never
                // truncates, so a wider value pushes the line longer. decimal.Round rounds halves
                // to even, so 2.345 prints as 2.34.
                receipt_data += nombre + " " + item.Cantidad.ToString().PadLeft(4) + " " + decimal.Round(precio, 2).ToString().PadLeft(12) + newLine;
            }
            // The totals are read from the sale model, not summed from the rows above.
            return receipt_data +
                linea +
                "Base:     " + moneda + " " + decimal.Round(venta.TotalBase, 2).ToString() + newLine +
                "Impuesto: " + moneda + " " + decimal.Round(venta.TotalImpuesto, 2).ToString() + newLine +
                "Total:    " + moneda + " " + decimal.Round(venta.TotalDinero, 2).ToString() + newLine +
                " " + newLine +
                linea;
        }
    }
}
