/*
 * Enumerates transaction types with explicit values: most run from 1 to 11, and Calibracion stands
 * apart at 100.
 */
namespace VelnoTo.Droid.Enumeraciones
{
	public enum TipoTransaccionEnum
	{
		Efectivo = 1,
		PrepagoLocal = 2,
		CreditoLocal = 3,
		PrivadaLocal = 4,
		PrepagoMaster = 5,
		CreditoMaster = 6,
		PrivadaMaster = 7,
		CreditoSatelite = 8,
		Mantenimiento = 9,
		Gasonet = 10,
		CreditoTexaco = 11,
		Calibracion = 100
	}
}
