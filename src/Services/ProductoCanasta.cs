/*
 * Reads and writes the station's SQL Server database through SqlClient, using one connection
 * string built in the constructor. A basket sale passes ids from call to call. BuscarFactura gives
 * the resolution and BuscarUltimoNumeroFactura its highest number. BuscarProductoCanasta checks a
 * product against its island's stock. RegistrarVentaCanasta or RegistrarVentaCanastaCliente writes
 * the invoice detail and the sale and returns the sale id, which RegistrarDetalleTransaccion and
 * RegistrarVentaCanastaFiscal need. Printing is queued as rows with Impreso false. LoginVendedor
 * and the bool-returning writers catch errors; every other method lets connection, SQL and reader
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// ip, usuario and password are read only by the constructor to build cadenaConexion, and
        /// no method reads them afterwards.
        /// </summary>
        private string ip;
        private string usuario;
        private string password;
        /// <summary>
        /// Set once in the constructor and never reassigned, so every method of this object talks
        /// to the same server with the same credentials.
        /// </summary>
        private string cadenaConexion;

        /// <summary>
        /// Nothing connects here; the first method call opens the first connection.
        /// </summary>
        public ProductoCanasta(string dirIp, string user, string pass)
        {
            ip = dirIp;
            usuario = user;
            password = pass;
            // SqlClient reads Connect Timeout in seconds, so a server that cannot be reached makes
            // Open fail after about 10 seconds, shorter than the default of 15.
            cadenaConexion = "data source=" + ip + ";initial catalog=EstacionTELVAVIO;user id=" + usuario + ";password=" + password + "; Connect Timeout=10";
        }

        /// <summary>
        /// One row for each open shift (state 1) of the seller with these credentials. The message
        /// gets the database error's text.
        /// </summary>
        public List<VendedorIslaModel> LoginVendedor(string usuarioVendedor, string passwordVendedor, ref string mensaje)
        {
            // Stays empty when no open shift matches. An empty list with mensaje untouched means
            // the credentials or shift state found nothing; an empty list with mensaje set means a
            // failure.
            var result = new List<VendedorIslaModel>();
            // Ordering by island number lists a seller's islands in ascending order when there are
            // several open shifts.
            string query = @"SELECT v.[Pk_IdIslero], v.[Nombre], v.[Apellido], t.[Fk_IdIsla], i.[NumeroIsla], t.[Pk_IdTurno]
                               FROM [dbo].[Islero] v
                               JOIN [Turnos].[Turno] t ON t.[Fk_IdIslero] = v.[Pk_IdIslero]
                               JOIN [dbo].[Isla] i ON i.[Pk_IdIsla] = t.[Fk_IdIsla]
                              WHERE v.[Usuario] = @Usuario and v.[Password] = @Password and t.[Fk_IdEstadoTurno] = 1
                              ORDER BY i.[NumeroIsla]";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        // The credentials travel as VarChar parameters, not as part of the SQL
                        // text.
                        comando.Parameters.Add("@Usuario", System.Data.SqlDbType.VarChar).Value = usuarioVendedor;
                        comando.Parameters.Add("@Password", System.Data.SqlDbType.VarChar).Value = passwordVendedor;
                        using (SqlDataReader reader = comando.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var vendedor = new VendedorIslaModel();
                                // Columns are read by position, so the SELECT list above must keep
                                // this order. A NULL Nombre or Apellido throws in GetString and
                                // ends in the catch below.
                                vendedor.IdIslero = reader.GetInt32(0);
                                vendedor.Nombre = reader.GetString(1);
                                vendedor.Apellido = reader.GetString(2);
                                vendedor.IdIsla = reader.GetInt32(3);
                                vendedor.NumeroIsla = reader.GetInt32(4);
                                vendedor.IdTurno = reader.GetInt32(5);
                                result.Add(vendedor);
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message reaches the caller through the ref parameter; the
                // exception itself is dropped.
                mensaje = ex.Message;
                // Rows read before the failure are discarded, so the caller never gets a partial
                // list.
                result = new List<VendedorIslaModel>();
            }
            return result;
        }

        /// <summary>
        /// Has no try/catch: a failed Open or query throws to the caller, unlike LoginVendedor. An
        /// empty Isla table gives an empty list.
        /// </summary>
        public List<IslaModel> ObtenerIslas()
        {
            var result = new List<IslaModel>();
            string query = @"SELECT [NumeroIsla] FROM [dbo].[Isla] ORDER BY [NumeroIsla]";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var isla = new IslaModel();
                            isla.NumeroIsla = reader.GetInt32(0);
                            result.Add(isla);
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// The newest active invoice resolution; Activa is true only when one exists and today lies
        /// within its dates.
        /// </summary>
        public FacturaModel BuscarFactura()
        {
            // Starts with IdFactura 0 and Activa false, which is exactly what comes back when no
            // active row exists.
            FacturaModel model = new FacturaModel();
            string query = @"SELECT TOP(1) [Pk_IdFactura], [RangoInicial], [RangoFinal], [FechaInicial], [FechaFinal]
                               FROM [dbo].[Factura]
                              WHERE [Activa] = 1
                              ORDER BY [Pk_IdFactura] DESC";
            // Taken once, before the query, from the device clock, so the check uses the app's
            // time and not the server's. It includes the time of day, so a FechaFinal stored at
            // midnight ends the valid range at the start of that day.
            var hoy = DateTime.Now;
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        // TOP(1) makes this loop run at most once.
                        while (reader.Read())
                        {
                            // An expired or not-yet-started resolution still returns its id and
                            // range; only Activa being false tells it apart.
                            model.IdFactura = reader.GetInt32(0);
                            model.RangoInicial = reader.GetInt32(1);
                            model.RangoFinal = reader.GetInt32(2);
                            // Both ends are inclusive. A NULL in either date column throws in
                            // GetDateTime, and with no catch the exception reaches the caller.
                            model.Activa = reader.GetDateTime(3) <= hoy && hoy <= reader.GetDateTime(4);
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }

        /// <summary>
        /// The invoice detail with the highest number of the resolution; all ids zero when none.
        /// </summary>
        public FacturaDetalleModel BuscarUltimoNumeroFactura(FacturaModel factura)
        {
            // All three ids stay zero when the resolution has no detail row yet.
            FacturaDetalleModel model = new FacturaDetalleModel();
            // Ordering on NumeroFactura rather than on the detail id picks the highest invoice
            // number regardless of the order in which rows were inserted.
            string query = @"SELECT TOP(1) [Pk_IdDetalleFactura], [NumeroFactura], [Fk_IdFactura]
                               FROM [dbo].[FacturaDetalle]
                              WHERE [Fk_IdFactura] = @IdFactura
                              ORDER BY [NumeroFactura] DESC";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    // A null factura throws NullReferenceException here, after the connection is
                    // open but before the query runs.
                    comando.Parameters.Add("@IdFactura", System.Data.SqlDbType.Int).Value = factura.IdFactura;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model.IdDetalleFactura = reader.GetInt32(0);
                            model.NumeroFactura = reader.GetInt32(1);
                            model.IdFactura = reader.GetInt32(2);
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }

        /// <summary>
        /// The product with this code in the island's warehouse when its stock covers the quantity;
        /// otherwise a model with a null Codigo.
        /// </summary>
        public ProductoCanastaModel BuscarProductoCanasta(string codigo, int cantidad, int numeroIsla)
        {
            // Codigo stays null and Id stays 0 when no row passes the filter. The result is the
            // same whether the code is unknown, belongs to another island or has too little stock,
            // so the caller cannot tell these cases apart.
            ProductoCanastaModel model = new ProductoCanastaModel();
            // The quantity test runs in SQL and is inclusive: a stock row of 5 passes for cantidad
            // 5 and fails for 6.
            string query = @"SELECT TOP(1) p.[Pk_IdProductoCanasta], p.[Codigo], p.[Nombre], p.[PrecioVenta], p.[Impuesto], s.[Fk_IdAlmacen], i.[NumeroIsla]
                               FROM [Canasta].[Producto] p
                               JOIN [Canasta].[Stock] s ON s.[Fk_IdProductoCanasta] = p.[Pk_IdProductoCanasta]
                               JOIN [Canasta].[Almacen] a ON a.[Pk_IdAlmacen] = s.[Fk_IdAlmacen]
                               JOIN [dbo].[Isla] i ON i.[Pk_IdIsla] = a.[Fk_IdIsla]
                              WHERE p.[Codigo] = @Codigo and i.[NumeroIsla] = @NumeroIsla and s.[Cantidad] >= @Cantidad";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    // The island is matched by its number, through Almacen to Isla, and not by its
                    // id as in BuscarPosicionIsla.
                    comando.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar).Value = codigo;
                    comando.Parameters.Add("@NumeroIsla", System.Data.SqlDbType.Int).Value = numeroIsla;
                    comando.Parameters.Add("@Cantidad", System.Data.SqlDbType.Int).Value = cantidad;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model.Id = reader.GetInt32(0);
                            model.Codigo = reader.GetString(1);
                            model.Nombre = reader.GetString(2);
                            model.PrecioVenta = reader.GetDecimal(3);
                            model.Impuesto = reader.GetDecimal(4);
                            model.IdAlmacen = reader.GetInt32(5);
                            model.NumeroIsla = reader.GetInt32(6);
                            // Cantidad records the requested quantity, not the stock on hand.
                            // VrUnit and ValorImpuesto are left at zero.
                            model.Cantidad = cantidad;
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }

        /// <summary>
        /// Filters on the island's primary key, unlike BuscarProductoCanasta, which takes the
        /// island number. An unknown id gives an empty list.
        /// </summary>
        public List<PosicionIslaModel> BuscarPosicionIsla(int idIsla)
        {
            var result = new List<PosicionIslaModel>();
            // The join adds the island number to each position row, and rows come sorted by
            // position id.
            string query = @"SELECT p.[Pk_IdPosicion], p.[Fk_IdDispensador], p.[Fk_IdIsla], p.[NumeroComunicacion], i.[NumeroIsla]
                               FROM [dbo].[Posicion] p
                               JOIN [dbo].[Isla] i ON i.[Pk_IdIsla] = p.[Fk_IdIsla]
                              WHERE p.[Fk_IdIsla] = @IdIsla
                              ORDER BY p.[Pk_IdPosicion]";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@IdIsla", System.Data.SqlDbType.Int).Value = idIsla;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var posicion = new PosicionIslaModel();
                            posicion.IdPosicion = reader.GetInt32(0);
                            posicion.IdDispensador = reader.GetInt32(1);
                            posicion.IdIsla = reader.GetInt32(2);
                            posicion.NumeroComunicacion = reader.GetInt32(3);
                            posicion.NumeroIsla = reader.GetInt32(4);
                            result.Add(posicion);
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Also keyed by island id, through each warehouse's Fk_IdIsla. Every stock row is listed
        /// whatever its quantity, sorted by product name.
        /// </summary>
        public List<StockModel> ObtenerStockByIsla(int idIsla)
        {
            var result = new List<StockModel>();
            string query = @"SELECT p.[Nombre], s.[Cantidad]
                               FROM [Canasta].[Stock] s
                               JOIN [Canasta].[Almacen] a ON a.[Pk_IdAlmacen] = s.[Fk_IdAlmacen]
                               JOIN [Canasta].[Producto] p ON p.[Pk_IdProductoCanasta] = s.[Fk_IdProductoCanasta]
                              WHERE a.[Fk_IdIsla] = @IdIsla
                              ORDER BY p.[Nombre]";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@IdIsla", System.Data.SqlDbType.Int).Value = idIsla;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var stock = new StockModel();
                            stock.Nombre = reader.GetString(0);
                            stock.Cantidad = reader.GetInt32(1);
                            result.Add(stock);
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// The lines sold in the shift's active sales; PrecioVenta is each line's registered total.
        /// </summary>
        public List<ProductoCanastaModel> ObtenerProductodVendidosByTurno(int idTurno)
        {
            var result = new List<ProductoCanastaModel>();
            // Only sales with Activa = 1 count. A product sold in two sales appears twice, once
            // per line, in detail-id order.
            string query = @"SELECT p.[Codigo], p.[Nombre], d.[Cantidad], d.[TotalRegistrado]
                               FROM [Canasta].[DetalleTransaccion] d
                               JOIN [Canasta].[Transaccion] t ON t.[Pk_IdCanastaTransaccion] = d.[Fk_IdCanastaTransaccion]
                               JOIN [Canasta].[Producto] p ON p.[Pk_IdProductoCanasta] = d.[Fk_IdProductoCanasta]
                              WHERE t.[Fk_Idturno] = @IdTurno and t.[Activa] = 1
                              ORDER BY d.[Pk_IdDetalleTransaccion]";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@IdTurno", System.Data.SqlDbType.Int).Value = idTurno;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var producto = new ProductoCanastaModel();
                            producto.Codigo = reader.GetString(0);
                            producto.Nombre = reader.GetString(1);
                            producto.Cantidad = reader.GetInt32(2);
                            // Id, IdAlmacen, VrUnit and both tax fields stay zero in these rows;
                            // only code, name, quantity and this total are filled.
                            producto.PrecioVenta = reader.GetDecimal(3);
                            result.Add(producto);
                        }
                    }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Writes the invoice detail and the sale; returns the sale's transaction id.
        /// </summary>
        public int RegistrarVentaCanasta(RegistrarVentaCanastaModel venta)
        {
            int idTransaccion = 0;
            // One batch of three statements. The first SCOPE_IDENTITY() reads the FacturaDetalle
            // id just inserted and links the sale to it. The final SELECT SCOPE_IDENTITY() then
            // reads the Transaccion id, because the second insert replaced the scope's last
            // identity. Changing the statement order would link the wrong row or return the wrong
            // id.
            string query = @"INSERT INTO [dbo].[FacturaDetalle] ([NumeroFactura],[Fk_IdFactura]) VALUES (@NumeroFactura, @IdFactura);
                             INSERT INTO [Canasta].[Transaccion] ([FechaTransaccion],[TotalDineroTransaccion],[Totalbase],[TotalImpuesto],[Fk_Idturno],[Fk_IdPosicion],[Fk_IdEstadoTransaccion],[Fk_IdFacturaDetalle],[Activa],[Cliente],[Nit])
                             VALUES (@Fecha, @TotalDinero, @TotalBase, @TotalImpuesto, @IdTurno, @IdPosicion, @IdEstadoTransaccion, SCOPE_IDENTITY(), 1, @Cliente, @Nit);
                             SELECT SCOPE_IDENTITY();";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@NumeroFactura", System.Data.SqlDbType.Int).Value = venta.NumeroFactura;
                    comando.Parameters.Add("@IdFactura", System.Data.SqlDbType.Int).Value = venta.IdFactura;
                    // The sale's date comes from the device clock at write time, not from venta.
                    comando.Parameters.Add("@Fecha", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                    // The decimal totals are cast to double to match the Float parameters, so they
                    // are stored as binary floating point.
                    comando.Parameters.Add("@TotalDinero", System.Data.SqlDbType.Float).Value = (double)venta.TotalDinero;
                    comando.Parameters.Add("@TotalBase", System.Data.SqlDbType.Float).Value = (double)venta.TotalBase;
                    comando.Parameters.Add("@TotalImpuesto", System.Data.SqlDbType.Float).Value = (double)venta.TotalImpuesto;
                    comando.Parameters.Add("@IdTurno", System.Data.SqlDbType.Int).Value = venta.IdTurno;
                    comando.Parameters.Add("@IdPosicion", System.Data.SqlDbType.Int).Value = venta.IdPosicion;
                    comando.Parameters.Add("@IdEstadoTransaccion", System.Data.SqlDbType.Int).Value = venta.IdEstadoTransaccion;
                    // The fiscal sale sets no customer: NULL goes in their place.
                    comando.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar).Value = (object)venta.Cliente ?? DBNull.Value;
                    comando.Parameters.Add("@Nit", System.Data.SqlDbType.VarChar).Value = (object)venta.Nit ?? DBNull.Value;
                    // ExecuteScalar returns the first column of the first result set; the INSERTs
                    // produce none, so that is the SELECT's numeric identity, which
                    // Convert.ToInt32 turns into the int id. Any SQL error throws to the caller.
                    idTransaccion = Convert.ToInt32(comando.ExecuteScalar());
                }
                connection.Close();
            }
            return idTransaccion;
        }

        /// <summary>
        /// The account sale: the sale carries the account's fields, and the account's remaining
        /// credit becomes Saldo.
        /// </summary>
        public int RegistrarVentaCanastaCliente(RegistrarVentaCanastaModel venta)
        {
            int idTransaccion = 0;
            // Uses the same identity chaining as RegistrarVentaCanasta, with the UPDATE placed
            // before the final SELECT. An UPDATE creates no identity, so SCOPE_IDENTITY() still
            // returns the Transaccion id. The UPDATE overwrites Cupo with @Saldo instead of
            // subtracting, so venta.Saldo must already hold the new balance; the same value is
            // also stored on the sale row.
            string query = @"INSERT INTO [dbo].[FacturaDetalle] ([NumeroFactura],[Fk_IdFactura]) VALUES (@NumeroFactura, @IdFactura);
                             INSERT INTO [Canasta].[Transaccion] ([FechaTransaccion],[TotalDineroTransaccion],[Totalbase],[TotalImpuesto],[Fk_Idturno],[Fk_IdPosicion],[Fk_IdEstadoTransaccion],[Fk_IdFacturaDetalle],[Activa],[Cliente],[Nit],[Fk_IdCuenta],[Fk_IdIdentificador],[NombreCuenta],[Placa],[Serial],[TipoCuenta],[Saldo])
                             VALUES (@Fecha, @TotalDinero, @TotalBase, @TotalImpuesto, @IdTurno, @IdPosicion, @IdEstadoTransaccion, SCOPE_IDENTITY(), 1, @Cliente, @Nit, @IdCuenta, @IdIdentificador, @NombreCuenta, @Placa, @Serial, @TipoCuenta, @Saldo);
                             UPDATE [Cuentas].[Cuenta] SET [Cupo] = @Saldo WHERE [Pk_IdCuenta] = @IdCuenta;
                             SELECT SCOPE_IDENTITY();";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@NumeroFactura", System.Data.SqlDbType.Int).Value = venta.NumeroFactura;
                    comando.Parameters.Add("@IdFactura", System.Data.SqlDbType.Int).Value = venta.IdFactura;
                    comando.Parameters.Add("@Fecha", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                    comando.Parameters.Add("@TotalDinero", System.Data.SqlDbType.Float).Value = (double)venta.TotalDinero;
                    comando.Parameters.Add("@TotalBase", System.Data.SqlDbType.Float).Value = (double)venta.TotalBase;
                    comando.Parameters.Add("@TotalImpuesto", System.Data.SqlDbType.Float).Value = (double)venta.TotalImpuesto;
                    comando.Parameters.Add("@IdTurno", System.Data.SqlDbType.Int).Value = venta.IdTurno;
                    comando.Parameters.Add("@IdPosicion", System.Data.SqlDbType.Int).Value = venta.IdPosicion;
                    comando.Parameters.Add("@IdEstadoTransaccion", System.Data.SqlDbType.Int).Value = venta.IdEstadoTransaccion;
                    // The account sale sets no customer: NULL goes in their place.
                    comando.Parameters.Add("@Cliente", System.Data.SqlDbType.VarChar).Value = (object)venta.Cliente ?? DBNull.Value;
                    comando.Parameters.Add("@Nit", System.Data.SqlDbType.VarChar).Value = (object)venta.Nit ?? DBNull.Value;
                    // Idcuenta both fills Fk_IdCuenta and picks the account to update. An id that
                    // matches no account updates nothing, and no error is raised for that.
                    comando.Parameters.Add("@IdCuenta", System.Data.SqlDbType.Int).Value = venta.Idcuenta;
                    comando.Parameters.Add("@IdIdentificador", System.Data.SqlDbType.Int).Value = venta.IdIdentificador;
                    // Null account strings are sent as NULL. Idcuenta and IdIdentificador are ints
                    // and are sent as given, 0 included.
                    comando.Parameters.Add("@NombreCuenta", System.Data.SqlDbType.VarChar).Value = (object)venta.NombreCuenta ?? DBNull.Value;
                    comando.Parameters.Add("@Placa", System.Data.SqlDbType.VarChar).Value = (object)venta.Placa ?? DBNull.Value;
                    comando.Parameters.Add("@Serial", System.Data.SqlDbType.VarChar).Value = (object)venta.Serial ?? DBNull.Value;
                    comando.Parameters.Add("@TipoCuenta", System.Data.SqlDbType.VarChar).Value = (object)venta.TipoCuenta ?? DBNull.Value;
                    // decimal.Parse uses the current culture and throws on null or malformed text.
                    // This happens while parameters are being built, so nothing is written. With a
                    // comma as the decimal separator, "1500.50" reads as 150050, because the dot
                    // is taken as a group separator.
                    comando.Parameters.Add("@Saldo", System.Data.SqlDbType.Money).Value = decimal.Parse(venta.Saldo);
                    idTransaccion = Convert.ToInt32(comando.ExecuteScalar());
                }
                connection.Close();
            }
            return idTransaccion;
        }

        /// <summary>
        /// Returns 0 when the transaction id is unknown or its invoice detail is missing, since the
        /// inner join then yields no row.
        /// </summary>
        public int ObtenerFacturaByidCanastaTransaccion(int idCanastaTransaccion)
        {
            int numeroFactura = 0;
            string query = @"SELECT f.[NumeroFactura]
                               FROM [Canasta].[Transaccion] t
                               JOIN [dbo].[FacturaDetalle] f ON f.[Pk_IdDetalleFactura] = t.[Fk_IdFacturaDetalle]
                              WHERE t.[Pk_IdCanastaTransaccion] = @IdTransaccion";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@IdTransaccion", System.Data.SqlDbType.Int).Value = idCanastaTransaccion;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            numeroFactura = reader.GetInt32(0);
                        }
                    }
                }
                connection.Close();
            }
            return numeroFactura;
        }

        /// <summary>
        /// Writes a line of the sale and takes its quantity out of the warehouse's stock.
        /// </summary>
        public bool RegistrarDetalleTransaccion(RegistrarDetalleTransaccionModel detalle)
        {
            // Both statements share @Cantidad, so selling 2 writes a line of 2 and turns a stock
            // of 10 into 8. No lower bound is checked here; the quantity test lives in
            // BuscarProductoCanasta's query.
            string query = @"INSERT INTO [Canasta].[DetalleTransaccion] ([Fk_IdCanastaTransaccion],[Fk_IdProductoCanasta],[Fk_IdAlmacen],[Cantidad],[TotalRegistrado],[Impuesto],[Base])
                             VALUES (@IdTransaccion, @IdProductoCanasta, @IdAlmacen, @Cantidad, @TotalRegistrado, @Impuesto, @Base);
                             UPDATE [Canasta].[Stock] SET [Cantidad] = [Cantidad] - @Cantidad
                              WHERE [Fk_IdAlmacen] = @IdAlmacen and [Fk_IdProductoCanasta] = @IdProductoCanasta";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@IdTransaccion", System.Data.SqlDbType.Int).Value = detalle.IdTransaccion;
                        comando.Parameters.Add("@IdProductoCanasta", System.Data.SqlDbType.Int).Value = detalle.IdProductoCanasta;
                        comando.Parameters.Add("@IdAlmacen", System.Data.SqlDbType.Int).Value = detalle.IdAlmacen;
                        comando.Parameters.Add("@Cantidad", System.Data.SqlDbType.Int).Value = detalle.Cantidad;
                        comando.Parameters.Add("@TotalRegistrado", System.Data.SqlDbType.Money).Value = detalle.TotalRegistrado;
                        comando.Parameters.Add("@Impuesto", System.Data.SqlDbType.Money).Value = detalle.Impuesto;
                        comando.Parameters.Add("@Base", System.Data.SqlDbType.Money).Value = detalle.Base;
                        // The affected-row count is ignored: when no stock row matches the
                        // warehouse and product, the line is still written and the method returns
                        // true.
                        comando.ExecuteNonQuery();
                    }
                    connection.Close();
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure becomes false, and the exception's cause is dropped.
                return false;
            }
        }

        /// <summary>
        /// Queues the sale for the fiscal printer with the amount paid.
        /// </summary>
        public bool RegistrarVentaCanastaFiscal(RegistrarVentaCanastaModel venta, int idTransaccion, string valorPago)
        {
            // The row is keyed by the sale's id and invoice number; only NumeroFactura is taken
            // from venta.
            string query = @"INSERT INTO [Canasta].[VentaFiscal] ([Fk_IdCanastaTransaccion],[NumeroFactura],[ValorPago],[Impreso])
                             VALUES (@IdTransaccion, @NumeroFactura, @ValorPago, @Impreso)";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@IdTransaccion", System.Data.SqlDbType.Int).Value = idTransaccion;
                        comando.Parameters.Add("@NumeroFactura", System.Data.SqlDbType.Int).Value = venta.NumeroFactura;
                        // Parsed inside the try, so text that decimal.Parse rejects under the
                        // current culture returns false instead of throwing.
                        comando.Parameters.Add("@ValorPago", System.Data.SqlDbType.Money).Value = decimal.Parse(valorPago);
                        // false marks the row as not yet printed.
                        comando.Parameters.Add("@Impreso", System.Data.SqlDbType.Bit).Value = false;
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

        /// <summary>
        /// The basket configuration; its Valor 1 means invoice, anything else receipt. Null when
        /// there is none.
        /// </summary>
        public CanastaConfiguracionModel BuscarCanastaConfiguracion()
        {
            // Stays null, not an empty model, when the table has no rows, so callers must check
            // before reading Valor.
            CanastaConfiguracionModel model = null;
            // When several rows exist, the one with the lowest Pk_IdConfiguracion wins.
            string query = @"SELECT TOP(1) [Valor] FROM [Canasta].[Configuracion] ORDER BY [Pk_IdConfiguracion]";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model = new CanastaConfiguracionModel();
                            // A NULL Valor throws in GetString and, with no catch, reaches the
                            // caller.
                            model.Valor = reader.GetString(0);
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }

        /// <summary>
        /// Queues the text for the printer of the sale's position, not yet printed.
        /// </summary>
        public bool InsertarRecibo(string texto, RegistrarVentaCanastaModel venta)
        {
            // ConsecutivoVenta receives the invoice number, not the transaction id.
            return InsertarImpresion(texto, venta.IdPosicion, venta.NumeroFactura);
        }

        /// <summary>
        /// Queues the text for the fiscal printer, which is position 0.
        /// </summary>
        public bool InsertarReciboFiscal(string texto, RegistrarVentaCanastaModel venta)
        {
            // Writes the same row shape as InsertarRecibo and differs only in the position, so
            // both kinds of receipt share one table.
            return InsertarImpresion(texto, 0, venta.NumeroFactura);
        }

        /// <summary>
        /// The shared writer behind both receipt methods: any failure returns false, and the cause
        /// is dropped.
        /// </summary>
        private bool InsertarImpresion(string texto, int posicion, int consecutivoVenta)
        {
            string query = @"INSERT INTO [dbo].[ImpresionPosicion] ([Posicion],[ConsecutivoVenta],[Texto],[Impreso])
                             VALUES (@Posicion, @ConsecutivoVenta, @Texto, @Impreso)";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@Posicion", System.Data.SqlDbType.Int).Value = posicion;
                        comando.Parameters.Add("@ConsecutivoVenta", System.Data.SqlDbType.Int).Value = consecutivoVenta;
                        // VarChar sends the text as non-Unicode, so characters outside the
                        // server's code page may be replaced.
                        comando.Parameters.Add("@Texto", System.Data.SqlDbType.VarChar).Value = texto;
                        comando.Parameters.Add("@Impreso", System.Data.SqlDbType.Bit).Value = false;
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

        /// <summary>
        /// The account behind the vehicle identifier with this serial and password. The Existe
        /// flags stay false for what does not match.
        /// </summary>
        public CuentaModel ValidarCupoCredito(string identificador, string passwordIdentificador)
        {
            // Returned unchanged when nothing matches: IdIdentificador 0 with every flag false is
            // what a wrong serial or password gives.
            CuentaModel model = new CuentaModel();
            // The WHERE clause needs both serial and password to match on the identifier itself;
            // the joins only add what hangs from it.
            string query = @"SELECT i.[Pk_IdIdentificador], i.[Activo], v.[Pk_IdVehiculo], v.[Placa], v.[Bloqueado],
                                    c.[Pk_IdCuenta], c.[NombreCuenta], c.[Fk_IdTipoTransaccion], c.[Cupo], c.[FechaVigencia], c.[Bloqueada]
                               FROM [Cuentas].[Identificador] i
                               LEFT JOIN [Cuentas].[Vehiculo] v ON v.[Pk_IdVehiculo] = i.[Fk_IdVehiculo]
                               LEFT JOIN [Cuentas].[Cuenta] c ON c.[Pk_IdCuenta] = v.[Fk_IdCuenta]
                              WHERE i.[Serial] = @Serial and i.[Password] = @Password";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@Serial", System.Data.SqlDbType.VarChar).Value = identificador;
                    comando.Parameters.Add("@Password", System.Data.SqlDbType.VarChar).Value = passwordIdentificador;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model.IdIdentificador = reader.GetInt32(0);
                            model.IdentificadorVehiculoActivo = reader.GetBoolean(1);
                            // The LEFT JOINs leave the vehicle's and the account's columns NULL
                            // when the identifier has none.
                            if (!reader.IsDBNull(2))
                            {
                                // Only the vehicle key is tested for NULL, so a NULL Placa on an
                                // existing vehicle still throws in GetString.
                                model.Existevehiculo = true;
                                model.PlacaVehiculo = reader.GetString(3);
                                model.BloqueoVehiculo = reader.GetBoolean(4);
                            }
                            if (!reader.IsDBNull(5))
                            {
                                model.ExisteCuenta = true;
                                model.Idcuenta = reader.GetInt32(5);
                                model.NombreCuenta = reader.GetString(6);
                                model.IdTipoTransaccion = reader.GetInt32(7);
                                // The enum cast accepts any int: a defined value gives its member
                                // name, and an undefined one such as 99 gives the text "99".
                                model.TipoTransaccion = ((TipoTransaccionEnum)model.IdTipoTransaccion).ToString();
                                // Cupo is the column that RegistrarVentaCanastaCliente overwrites
                                // with Saldo, so it holds the credit left after the last account
                                // sale.
                                model.CupoCuenta = reader.GetDecimal(8);
                                model.FechaVigenciaCuenta = reader.GetDateTime(9);
                                model.BloqueoCuenta = reader.GetBoolean(10);
                            }
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }
    }
}
