/*
 * One row of ObtenerStockByIsla: a product name and its quantity.
 */
namespace VelnoTo.Droid.Models
{
    public class StockModel
    {
        public string Nombre { get; set; }
        public int Cantidad { get; set; }
    }
}
