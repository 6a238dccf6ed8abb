/*
 * Checks the supervisor's credentials and reads, creates and closes seller sessions in one SQL
 * Server database, whose server, user and password come in through the constructor. Every method
 * opens its own connection from the same connection string, runs one parameterized command and
 * closes it, so calls share nothing but that string. The two read methods report a failure through
 * mensaje and return their default, false or an empty model, while the insert and the close only
 * return false. Sessions are found and created in the Abierta state of EstadoSesionUsuarioEnum and
 * closed by id into Cerrado.
 */
using System;
using System.Data.SqlClient;
using VelnoTo.Droid.Enumeraciones;
using VelnoTo.Droid.Models;

namespace VelnoTo.Droid.Services
{
    /// <summary>
    /// Sessions of the sellers on the devices and the supervisor's login. A message passed by ref
    /// gets the database error's text; empty means the call reached the database.
    /// </summary>
    public class SesionVelnoToService
    {
        private string ip;
        private string usuario;
        private string password;
        /// <summary>
        /// Built once in the constructor and used by every method. The catalog name is fixed, and
        /// Connect Timeout=10 makes Open give up after 10 seconds when the server does not answer.
        /// </summary>
        private string cadenaConexion;

        public SesionVelnoToService(string dirIp, string user, string pass)
        {
            ip = dirIp;
            usuario = user;
            password = pass;
            // dirIp goes in as the data source exactly as given, so a host name, an address, or a
            // host\instance or host,port form all reach SqlClient unchanged.
            cadenaConexion = "data source=" + ip + ";initial catalog=EstacionTELVAVIO;user id=" + usuario + ";password=" + password + "; Connect Timeout=10";
        }

        /// <summary>
        /// True when at least one Supervisor row has exactly this user and password; further
        /// matching rows change nothing, since only the first Read is checked. On any connection or
        /// query error it returns false and puts the error text in mensaje; on success mensaje
        /// keeps whatever the caller passed in.
        /// </summary>
        public bool LoginAdmin(string usuarioAdmin, string passwordAdmin, ref string mensaje)
        {
            bool valido = false;
            string query = @"SELECT [Pk_IdSupervisor]
                               FROM [dbo].[Supervisor]
                              WHERE [Usuario] = @Usuario and [Password] = @Password";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@Usuario", System.Data.SqlDbType.VarChar).Value = usuarioAdmin;
                        comando.Parameters.Add("@Password", System.Data.SqlDbType.VarChar).Value = passwordAdmin;
                        using (SqlDataReader reader = comando.ExecuteReader())
                        {
                            valido = reader.Read();
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                mensaje = ex.Message;
            }
            return valido;
        }

        /// <summary>
        /// The newest open session of the seller with these credentials, on any device; the caller
        /// compares IdEquipo. IdEstadoSesion stays 0 when there is none.
        /// </summary>
        public SesionVelnoToModel ValidarSesionAbierta(string usuarioVendedor, string passwordVendedor, ref string mensaje, string idEquipo)
        {
            // A fresh model with default values, returned as it is when no open session matches or
            // the query fails before a row is read.
            SesionVelnoToModel model = new SesionVelnoToModel();
            // Only open sessions count, and TOP(1) with the descending id keeps the newest: for
            // sessions 12 (open), 15 (closed) and 17 (open) of one seller, 17 comes back.
            string query = @"SELECT TOP(1) s.[Pk_IdSesionUsuario], s.[Fk_IdEstadoSesion], s.[IdEquipo]
                               FROM [dbo].[SesionUsuario] s
                               JOIN [dbo].[Islero] i ON i.[Pk_IdIslero] = s.[Fk_IdIslero]
                              WHERE i.[Usuario] = @Usuario and i.[Password] = @Password and s.[Fk_IdEstadoSesion] = @Estado
                              ORDER BY s.[Pk_IdSesionUsuario] DESC";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@Usuario", System.Data.SqlDbType.VarChar).Value = usuarioVendedor;
                        comando.Parameters.Add("@Password", System.Data.SqlDbType.VarChar).Value = passwordVendedor;
                        comando.Parameters.Add("@Estado", System.Data.SqlDbType.Int).Value = (int)EstadoSesionUsuarioEnum.Abierta;
                        using (SqlDataReader reader = comando.ExecuteReader())
                        {
                            // Runs at most once because of TOP(1). If that row's IdEquipo is NULL,
                            // GetString throws after the id and state are set, so the model keeps
                            // those two values while mensaje gets the error.
                            while (reader.Read())
                            {
                                model.IdSesionUsuario = reader.GetInt32(0);
                                model.IdEstadoSesion = reader.GetInt32(1);
                                model.IdEquipo = reader.GetString(2);
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                mensaje = ex.Message;
            }
            return model;
        }

        /// <summary>
        /// Starts an open session for the seller on this device. It gives true when the insert ran
        /// without error and false on any exception, with no message. Nothing here stops a second
        /// open session for the same seller, which ValidarSesionAbierta would then report if its id
        /// is the higher one.
        /// </summary>
        public bool InsertarSesionVelnoTo(int idIslero, string idEquipo)
        {
            string query = @"INSERT INTO [dbo].[SesionUsuario] ([Fk_IdIslero],[IdEquipo],[FechaInicio],[Fk_IdEstadoSesion])
                             VALUES (@IdIslero, @IdEquipo, @Fecha, @Estado)";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@IdIslero", System.Data.SqlDbType.Int).Value = idIslero;
                        comando.Parameters.Add("@IdEquipo", System.Data.SqlDbType.VarChar).Value = idEquipo;
                        // DateTime.Now is the device's clock, not the database server's, so
                        // FechaInicio follows whatever time the device is set to.
                        comando.Parameters.Add("@Fecha", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        comando.Parameters.Add("@Estado", System.Data.SqlDbType.Int).Value = (int)EstadoSesionUsuarioEnum.Abierta;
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
        /// Sets the closed state and an end time from the device clock on the session with this id.
        /// The count of changed rows is not read, so an id with no row still gives true and a
        /// second close overwrites FechaFin; only an exception gives false.
        /// </summary>
        public bool CerrarSesion(int idSesionUsuario)
        {
            string query = @"UPDATE [dbo].[SesionUsuario]
                                SET [Fk_IdEstadoSesion] = @Estado, [FechaFin] = @Fecha
                              WHERE [Pk_IdSesionUsuario] = @IdSesionUsuario";
            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@Estado", System.Data.SqlDbType.Int).Value = (int)EstadoSesionUsuarioEnum.Cerrado;
                        comando.Parameters.Add("@Fecha", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        comando.Parameters.Add("@IdSesionUsuario", System.Data.SqlDbType.Int).Value = idSesionUsuario;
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
