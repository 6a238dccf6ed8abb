/*
 * Collects a purchase's amounts and ids as integers, plus two text fields, and turns them into one
 * text line through formaString. Callers set every field, and nothing here checks or relates the
 * amounts to each other.
 */
namespace VelnoTo.Droid.Models
{
    public class DataCompraCredibancoModel
    {
        public int valorVenta { get; set; }
        public int valorIva { get; set; }
        public int valorImpuestos { get; set; }
        public int valorPropina { get; set; }
        public int valorTotal { get; set; }
        public int numFactura { get; set; }
        public int idCajero { get; set; }
        public int idDescuento { get; set; }
        public int valorConDescuento { get; set; }
        public int tipoCombustible { get; set; }
        public int kilometraje { get; set; }
        public int galones { get; set; }
        public string codigoTerminal { get; set; }
        public int valorDescuento { get; set; }
        public string numCaja { get; set; }

        /// <summary>
        /// The purchase as the gateway takes it: each field as name:value, joined by commas.
        /// </summary>
        public string formaString()
        {
            // Fields appear in declaration order as name:value pairs. Ints print as whole numbers
            // with no separators. A null codigoTerminal or numCaja prints as nothing, so a null
            // numCaja ends the text with ",numCaja:". Commas or colons inside the two strings are
            // written as they are.
            return "valorVenta:" + valorVenta + ",valorIva:" + valorIva + ",valorImpuestos:" + valorImpuestos +
                ",valorPropina:" + valorPropina + ",valorTotal:" + valorTotal + ",numFactura:" + numFactura +
                ",idCajero:" + idCajero + ",idDescuento:" + idDescuento + ",valorConDescuento:" + valorConDescuento +
                ",tipoCombustible:" + tipoCombustible + ",kilometraje:" + kilometraje + ",galones:" + galones +
                ",codigoTerminal:" + codigoTerminal + ",valorDescuento:" + valorDescuento + ",numCaja:" + numCaja;
        }
    }
}
