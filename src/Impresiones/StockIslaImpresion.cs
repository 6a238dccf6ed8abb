/*
 * Builds a plain-text island stock receipt and passes it to ProductoCanasta.InsertarRecibo,
 * returning that call's result. Every line of the text ends with the '|' held in newLine.
 * ImprimirStockIsla writes a header, then one row per stock item, then a closing rule.
 * CompletarNombre pads short names so the quantities line up with the truncated ones.
 */
using VelnoTo.Droid.Models;
using VelnoTo.Droid.Services;
using System;
using System.Collections.Generic;

namespace VelnoTo.Droid.Impresiones
{
    public class StockIslaImpresion
    {
        public static bool ImprimirStockIsla(List<StockModel> stockModels, int idPosicionImpresion, int idIsla, string vendedor, string user, string password, string ip)
        {
            String receipt_data = "";
            var titulo = "          STOCK ISLA " + idIsla.ToString() + "|";
            var fecha = "Fecha:    " + DateTime.Now.ToString() + "|";
            var canastero = "Vendedor: " + vendedor + "|";
            var linea = "================================|";
            var header2 = "Producto               Cant|";
            var newLine = "|";
            receipt_data = " " + newLine +
                linea + titulo +
                linea + " " + newLine +
                fecha +
                canastero +
                " " + newLine +
                linea +
                header2 +
                linea + " " + newLine;
            foreach (var item in stockModels)
            {
                // Names longer than 10 characters keep only their first 10, so a 14-character name
                // loses its last 4.
                if (item.Nombre.Length > 10)
                {
                    receipt_data += (item.Nombre.Substring(0, 10) + "              " + item.Cantidad.ToString() + " " + newLine);
                }else
                {
                    // Names of 10 characters or fewer are padded to 10, so every quantity starts
                    // at the same column.
                    var nombre = CompletarNombre(item.Nombre);
                    receipt_data += (nombre + "              " + item.Cantidad.ToString() + newLine);
                }
            }
            receipt_data += " " + newLine +
                linea;

            // The receipt is stored with NumeroFactura 0 and the print position the caller passed
            // in.
            var registrarVentaCanastaModel = new RegistrarVentaCanastaModel()
            {
                NumeroFactura = 0,
                IdPosicion = idPosicionImpresion
            };
            // The ip, user and password given to this method are passed on to ProductoCanasta
            // unchanged.
            ProductoCanasta productoCanasta = new ProductoCanasta(ip, user, password);

            if (productoCanasta.InsertarRecibo(receipt_data, registrarVentaCanastaModel))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// A name of exactly 10 characters comes back unchanged, because the loop starts at 10 and
        /// never runs.
        /// </summary>
        private static String CompletarNombre(String nombre)
        {
            // Pads to 10 characters, the truncated width: "Gas" (3) gets 7 spaces.
            for (int i = nombre.Length; i < 10; i++)
            {
                nombre += " ";
            }
            return nombre;
        }
    }
}
