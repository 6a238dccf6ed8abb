using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using VelnoTo.Droid.Enumeraciones;
using VelnoTo.Droid.Models;

namespace VelnoTo.Droid.Services
{
    /// <summary>
    /// Data access for the basket: sellers and islands, invoices, products and stock, sales with
    /// their lines and receipts, and credit accounts. Every method opens its own connection.
    /// </summary>
    public class ProductoCanasta
    {
        private string ip;
        private string usuario;
        private string password;
        private string cadenaConexion;

        public ProductoCanasta(string dirIp, string user, string pass)
        {
            ip = dirIp;
            usuario = user;
            password = pass;
            cadenaConexion = "data source=" + ip + ";initial catalog=EstacionTELVAVIO;user id=" + usuario + ";password=" + password + "; Connect Timeout=10";
        }

        /// <summary>
        /// One row for each open shift (state 1) of the seller with these credentials. The message
        /// gets the database error's text.
        /// </summary>
        public List<VendedorIslaModel> LoginVendedor(string usuarioVendedor, string passwordVendedor, ref string mensaje)
        {
            string query = @"SELECT v.[Pk_IdIslero], v.[Nombre], v.[Apellido], t.[Fk_IdIsla], i.[NumeroIsla], t.[Pk_IdTurno]
                               FROM [dbo].[Islero] v
                               JOIN [Turnos].[Turno] t ON t.[Fk_IdIslero] = v.[Pk_IdIslero]
                               JOIN [dbo].[Isla] i ON i.[Pk_IdIsla] = t.[Fk_IdIsla]
                              WHERE v.[Usuario] = @Usuario and v.[Password] = @Password and t.[Fk_IdEstadoTurno] = 1
                              ORDER BY i.[NumeroIsla]";
            try
            {
                return Consultar(query, p =>
                {
                    p.Add("@Usuario", SqlDbType.VarChar).Value = usuarioVendedor;
                    p.Add("@Password", SqlDbType.VarChar).Value = passwordVendedor;
                }, r => new VendedorIslaModel
                {
                    IdIslero = r.GetInt32(0),
                    Nombre = r.GetString(1),
                    Apellido = r.GetString(2),
                    IdIsla = r.GetInt32(3),
                    NumeroIsla = r.GetInt32(4),
                    IdTurno = r.GetInt32(5)
                });
            }
            catch (Exception ex)
            {
                mensaje = ex.Message;
                return new List<VendedorIslaModel>();
            }
        }

        public List<IslaModel> ObtenerIslas()
        {
            return Consultar("SELECT [NumeroIsla] FROM [dbo].[Isla] ORDER BY [NumeroIsla]", p => { }, r => new IslaModel { NumeroIsla = r.GetInt32(0) });
        }

        /// <summary>
        /// The newest active invoice resolution; Activa is true only when one exists and today lies
        /// within its dates.
        /// </summary>
        public FacturaModel BuscarFactura()
        {
            string query = @"SELECT TOP(1) [Pk_IdFactura], [RangoInicial], [RangoFinal], [FechaInicial], [FechaFinal]
                               FROM [dbo].[Factura]
                              WHERE [Activa] = 1
                              ORDER BY [Pk_IdFactura] DESC";
            var hoy = DateTime.Now;
            var facturas = Consultar(query, p => { }, r => new FacturaModel
            {
                IdFactura = r.GetInt32(0),
                RangoInicial = r.GetInt32(1),
                RangoFinal = r.GetInt32(2),
                Activa = r.GetDateTime(3) <= hoy && hoy <= r.GetDateTime(4)
            });
            return facturas.Count > 0 ? facturas[0] : new FacturaModel();
        }

        /// <summary>
        /// The invoice detail with the highest number of the resolution; all ids zero when none.
        /// </summary>
        public FacturaDetalleModel BuscarUltimoNumeroFactura(FacturaModel factura)
        {
            string query = @"SELECT TOP(1) [Pk_IdDetalleFactura], [NumeroFactura], [Fk_IdFactura]
                               FROM [dbo].[FacturaDetalle]
                              WHERE [Fk_IdFactura] = @IdFactura
                              ORDER BY [NumeroFactura] DESC";
            var detalles = Consultar(query, p => p.Add("@IdFactura", SqlDbType.Int).Value = factura.IdFactura, r => new FacturaDetalleModel
            {
                IdDetalleFactura = r.GetInt32(0),
                NumeroFactura = r.GetInt32(1),
                IdFactura = r.GetInt32(2)
            });
            return detalles.Count > 0 ? detalles[0] : new FacturaDetalleModel();
        }

