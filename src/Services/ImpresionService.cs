/*
 * Marks rows of [dbo].[ImpresionPosicion] as not printed by setting Impreso to false on the newest
 * row a subquery selects, opening a new connection on each call. Both methods return false on any
 * exception and true otherwise, including when the subquery finds no row and nothing is updated.
 */
using System;
using System.Data.SqlClient;

namespace VelnoTo.Droid.Services
{
    public class ImpresionService
    {
        private string ip;
        private string usuario;
        private string password;
        private string cadenaConexion;

        public ImpresionService(string dirIp, string user, string pass)
        {
            ip = dirIp;
            usuario = user;
            password = pass;
            // Each method builds its SqlConnection from this string, so a server that cannot be
            // reached fails Open after ten seconds and the method returns false.
            cadenaConexion = "data source=" + ip + ";initial catalog=EstacionTELVAVIO;user id=" + usuario + ";password=" + password + "; Connect Timeout=10";
        }

        /// <summary>
        /// Selects the highest Pk_IdImpresionPosicion for the position among rows whose
        /// ConsecutivoVenta is not zero; ORDER BY 1 sorts by the first selected column, the key.
        /// Example: with rows 40 and 41 at position 3, where row 41 has ConsecutivoVenta 0, row 40
        /// is reset.
        /// </summary>
        public bool ImprimirUltimaVentaByPosicion(int idPosicion)
        {
            string query = @"UPDATE [dbo].[ImpresionPosicion]
                                               SET Impreso = @Impreso
                                             WHERE [Pk_IdImpresionPosicion] = (SELECT TOP(1) [Pk_IdImpresionPosicion]
                                                                                 FROM [dbo].[ImpresionPosicion]
                                                                                WHERE [Posicion] = @Posicion and [ConsecutivoVenta] <> 0 " +
                                                " ORDER BY 1 DESC)";

            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@Impreso", System.Data.SqlDbType.Bit).Value = false;
                        comando.Parameters.Add("@Posicion", System.Data.SqlDbType.Int).Value = idPosicion;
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

        /// <summary>
        /// Same reset, but the position is always 0 and there is no ConsecutivoVenta filter, so the
        /// newest position-0 row is reset whatever its sale number.
        /// </summary>
        public bool ImprimirUltimaVentaFiscal() 
        {
            string query = @"UPDATE [dbo].[ImpresionPosicion]
                                               SET Impreso = @Impreso
                                               where [Pk_IdImpresionPosicion] =
                                               (select top(1) [Pk_IdImpresionPosicion]
                                                    from [dbo].[ImpresionPosicion]
                                                    where [Posicion] = @Posicion order by 1 desc)";

            try
            {
                using (SqlConnection connection = new SqlConnection(cadenaConexion))
                {
                    connection.Open();
                    using (SqlCommand comando = new SqlCommand(query, connection))
                    {
                        comando.Parameters.Add("@Impreso", System.Data.SqlDbType.Bit).Value = false;
                        comando.Parameters.Add("@Posicion", System.Data.SqlDbType.Int).Value = 0;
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
}
