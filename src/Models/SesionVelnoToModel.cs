/*
 * Plain data: a session id, a session state id and a device id string.
 */
namespace VelnoTo.Droid.Models
{
    public class SesionVelnoToModel
    {
        public int IdSesionUsuario { get; set; }
        public int IdEstadoSesion { get; set; }
        public string IdEquipo { get; set; }
    }
}