        /// <summary>
        /// The product with this code in the island's warehouse when its stock covers the quantity;
        /// otherwise a model with a null Codigo.
        /// </summary>
        public ProductoCanastaModel BuscarProductoCanasta(string codigo, int cantidad, int numeroIsla)
        {
            string query = @"SELECT TOP(1) p.[Pk_IdProductoCanasta], p.[Codigo], p.[Nombre], p.[PrecioVenta], p.[Impuesto], s.[Fk_IdAlmacen], i.[NumeroIsla]
                               FROM [Canasta].[Producto] p
                               JOIN [Canasta].[Stock] s ON s.[Fk_IdProductoCanasta] = p.[Pk_IdProductoCanasta]
                               JOIN [Canasta].[Almacen] a ON a.[Pk_IdAlmacen] = s.[Fk_IdAlmacen]
                               JOIN [dbo].[Isla] i ON i.[Pk_IdIsla] = a.[Fk_IdIsla]
                              WHERE p.[Codigo] = @Codigo and i.[NumeroIsla] = @NumeroIsla and s.[Cantidad] >= @Cantidad";
            var productos = Consultar(query, p =>
            {
                p.Add("@Codigo", SqlDbType.VarChar).Value = codigo;
                p.Add("@NumeroIsla", SqlDbType.Int).Value = numeroIsla;
                p.Add("@Cantidad", SqlDbType.Int).Value = cantidad;
            }, r => new ProductoCanastaModel
            {
                Id = r.GetInt32(0),
                Codigo = r.GetString(1),
                Nombre = r.GetString(2),
                PrecioVenta = r.GetDecimal(3),
                Impuesto = r.GetDecimal(4),
                IdAlmacen = r.GetInt32(5),
                NumeroIsla = r.GetInt32(6),
                Cantidad = cantidad
            });
            return productos.Count > 0 ? productos[0] : new ProductoCanastaModel();
        }

        public List<PosicionIslaModel> BuscarPosicionIsla(int idIsla)
        {
            string query = @"SELECT p.[Pk_IdPosicion], p.[Fk_IdDispensador], p.[Fk_IdIsla], p.[NumeroComunicacion], i.[NumeroIsla]
                               FROM [dbo].[Posicion] p
                               JOIN [dbo].[Isla] i ON i.[Pk_IdIsla] = p.[Fk_IdIsla]
                              WHERE p.[Fk_IdIsla] = @IdIsla
                              ORDER BY p.[Pk_IdPosicion]";
            return Consultar(query, p => p.Add("@IdIsla", SqlDbType.Int).Value = idIsla, r => new PosicionIslaModel
            {
                IdPosicion = r.GetInt32(0),
                IdDispensador = r.GetInt32(1),
                IdIsla = r.GetInt32(2),
                NumeroComunicacion = r.GetInt32(3),
                NumeroIsla = r.GetInt32(4)
            });
        }

        public List<StockModel> ObtenerStockByIsla(int idIsla)
        {
            string query = @"SELECT p.[Nombre], s.[Cantidad]
                               FROM [Canasta].[Stock] s
                               JOIN [Canasta].[Almacen] a ON a.[Pk_IdAlmacen] = s.[Fk_IdAlmacen]
                               JOIN [Canasta].[Producto] p ON p.[Pk_IdProductoCanasta] = s.[Fk_IdProductoCanasta]
                              WHERE a.[Fk_IdIsla] = @IdIsla
                              ORDER BY p.[Nombre]";
            return Consultar(query, p => p.Add("@IdIsla", SqlDbType.Int).Value = idIsla, r => new StockModel { Nombre = r.GetString(0), Cantidad = r.GetInt32(1) });
        }

