/*
 * One open shift from LoginVendedor; a seller with open shifts on several islands yields one of
 * these per island.
 */
namespace VelnoTo.Droid.Models
{
    public class VendedorIslaModel
    {
        public int IdIslero { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public int IdIsla { get; set; }
        public int NumeroIsla { get; set; }
        public int IdTurno { get; set; }
    }
}
