/*
 * Plain data for one record: a double amount, a date, a shift id and an active flag.
 */
using System;

namespace VelnoTo.Droid.Models
{
    public class ConsignacionModel
    {
        public int IdConsignacion { get; set; }
        public double Valor { get; set; }
        public DateTime Fecha { get; set; }
        public int IdTurno { get; set; }
        public bool Activa { get; set; }
    }
}