        /// <summary>
        /// The lines sold in the shift's active sales; PrecioVenta is each line's registered total.
        /// </summary>
        public List<ProductoCanastaModel> ObtenerProductodVendidosByTurno(int idTurno)
        {
            string query = @"SELECT p.[Codigo], p.[Nombre], d.[Cantidad], d.[TotalRegistrado]
                               FROM [Canasta].[DetalleTransaccion] d
                               JOIN [Canasta].[Transaccion] t ON t.[Pk_IdCanastaTransaccion] = d.[Fk_IdCanastaTransaccion]
                               JOIN [Canasta].[Producto] p ON p.[Pk_IdProductoCanasta] = d.[Fk_IdProductoCanasta]
                              WHERE t.[Fk_Idturno] = @IdTurno and t.[Activa] = 1
                              ORDER BY d.[Pk_IdDetalleTransaccion]";
            return Consultar(query, p => p.Add("@IdTurno", SqlDbType.Int).Value = idTurno, r => new ProductoCanastaModel
            {
                Codigo = r.GetString(0),
                Nombre = r.GetString(1),
                Cantidad = r.GetInt32(2),
                PrecioVenta = r.GetDecimal(3)
            });
        }

        /// <summary>
        /// Writes the invoice detail and the sale; returns the sale's transaction id.
        /// </summary>
        public int RegistrarVentaCanasta(RegistrarVentaCanastaModel venta)
        {
            return RegistrarVenta(venta, "", "", "", p => { });
        }

        /// <summary>
        /// The account sale: the sale carries the account's fields, and the account's remaining
        /// credit becomes Saldo.
        /// </summary>
        public int RegistrarVentaCanastaCliente(RegistrarVentaCanastaModel venta)
        {
            return RegistrarVenta(venta,
                ",[Fk_IdCuenta],[Fk_IdIdentificador],[NombreCuenta],[Placa],[Serial],[TipoCuenta],[Saldo]",
                ", @IdCuenta, @IdIdentificador, @NombreCuenta, @Placa, @Serial, @TipoCuenta, @Saldo",
                "UPDATE [Cuentas].[Cuenta] SET [Cupo] = @Saldo WHERE [Pk_IdCuenta] = @IdCuenta;",
                p =>
                {
                    p.Add("@IdCuenta", SqlDbType.Int).Value = venta.Idcuenta;
                    p.Add("@IdIdentificador", SqlDbType.Int).Value = venta.IdIdentificador;
                    p.Add("@NombreCuenta", SqlDbType.VarChar).Value = Valor(venta.NombreCuenta);
                    p.Add("@Placa", SqlDbType.VarChar).Value = Valor(venta.Placa);
                    p.Add("@Serial", SqlDbType.VarChar).Value = Valor(venta.Serial);
                    p.Add("@TipoCuenta", SqlDbType.VarChar).Value = Valor(venta.TipoCuenta);
                    p.Add("@Saldo", SqlDbType.Money).Value = decimal.Parse(venta.Saldo);
                });
        }

