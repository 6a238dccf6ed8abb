/*
 * Enumerates two user session states, Abierta and Cerrado, with explicit values 1 and 2.
 */
namespace VelnoTo.Droid.Enumeraciones
{
	public enum EstadoSesionUsuarioEnum
	{
		Abierta = 1,
		Cerrado = 2
	}
}
