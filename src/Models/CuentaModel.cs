/*
 * Filled by ValidarCupoCredito from one identifier row. The Existe flags say whether the vehicle
 * and account parts were found. When a flag is false, that part's fields keep their default
 * values.
 */
using System;

namespace VelnoTo.Droid.Models
{
    public class CuentaModel
    {
        public int Idcuenta { get; set; }
        public int IdIdentificador { get; set; }
        public string NombreCuenta { get; set; }
        public string PlacaVehiculo { get; set; }
        public int IdTipoTransaccion { get; set; }
        public string TipoTransaccion { get; set; }
        public decimal CupoCuenta { get; set; }
        public DateTime FechaVigenciaCuenta { get; set; }
        public bool IdentificadorVehiculoActivo { get; set; }
        public bool Existevehiculo { get; set; }
        public bool BloqueoVehiculo { get; set; }
        public bool ExisteCuenta { get; set; }
        public bool BloqueoCuenta { get; set; }
    }
}
