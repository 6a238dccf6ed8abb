/*
 * Plain data for a payment form: its id, name, description and active flag.
 */
namespace VelnoTo.Droid.Models
{
    public class FormaPagoModel
    {
        public int IdTipoFormaPago { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public bool Activo { get; set; }
    }
}
