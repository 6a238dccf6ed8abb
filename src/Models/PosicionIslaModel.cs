/*
 * One row of BuscarPosicionIsla, carrying the island's number beside the island's id.
 */
namespace VelnoTo.Droid.Models
{
    public class PosicionIslaModel
    {
        public int IdPosicion { get; set; }
        public int IdDispensador { get; set; }
        public int IdIsla { get; set; }
        public int NumeroComunicacion { get; set; }
        public int NumeroIsla { get; set; }
    }
}
