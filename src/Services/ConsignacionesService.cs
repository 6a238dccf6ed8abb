/*
 * Reads and inserts rows of the Consignaciones.Consignacion table in a SQL Server database whose
 * address and login are given to the constructor. Each method opens its own connection from the
 * stored connection string, so an instance keeps no connection open between calls. Reading passes
 * any database error to the caller, while inserting turns errors into a false result.
 */
using VelnoTo.Droid.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VelnoTo.Droid.Services
{
	public class ConsignacionesService
	{
		string ip;
		string usuario;
		string password;
		string cadenaConexion;
		public ConsignacionesService(string dirIp, string user, string pass)
		{
			ip = dirIp;
			usuario = user;
			password = pass;
			// The catalog is fixed; only the server, user and password come from the caller, and
			// opening gives up after 10 seconds if the server cannot be reached.
			cadenaConexion = "data source=" + ip + ";initial catalog=EstacionTELVAVIO;user id=" + usuario + ";password=" + password + "; Connect Timeout=10";
		}

		/// <summary>
		/// Returns only the active rows of the given shift, or an empty list when none match.
		/// </summary>
		public List<ConsignacionModel> ObternerConsignacionesByIdTurno(int idTurno)
		{
			var result = new List<ConsignacionModel>();
			string query = "SELECT [Pk_IdConsignacion],[Valor],[Fecha],[Fk_IdTurno],[Activa] FROM [Consignaciones].[Consignacion] " +
				"WHERE [Fk_IdTurno] = @IdTurno and [Activa] = 1 ";
			using (SqlConnection connection = new SqlConnection(cadenaConexion))
			{
				connection.Open();
				using (SqlCommand commando = new SqlCommand(query, connection))
				{
					commando.Parameters.Add("@IdTurno", SqlDbType.Int).Value = idTurno;
					using (SqlDataReader reader = commando.ExecuteReader())
					{
						while (reader.Read())
						{
							var consignacion = new ConsignacionModel();
							// Columns are read by position, so these indexes must follow the
							// column order of the SELECT above.
							consignacion.IdConsignacion = reader.GetInt32(0);
							consignacion.Valor = reader.GetDouble(1);
							consignacion.Fecha = reader.GetDateTime(2);
							consignacion.IdTurno = reader.GetInt32(3);
							consignacion.Activa = reader.GetBoolean(4);
							result.Add(consignacion);
						}
					}
				}
				connection.Close();
			}
			return result;
		}
		public bool InsertarConsignacion(ConsignacionModel consignacionModel)
		{
			System.Globalization.NumberFormatInfo numberFormatInfo = new System.Globalization.NumberFormatInfo();
			numberFormatInfo.CurrencyDecimalSeparator = ".";
			string query = "INSERT INTO [Consignaciones].[Consignacion]" +
						"([Valor]" +
						",[Fecha]" +
						",[Fk_IdTurno]" +
						",[Activa]" +
						") VALUES" +
						"(@Valor, @Fecha, @IdTurno, @Activa)";
			try
			{
				using (SqlConnection myConnection = new SqlConnection(cadenaConexion))
				{
					myConnection.Open();
					using (SqlCommand myCommand = new SqlCommand(query, myConnection))
					{
						myCommand.Parameters.Add("@Valor", SqlDbType.Money).Value = consignacionModel.Valor.ToString(numberFormatInfo);
						myCommand.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = consignacionModel.Fecha;
						myCommand.Parameters.Add("@IdTurno", SqlDbType.Int).Value = consignacionModel.IdTurno;
						// Every inserted row is stored as active, whatever the model's Activa
						// holds.
						myCommand.Parameters.Add("@Activa", SqlDbType.Bit).Value = true;
						myCommand.CommandType = CommandType.Text;
						myCommand.ExecuteNonQuery();
					}
					myConnection.Close();
				}
				// True means the insert ran without an exception; any failure, including opening
				// the connection, gives false.
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}
	}
}
