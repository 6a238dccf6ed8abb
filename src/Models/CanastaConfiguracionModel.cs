/*
 * Holds the one configuration string that BuscarCanastaConfiguracion reads; there is no logic
 * here.
 */
namespace VelnoTo.Droid.Models
{
    public class CanastaConfiguracionModel
    {
        public string Valor { get; set; }
    }
}
