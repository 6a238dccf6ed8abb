/*
 * Input to the sale writers and the print queue. NumeroFactura and IdFactura become the invoice
 * detail row. Only RegistrarVentaCanastaCliente writes the account fields.
 */
namespace VelnoTo.Droid.Models
{
    public class RegistrarVentaCanastaModel
    {
        public int NumeroFactura { get; set; }
        public int IdFactura { get; set; }
        public int IdTurno { get; set; }
        public int IdPosicion { get; set; }
        public int IdEstadoTransaccion { get; set; }
        public decimal TotalDinero { get; set; }
        public decimal TotalBase { get; set; }
        public decimal TotalImpuesto { get; set; }
        public string Cliente { get; set; }
        public string Nit { get; set; }
        public int Idcuenta { get; set; }
        public int IdIdentificador { get; set; }
        public string NombreCuenta { get; set; }
        public string Placa { get; set; }
        public string Serial { get; set; }
        public string TipoCuenta { get; set; }
        /// <summary>
        /// Kept as text and parsed with decimal.Parse under the current culture when it is written,
        /// so an unparsable value throws at that point.
        /// </summary>
        public string Saldo { get; set; }
    }
}
