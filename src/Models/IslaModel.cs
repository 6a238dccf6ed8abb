/*
 * Holds only an island number; ObtenerIslas returns one of these per island row.
 */
namespace VelnoTo.Droid.Models
{
    public class IslaModel
    {
        public int NumeroIsla { get; set; }
    }
}
