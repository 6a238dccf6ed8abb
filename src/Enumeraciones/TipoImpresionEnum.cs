/*
 * Enumerates two printing types, Posicion and Oficina, numbered 1 and 2.
 */
namespace VelnoTo.Droid.Enumeraciones
{
	public enum TipoImpresionEnum
	{
		Posicion = 1,
		Oficina = 2
	}
}
