/*
 * Plain data for a chosen payment form, with its receipt number and a double amount.
 */
namespace VelnoTo.Droid.Models
{
    public class FormaPagoSeleccionadoModel
    {
        public int IdFormaPago { get; set; }
        public string Nombre { get; set; }
        public string NoComprobante { get; set; }
        public double Valor { get; set; }
    }
}