        private int RegistrarVenta(RegistrarVentaCanastaModel venta, string columnas, string valores, string actualizacion, Action<SqlParameterCollection> parametros)
        {
            string query = @"INSERT INTO [dbo].[FacturaDetalle] ([NumeroFactura],[Fk_IdFactura]) VALUES (@NumeroFactura, @IdFactura);
                             INSERT INTO [Canasta].[Transaccion] ([FechaTransaccion],[TotalDineroTransaccion],[Totalbase],[TotalImpuesto],[Fk_Idturno],[Fk_IdPosicion],[Fk_IdEstadoTransaccion],[Fk_IdFacturaDetalle],[Activa],[Cliente],[Nit]" + columnas + @")
                             VALUES (@Fecha, @TotalDinero, @TotalBase, @TotalImpuesto, @IdTurno, @IdPosicion, @IdEstadoTransaccion, SCOPE_IDENTITY(), 1, @Cliente, @Nit" + valores + @");
                             " + actualizacion + @"
                             SELECT SCOPE_IDENTITY();";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@NumeroFactura", SqlDbType.Int).Value = venta.NumeroFactura;
                    comando.Parameters.Add("@IdFactura", SqlDbType.Int).Value = venta.IdFactura;
                    comando.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = DateTime.Now;
                    comando.Parameters.Add("@TotalDinero", SqlDbType.Float).Value = (double)venta.TotalDinero;
                    comando.Parameters.Add("@TotalBase", SqlDbType.Float).Value = (double)venta.TotalBase;
                    comando.Parameters.Add("@TotalImpuesto", SqlDbType.Float).Value = (double)venta.TotalImpuesto;
                    comando.Parameters.Add("@IdTurno", SqlDbType.Int).Value = venta.IdTurno;
                    comando.Parameters.Add("@IdPosicion", SqlDbType.Int).Value = venta.IdPosicion;
                    comando.Parameters.Add("@IdEstadoTransaccion", SqlDbType.Int).Value = venta.IdEstadoTransaccion;
                    comando.Parameters.Add("@Cliente", SqlDbType.VarChar).Value = Valor(venta.Cliente);
                    comando.Parameters.Add("@Nit", SqlDbType.VarChar).Value = Valor(venta.Nit);
                    parametros(comando.Parameters);
                    return Convert.ToInt32(comando.ExecuteScalar());
                }
            }
        }

        public int ObtenerFacturaByidCanastaTransaccion(int idCanastaTransaccion)
        {
            string query = @"SELECT f.[NumeroFactura]
                               FROM [Canasta].[Transaccion] t
                               JOIN [dbo].[FacturaDetalle] f ON f.[Pk_IdDetalleFactura] = t.[Fk_IdFacturaDetalle]
                              WHERE t.[Pk_IdCanastaTransaccion] = @IdTransaccion";
            var numeros = Consultar(query, p => p.Add("@IdTransaccion", SqlDbType.Int).Value = idCanastaTransaccion, r => r.GetInt32(0));
            return numeros.Count > 0 ? numeros[0] : 0;
        }

        /// <summary>
        /// Writes a line of the sale and takes its quantity out of the warehouse's stock.
        /// </summary>
        public bool RegistrarDetalleTransaccion(RegistrarDetalleTransaccionModel detalle)
        {
            string query = @"INSERT INTO [Canasta].[DetalleTransaccion] ([Fk_IdCanastaTransaccion],[Fk_IdProductoCanasta],[Fk_IdAlmacen],[Cantidad],[TotalRegistrado],[Impuesto],[Base])
                             VALUES (@IdTransaccion, @IdProductoCanasta, @IdAlmacen, @Cantidad, @TotalRegistrado, @Impuesto, @Base);
                             UPDATE [Canasta].[Stock] SET [Cantidad] = [Cantidad] - @Cantidad
                              WHERE [Fk_IdAlmacen] = @IdAlmacen and [Fk_IdProductoCanasta] = @IdProductoCanasta";
            return Ejecutar(query, p =>
            {
                p.Add("@IdTransaccion", SqlDbType.Int).Value = detalle.IdTransaccion;
                p.Add("@IdProductoCanasta", SqlDbType.Int).Value = detalle.IdProductoCanasta;
                p.Add("@IdAlmacen", SqlDbType.Int).Value = detalle.IdAlmacen;
                p.Add("@Cantidad", SqlDbType.Int).Value = detalle.Cantidad;
                p.Add("@TotalRegistrado", SqlDbType.Money).Value = detalle.TotalRegistrado;
                p.Add("@Impuesto", SqlDbType.Money).Value = detalle.Impuesto;
                p.Add("@Base", SqlDbType.Money).Value = detalle.Base;
            });
        }

        /// <summary>
        /// Queues the sale for the fiscal printer with the amount paid.
        /// </summary>
        public bool RegistrarVentaCanastaFiscal(RegistrarVentaCanastaModel venta, int idTransaccion, string valorPago)
        {
            string query = @"INSERT INTO [Canasta].[VentaFiscal] ([Fk_IdCanastaTransaccion],[NumeroFactura],[ValorPago],[Impreso])
                             VALUES (@IdTransaccion, @NumeroFactura, @ValorPago, @Impreso)";
            return Ejecutar(query, p =>
            {
                p.Add("@IdTransaccion", SqlDbType.Int).Value = idTransaccion;
                p.Add("@NumeroFactura", SqlDbType.Int).Value = venta.NumeroFactura;
                p.Add("@ValorPago", SqlDbType.Money).Value = decimal.Parse(valorPago);
                p.Add("@Impreso", SqlDbType.Bit).Value = false;
            });
        }

        /// <summary>
        /// The basket configuration; its Valor 1 means invoice, anything else receipt. Null when
        /// there is none.
        /// </summary>
        public CanastaConfiguracionModel BuscarCanastaConfiguracion()
        {
            var configuraciones = Consultar("SELECT TOP(1) [Valor] FROM [Canasta].[Configuracion] ORDER BY [Pk_IdConfiguracion]", p => { }, r => new CanastaConfiguracionModel { Valor = r.GetString(0) });
            return configuraciones.Count > 0 ? configuraciones[0] : null;
        }

        /// <summary>
        /// Queues the text for the printer of the sale's position, not yet printed.
        /// </summary>
        public bool InsertarRecibo(string texto, RegistrarVentaCanastaModel venta)
        {
            return InsertarImpresion(texto, venta.IdPosicion, venta.NumeroFactura);
        }

        /// <summary>
        /// Queues the text for the fiscal printer, which is position 0.
        /// </summary>
        public bool InsertarReciboFiscal(string texto, RegistrarVentaCanastaModel venta)
        {
            return InsertarImpresion(texto, 0, venta.NumeroFactura);
        }

        private bool InsertarImpresion(string texto, int posicion, int consecutivoVenta)
        {
            string query = @"INSERT INTO [dbo].[ImpresionPosicion] ([Posicion],[ConsecutivoVenta],[Texto],[Impreso])
                             VALUES (@Posicion, @ConsecutivoVenta, @Texto, @Impreso)";
            return Ejecutar(query, p =>
            {
                p.Add("@Posicion", SqlDbType.Int).Value = posicion;
                p.Add("@ConsecutivoVenta", SqlDbType.Int).Value = consecutivoVenta;
                p.Add("@Texto", SqlDbType.VarChar).Value = texto;
                p.Add("@Impreso", SqlDbType.Bit).Value = false;
            });
        }

        /// <summary>
        /// The account behind the vehicle identifier with this serial and password. The Existe
        /// flags stay false for what does not match.
        /// </summary>
        public CuentaModel ValidarCupoCredito(string identificador, string passwordIdentificador)
        {
            string query = @"SELECT i.[Pk_IdIdentificador], i.[Activo], v.[Pk_IdVehiculo], v.[Placa], v.[Bloqueado],
                                    c.[Pk_IdCuenta], c.[NombreCuenta], c.[Fk_IdTipoTransaccion], c.[Cupo], c.[FechaVigencia], c.[Bloqueada]
                               FROM [Cuentas].[Identificador] i
                               LEFT JOIN [Cuentas].[Vehiculo] v ON v.[Pk_IdVehiculo] = i.[Fk_IdVehiculo]
                               LEFT JOIN [Cuentas].[Cuenta] c ON c.[Pk_IdCuenta] = v.[Fk_IdCuenta]
                              WHERE i.[Serial] = @Serial and i.[Password] = @Password";
            var cuentas = Consultar(query, p =>
            {
                p.Add("@Serial", SqlDbType.VarChar).Value = identificador;
                p.Add("@Password", SqlDbType.VarChar).Value = passwordIdentificador;
            }, r =>
            {
                var cuenta = new CuentaModel { IdIdentificador = r.GetInt32(0), IdentificadorVehiculoActivo = r.GetBoolean(1) };
                if (!r.IsDBNull(2))
                {
                    cuenta.Existevehiculo = true;
                    cuenta.PlacaVehiculo = r.GetString(3);
                    cuenta.BloqueoVehiculo = r.GetBoolean(4);
                }
                if (!r.IsDBNull(5))
                {
                    cuenta.ExisteCuenta = true;
                    cuenta.Idcuenta = r.GetInt32(5);
                    cuenta.NombreCuenta = r.GetString(6);
                    cuenta.IdTipoTransaccion = r.GetInt32(7);
                    cuenta.TipoTransaccion = ((TipoTransaccionEnum)cuenta.IdTipoTransaccion).ToString();
                    cuenta.CupoCuenta = r.GetDecimal(8);
                    cuenta.FechaVigenciaCuenta = r.GetDateTime(9);
                    cuenta.BloqueoCuenta = r.GetBoolean(10);
                }
                return cuenta;
            });
            return cuentas.Count > 0 ? cuentas[0] : new CuentaModel();
        }

        private static object Valor(string texto)
        {
            return (object)texto ?? DBNull.Value;
        }

        private List<T> Consultar<T>(string query, Action<SqlParameterCollection> parametros, Func<SqlDataReader, T> leer)
        {
            var result = new List<T>();
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    parametros(comando.Parameters);
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(leer(reader));
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        private bool Ejecutar(string query, Action<SqlParameterCollection> parametros)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        parametros(comando.Parameters);
                        comando.ExecuteNonQuery();
                    }
                    connection.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
