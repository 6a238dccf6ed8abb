/*
 * Plain data for one payment line: a double amount, an identifier string, linked ids and an active
 * flag.
 */
namespace VelnoTo.Droid.Models
{
    public class DetalleFormaPagoModel
    {
        public double Valor { get; set; }
        public string Identificador { get; set; }
        public int IdConsecutivoVenta { get; set; }
        public int IdTipoCompra { get; set; }
        public int IdFormaPago { get; set; }
        public int IdTurno { get; set; }
        public bool Activa { get; set; }
    }
}
