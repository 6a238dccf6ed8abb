/*
 * Reads and writes payment data in the station's SQL Server database, opening a fresh connection
 * on each call from the connection string built in the constructor. The three sale lookups return
 * the newest row of [Canasta].[Transaccion] that matches a position, a transaction id or an
 * invoice detail id, limited to active rows in state 2. InsertarDetalleFormaPago uses the by-id
 * lookup. For payment form 15 it splits the sale's tax and net amounts in proportion to the amount
 * paid and passes a frame to CredibancoService. For every other form it inserts a
 * [FormaPago].[DetalleFormaPago] row. ObternerFormasPago and the form-15 path both write
 * credencialesCredibanco, so the field holds whatever the last of them stored.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using VelnoTo.Droid.Models;
using System.Globalization;

namespace VelnoTo.Droid.Services
{
    public class FormaPagoService
    {
        private string ip;
        private string usuario;
        private string password;
        private string cadenaConexion;
        /// <summary>
        /// Set by ObternerFormasPago from the second '|'-separated part of form 15's description,
        /// and overwritten by InsertarDetalleFormaPago with the payment's Identificador. It is read
        /// only in the CrearTransaccionCompra call, so the value sent is always the one just
        /// assigned there.
        /// </summary>
        private string credencialesCredibanco;

        public FormaPagoService(string dirIp, string user, string pass)
        {
            ip = dirIp;
            usuario = user;
            password = pass;
            // Every query method opens its own SqlConnection with this string, and Connect
            // Timeout=10 makes Open give up and throw after ten seconds.
            cadenaConexion = "data source=" + ip + ";initial catalog=EstacionTELVAVIO;user id=" + usuario + ";password=" + password + "; Connect Timeout=10";
        }

        /// <summary>
        /// Returns the newest active state-2 sale at a position: TOP(1) with the primary key in
        /// descending order picks the highest id. When nothing matches, the caller gets the freshly
        /// constructed model with no field set by this method, never null.
        /// </summary>
        public CanastaTransaccionModel ObternerUltimaVentaByPosicion(int idPosicion)
        {
            CanastaTransaccionModel model = new CanastaTransaccionModel();
            string query = @"SELECT TOP(1) [Pk_IdCanastaTransaccion]
                                                        ,[FechaTransaccion]
                                                        ,[TotalDineroTransaccion]
                                                        ,[Totalbase]
                                                        ,[TotalImpuesto]
                                                        ,[Fk_Idturno]
                                                        ,[Fk_IdPosicion]
                                                        ,[Fk_IdEstadoTransaccion]
                                                        ,[Fk_IdFacturaDetalle]
                                                        ,[Activa]
                                                    FROM [Canasta].[Transaccion]
                                                    where [Fk_IdPosicion] = @idPosicion
                                                    and [Fk_IdEstadoTransaccion] = 2
                                                    and [Activa] = 1
                                                    ORDER BY [Pk_IdCanastaTransaccion] DESC";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@idPosicion", System.Data.SqlDbType.Int).Value = idPosicion;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        // With TOP(1) the loop body runs at most once. Zero rows leave the model
                        // as constructed.
                        while (reader.Read())
                        {
                            // Columns are read by ordinal, so these calls must follow the SELECT
                            // order. GetDouble needs the money columns to be SQL float, and
                            // GetInt32 on a NULL Fk_IdFacturaDetalle throws.
                            model.IdCanastaTransaccion = reader.GetInt32(0);
                            model.FechaTransaccion = reader.GetDateTime(1);
                            model.TotalDineroTransaccion = reader.GetDouble(2);
                            model.TotalBase = reader.GetDouble(3);
                            model.TotalImpuesto = reader.GetDouble(4);
                            model.IdTurno = reader.GetInt32(5);
                            model.IdPosicion = reader.GetInt32(6);
                            model.IdEstadoTransaccion = reader.GetInt32(7);
                            model.IdFacturaDetalle = reader.GetInt32(8);
                            model.Activa = reader.GetBoolean(9);
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }

        /// <summary>
        /// Same read and mapping as ObternerUltimaVentaByPosicion, but keyed by the primary key, so
        /// at most one row can match and the ORDER BY does not change the result. A transaction
        /// that exists but is inactive or not in state 2 also comes back unfilled, and
        /// InsertarDetalleFormaPago relies on that.
        /// </summary>
        public CanastaTransaccionModel ObtenerVentaByIdTransaccion(int idTransaccion)
        {
            CanastaTransaccionModel model = new CanastaTransaccionModel();
            string query = @"SELECT TOP(1) [Pk_IdCanastaTransaccion]
                                                        ,[FechaTransaccion]
                                                        ,[TotalDineroTransaccion]
                                                        ,[Totalbase]
                                                        ,[TotalImpuesto]
                                                        ,[Fk_Idturno]
                                                        ,[Fk_IdPosicion]
                                                        ,[Fk_IdEstadoTransaccion]
                                                        ,[Fk_IdFacturaDetalle]
                                                        ,[Activa]
                                                    FROM[Canasta].[Transaccion]
                                                    where [Pk_IdCanastaTransaccion] = @idTransaccion
                                                    and [Fk_IdEstadoTransaccion] = 2
                                                    and [Activa] = 1
                                                    ORDER BY [Pk_IdCanastaTransaccion] DESC";

            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@idTransaccion", System.Data.SqlDbType.Int).Value = idTransaccion;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model.IdCanastaTransaccion = reader.GetInt32(0);
                            model.FechaTransaccion = reader.GetDateTime(1);
                            model.TotalDineroTransaccion = reader.GetDouble(2);
                            model.TotalBase = reader.GetDouble(3);
                            model.TotalImpuesto = reader.GetDouble(4);
                            model.IdTurno = reader.GetInt32(5);
                            model.IdPosicion = reader.GetInt32(6);
                            model.IdEstadoTransaccion = reader.GetInt32(7);
                            model.IdFacturaDetalle = reader.GetInt32(8);
                            model.Activa = reader.GetBoolean(9);
                        }
                    }
                }
                connection.Close();
            }
            return model;

        }

        /// <summary>
        /// Takes a FacturaDetalle row id, not an invoice number. If several active state-2 sales
        /// point to the same detail row, the descending key with TOP(1) keeps the latest one.
        /// </summary>
        public CanastaTransaccionModel ObternerUltimaVentaByNoFacturaDetalle(int idFacturaDetalle)
        {
            CanastaTransaccionModel model = new CanastaTransaccionModel();
            string query = @"SELECT TOP(1) [Pk_IdCanastaTransaccion]
                                                        ,[FechaTransaccion]
                                                        ,[TotalDineroTransaccion]
                                                        ,[Totalbase]
                                                        ,[TotalImpuesto]
                                                        ,[Fk_Idturno]
                                                        ,[Fk_IdPosicion]
                                                        ,[Fk_IdEstadoTransaccion]
                                                        ,[Fk_IdFacturaDetalle]
                                                        ,[Activa]
                                                    FROM[Canasta].[Transaccion]
                                                    where [Fk_IdFacturaDetalle] = @idFacturaDetalle
                                                    and [Fk_IdEstadoTransaccion] = 2
                                                    and [Activa] = 1
                                                    ORDER BY [Pk_IdCanastaTransaccion] DESC";
            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand comando = new SqlCommand(query, connection))
                {
                    comando.Parameters.Add("@idFacturaDetalle", System.Data.SqlDbType.Int).Value = idFacturaDetalle;
                    using (SqlDataReader reader = comando.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            model.IdCanastaTransaccion = reader.GetInt32(0);
                            model.FechaTransaccion = reader.GetDateTime(1);
                            model.TotalDineroTransaccion = reader.GetDouble(2);
                            model.TotalBase = reader.GetDouble(3);
                            model.TotalImpuesto = reader.GetDouble(4);
                            model.IdTurno = reader.GetInt32(5);
                            model.IdPosicion = reader.GetInt32(6);
                            model.IdEstadoTransaccion = reader.GetInt32(7);
                            model.IdFacturaDetalle = reader.GetInt32(8);
                            model.Activa = reader.GetBoolean(9);
                        }
                    }
                }
                connection.Close();
            }
            return model;
        }

        /// <summary>
        /// The argument is compared with NumeroFactura, not with Fk_IdFactura. There is no TOP or
        /// ORDER BY here, so if several rows share the number, each read overwrites the model and
        /// the last row the reader returns wins, in no order SQL Server guarantees.
        /// </summary>
        public FacturaDetalleModel ObternerUltimaVentaByNoFactura(int idFactura)
        {
            FacturaDetalleModel detalle;
            string query = @"SELECT [Pk_IdDetalleFactura]
                                                        ,[NumeroFactura]
                                                        ,[Fk_IdFactura]
                                                    FROM[dbo].[FacturaDetalle]
                                                    WHERE [NumeroFactura] = @idFactura";

            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.Add("@idFactura", System.Data.SqlDbType.Int).Value = idFactura;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Created before reading, so an unmatched number returns an empty model
                        // rather than null.
                        detalle = new FacturaDetalleModel();
                        while (reader.Read())
                        {
                            detalle.IdDetalleFactura = reader.GetInt32(0);
                            detalle.NumeroFactura = reader.GetInt32(1);
                            detalle.IdFactura = reader.GetInt32(2);
                        }
                    }
                }
                connection.Close();
            }
            return detalle;
        }

        /// <summary>
        /// Records one payment against a sale and reports the outcome as a bool. IdConsecutivoVenta
        /// is used as the [Canasta].[Transaccion] primary key on both branches: for the lookup, for
        /// the gateway frame and order, and for the inserted row.
        /// </summary>
        public bool InsertarDetalleFormaPago(DetalleFormaPagoModel detalleFormaPago)
        {
            // Loaded before branching because the card path needs the sale's totals and position.
            // If the sale is not active in state 2, the model is empty with a zero total, and the
            // card path returns false without contacting the gateway.
            var canastaTransaccion = ObtenerVentaByIdTransaccion(detalleFormaPago.IdConsecutivoVenta);
            // Sent as a parameter, as typed; no comprobante is stored as an empty text.
            var idendificador = detalleFormaPago.Identificador ?? "";
            if (detalleFormaPago.IdFormaPago == 15)
            {
                // Replaces any credentials loaded by ObternerFormasPago with this payment's
                // Identificador, possibly null, because that is the value the gateway call below
                // receives.
                this.credencialesCredibanco = detalleFormaPago.Identificador;
                // Besides rejecting an empty sale, this also protects the division below, where
                // valorTotal is the divisor.
                if (canastaTransaccion.TotalDineroTransaccion == 0)
                {
                    return false;
                }
                CredibancoService credibancoService = new CredibancoService();
                var valorCompra = detalleFormaPago.Valor;
                var valorImpuestos = canastaTransaccion.TotalImpuesto;
                var valorTotal = canastaTransaccion.TotalDineroTransaccion;
                var valorVenta = valorTotal - valorImpuestos;
                // Splits the sale's tax and net in proportion to the amount paid here. Example:
                // total 100000, tax 16000 and paid 50000 give porcetaje 0.5, valorImpuestos 8000
                // and valorVenta 0.5 × 84000 = 42000, which add up to the 50000 sent as
                // valorTotal.
                var porcetaje = (valorCompra / valorTotal);
                // Each part is rounded to whole units, with halves rounded away from zero, so the
                // two parts can add up to one more than the paid amount. Example: total 10, tax 1,
                // paid 5 gives tax 0.5 → 1 and net 4.5 → 5, a sum of 6.
                valorImpuestos = (int)Math.Round(porcetaje * valorImpuestos, MidpointRounding.AwayFromZero);
                valorVenta = (int)Math.Round(porcetaje * valorVenta, MidpointRounding.AwayFromZero);
                // The frame carries only amounts and ids. The sale id goes in numFactura, and the
                // shift id goes in both idCajero and numCaja. Fuel, mileage and discount fields
                // are fixed at zero, and valorConDescuento repeats the paid amount. The (int)
                // casts drop any fraction of Valor.
                var dataCompraCredibancoModel = new DataCompraCredibancoModel
                {
                    valorVenta = (int)valorVenta,
                    valorIva = (int)valorImpuestos,
                    valorImpuestos = 0,
                    valorPropina = 0,
                    valorTotal = (int)detalleFormaPago.Valor,
                    numFactura = detalleFormaPago.IdConsecutivoVenta,
                    idCajero = detalleFormaPago.IdTurno,
                    idDescuento = 0,
                    valorConDescuento = (int)detalleFormaPago.Valor,
                    tipoCombustible = 0,
                    kilometraje = 0,
                    galones = 0,
                    codigoTerminal = "0",
                    valorDescuento = 0,
                    numCaja = detalleFormaPago.IdTurno.ToString()
                };
                
                // The same text is sent to the gateway and stored in the order's DataCreacion, so
                // the saved order holds exactly what was sent.
                var trama = dataCompraCredibancoModel.formaString();
                // IdTransaccion is the sale's position plus 100, the same number passed as text to
                // CrearTransaccionCompra. Example: position 3 gives 103. The order is saved with
                // Estado false and Identificador "temp".
                OrdenCredibancoModel orden = new OrdenCredibancoModel
                {
                    IdTransaccion = canastaTransaccion.IdPosicion + 100,
                    Valor = (int)detalleFormaPago.Valor,
                    IdVenta = detalleFormaPago.IdConsecutivoVenta,
                    IdTurno = detalleFormaPago.IdTurno,
                    Identificador = "temp",
                    DataCreacion = trama,
                    TipoVenta = 2,
                    Estado = false,
                    Fecha = DateTime.Now
                };
                // If the gateway call fails, the method returns false and no order is saved. The
                // out message is not used.
                if (!credibancoService.CrearTransaccionCompra((canastaTransaccion.IdPosicion + 100).ToString(), trama, credencialesCredibanco, out var mensaje))
                {
                    return false;
                }

                // The order is only stored after the gateway accepted the purchase. If this insert
                // fails, the method still returns false, even though CrearTransaccionCompra has
                // already succeeded.
                if (!credibancoService.insertarOrdenCredibanco(orden, cadenaConexion))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // The sale's transaction id goes in ConsecutivoReferenciaTabla, the column
                // ValidarFacuturaCuentaFormaPago checks. Rows are always written with Activa set.
                string query = @"INSERT INTO [FormaPago].[DetalleFormaPago]
                                                  ([Valor]
                                                  ,[Identificador]
                                                  ,[ConsecutivoReferenciaTabla]
                                                  ,[Fk_IdTipoCompra]
                                                  ,[Fk_IdFormaPago]
                                                  ,[Fk_IdTurno]
                                                  ,[Activa])
                                            VALUES(@valor
                                                  ,@identificador
                                                  ,@IdConsecutivoVenta
                                                  ,@IdTipoCompra
                                                  ,@IdFormaPago
                                                  ,@idTurno
                                                  ,@Activo)";
                // Only this insert is wrapped. Any exception here, including a failed Open,
                // becomes false. An exception from the sale lookup at the top, or on the form-15
                // branch, still reaches the caller.
                try
                {
                    using (SqlConnection connection = new SqlConnection(cadenaConexion))
                    {
                        connection.Open();
                        using (SqlCommand comando = new SqlCommand(query, connection))
                        {
                            // Sent as a number, so no culture's decimal separator is involved.
                            comando.Parameters.Add("@valor", System.Data.SqlDbType.Decimal).Value = detalleFormaPago.Valor;
                            comando.Parameters.Add("@identificador", System.Data.SqlDbType.VarChar).Value = idendificador;
                            comando.Parameters.Add("@IdConsecutivoVenta", System.Data.SqlDbType.Int).Value = detalleFormaPago.IdConsecutivoVenta;
                            comando.Parameters.Add("@IdTipoCompra", System.Data.SqlDbType.Int).Value = detalleFormaPago.IdTipoCompra;
                            comando.Parameters.Add("@IdFormaPago", System.Data.SqlDbType.Int).Value = detalleFormaPago.IdFormaPago;
                            comando.Parameters.Add("@idTurno", System.Data.SqlDbType.Int).Value = detalleFormaPago.IdTurno;
                            comando.Parameters.Add("@Activo", System.Data.SqlDbType.Bit).Value = true;
                            comando.CommandType = System.Data.CommandType.Text;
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

        /// <summary>
        /// Reads a FacturaDetalle row by primary key, so at most one row fills the model. An
        /// unknown id returns an empty model, not null.
        /// </summary>
        public FacturaDetalleModel ObternerUltimaVentaByidFacturaDetalle(int idDetalleFactura)
        {
            FacturaDetalleModel detalle;
            string query = @"SELECT [Pk_IdDetalleFactura]
                                                        ,[NumeroFactura]
                                                        ,[Fk_IdFactura]
                                                    FROM [dbo].[FacturaDetalle]
                                                    WHERE [Pk_IdDetalleFactura] = @idDetalleFactura ";

            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.Add("@idDetalleFactura", System.Data.SqlDbType.Int).Value = idDetalleFactura;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        detalle = new FacturaDetalleModel();
                        while (reader.Read())
                        {
                            detalle.IdDetalleFactura = reader.GetInt32(0);
                            detalle.NumeroFactura = reader.GetInt32(1);
                            detalle.IdFactura = reader.GetInt32(2);
                        }
                    }
                }
                connection.Close();
            }
            return detalle;

            
        }

        /// <summary>
        /// True only when the shift's Fk_IdEstadoTurno is 1. An unknown id leaves the state at 0,
        /// so it returns false just like a shift in any other state.
        /// </summary>
        public bool ValidarTurnoAbierto(int idTurno)
        {
            var Fk_IdEstadoTurno = 0;
            bool estaAbierto = false;
            string query = @"SELECT [Pk_IdTurno]
                                                    ,[Fk_IdIsla]
                                                    ,[Fk_IdIslero]
                                                    ,[FechaApertura]
                                                    ,[FechaCierre]
                                                    ,[Fk_IdPosicionApertura]
                                                    ,[Fk_IdPosicionCierre]
                                                    ,[Fk_IdEstadoTurno]
                                                    ,[NumeroTurnoDia]
                                                FROM[Turnos].[Turno]
                                                WHERE[Pk_IdTurno] = @idTurno";

            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.Add("@idTurno", System.Data.SqlDbType.Int).Value = idTurno;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {                             
                            // Read by column name and unboxed with (int), so the column must hold
                            // a non-NULL int; DBNull makes the cast throw InvalidCastException.
                            Fk_IdEstadoTurno = (int)reader["Fk_IdEstadoTurno"]; 
                              
                        }
                        if (Fk_IdEstadoTurno == 1)
                        {
                            estaAbierto = true;
                        }
                    }
                }
                connection.Close();
            }
            return estaAbierto;
            
        }

        /// <summary>
        /// The argument is compared with Fk_IdFacturaDetalle to find the sale, then with
        /// ConsecutivoReferenciaTabla to find active payment rows. The method returns true when no
        /// such row exists. If no sale has that detail id, the subquery yields NULL, nothing
        /// matches and the result is true. If more than one sale has it, the '=' subquery makes SQL
        /// Server raise an error, which this method lets through.
        /// </summary>
        public bool ValidarFacuturaCuentaFormaPago(int idCanastaTransaccion)
        {
            bool IsFactura = true;
            string query = @"SELECT [Pk_IdDetalleFormaPago]
                                                    ,[ConsecutivoReferenciaTabla]
                                                    ,[Activa]
                                                FROM[FormaPago].[DetalleFormaPago]
                                                WHERE [ConsecutivoReferenciaTabla] = ( Select Pk_idCanastaTransaccion from Canasta.Transaccion Where Fk_IdFacturaDetalle = @idCanastaTransaccion ) and [Activa] = 1";

            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    command.Parameters.Add("@idCanastaTransaccion", System.Data.SqlDbType.Int).Value = idCanastaTransaccion;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Only whether a row exists matters, so any single row turns the result
                        // false.
                        while (reader.Read())
                        {                         
                            IsFactura = false;
                        }
                    }
                }
                connection.Close();
            }
            return IsFactura;
            
        }

        /// <summary>
        /// Lists the active payment forms. For form 15, Descripcion must have at least two
        /// '|'-separated parts: the second part replaces the description and is also stored in
        /// credencialesCredibanco. Example: "a|b" becomes "b". A description without '|' makes
        /// index 1 throw IndexOutOfRangeException, and a NULL Descripcion makes GetString throw.
        /// </summary>
        public List<FormaPagoModel> ObternerFormasPago()
        {
            List<FormaPagoModel> lstFormaPago = new List<FormaPagoModel>();
            string query = @"SELECT [Pk_IdFormaPago]
                                                      ,[NombreFormaPago]
                                                      ,[Descripcion]
                                                      ,[Activo]
                                                  FROM [FormaPago].[FormaPago]
                                                  WHERE  [Activo] = 1";

            using (SqlConnection connection = new SqlConnection(cadenaConexion))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(query, connection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FormaPagoModel formaPago = new FormaPagoModel();
                            formaPago.IdTipoFormaPago = reader.GetInt32(0);
                            formaPago.Nombre = reader.GetString(1);
                            formaPago.Descripcion = reader.GetString(2);
                            formaPago.Activo = reader.GetBoolean(3);
                            if (formaPago.IdTipoFormaPago == 15)
                            {
                                this.credencialesCredibanco = (formaPago.Descripcion.Split('|'))[1];
                                formaPago.Descripcion = (formaPago.Descripcion.Split('|'))[1];
                            }
                            lstFormaPago.Add(formaPago);
                        }
                    }
                }
                connection.Close();
            }
            return lstFormaPago;
            
        }
    }
}
