/*
 * Filled by BuscarFactura, where Activa combines the row's active flag with today's place between
 * its dates.
 */
namespace VelnoTo.Droid.Models
{
    public class FacturaModel
    {
        public int IdFactura { get; set; }
        public int RangoInicial { get; set; }
        public int RangoFinal { get; set; }
        public bool Activa { get; set; }
    }
}
