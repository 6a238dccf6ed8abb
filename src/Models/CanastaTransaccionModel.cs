/*
 * Carries one basket sale as plain data: money totals as double, links to a shift, a position, a
 * transaction state and an invoice detail, and an active flag. Nothing here computes or checks the
 * totals.
 */
using System;

namespace VelnoTo.Droid.Models
{
    public class CanastaTransaccionModel
    {
        public int IdCanastaTransaccion { get; set; }
        public DateTime FechaTransaccion { get; set; }
        public double TotalDineroTransaccion { get; set; }
        public double TotalBase { get; set; }
        public double TotalImpuesto { get; set; }
        public int IdTurno { get; set; }
        public int IdPosicion { get; set; }
        public int IdEstadoTransaccion { get; set; }
        public int IdFacturaDetalle { get; set; }
        public bool Activa { get; set; }
    }
}
