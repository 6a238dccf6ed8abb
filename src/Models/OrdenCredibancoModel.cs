/*
 * Plain data for an order: an int amount, sale and shift ids, an identifier, a creation data
 * string, a sale type, a bool state and a date.
 */
using System;

namespace VelnoTo.Droid.Models
{
    public class OrdenCredibancoModel
    {
        public int IdTransaccion { get; set; }
        public int Valor { get; set; }
        public int IdVenta { get; set; }
        public int IdTurno { get; set; }
        public string Identificador { get; set; }
        public string DataCreacion { get; set; }
        public int TipoVenta { get; set; }
        public bool Estado { get; set; }
        public DateTime Fecha { get; set; }
    }
}
