/*
 * Input to RegistrarDetalleTransaccion; IdAlmacen and IdProductoCanasta also pick the stock row
 * that Cantidad is taken from.
 */
namespace VelnoTo.Droid.Models
{
    public class RegistrarDetalleTransaccionModel
    {
        public int IdTransaccion { get; set; }
        public int IdProductoCanasta { get; set; }
        public int IdAlmacen { get; set; }
        public int Cantidad { get; set; }
        public decimal TotalRegistrado { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Base { get; set; }
    }
}
