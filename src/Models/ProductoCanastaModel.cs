/*
 * Shared by two queries with different meanings. From BuscarProductoCanasta, Cantidad is the
 * requested quantity. From ObtenerProductodVendidosByTurno, PrecioVenta is a line total.
 */
namespace VelnoTo.Droid.Models
{
    public class ProductoCanastaModel
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public int Cantidad { get; set; }
        public decimal PrecioVenta { get; set; }
        public decimal VrUnit { get; set; }
        public decimal Impuesto { get; set; }
        public decimal ValorImpuesto { get; set; }
        public int IdAlmacen { get; set; }
        public int NumeroIsla { get; set; }
    }
}
