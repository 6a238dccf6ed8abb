/*
 * Filled by BuscarUltimoNumeroFactura; every field stays zero when the resolution has no detail
 * yet.
 */
namespace VelnoTo.Droid.Models
{
    public class FacturaDetalleModel
    {
        public int IdDetalleFactura { get; set; }
        public int NumeroFactura { get; set; }
        public int IdFactura { get; set; }
    }
}
