/*
 * Talks to the TEFCloud web service for card purchases and records card orders in SQL Server. Each
 * web call builds a new client and turns any exception into an empty string, so callers treat ""
 * as failure. CrearTransaccionCompra chains these calls: it gets a token, sends the purchase data
 * with that token, and then checks the status code in the reply. The class keeps no state, and the
 * database method takes its connection string on each call.
 */
using VelnoTo.Droid.Models;
using System;
using System.Data;
using System.Data.SqlClient;

namespace VelnoTo.Droid.Services
{
	public class CredibancoService
	{
		public string solicitarToken(string codigoUnico, string usuario, string pass)
		{
			try
			{
				VelnoTo.Droid.TEFCloud.TEFCloud wsClient = new VelnoTo.Droid.TEFCloud.TEFCloud();
				return wsClient.Token(codigoUnico, usuario, pass);
			}
			catch (Exception ex)
			{
				return "";
			}
		}
		public string datosCompra(string codigoUnico, string idTransaccion, string data, string token, string sobreescribir)
		{
			try
			{
				VelnoTo.Droid.TEFCloud.TEFCloud wsClient = new VelnoTo.Droid.TEFCloud.TEFCloud();
				return wsClient.DatosCompra(codigoUnico, idTransaccion, data, token, sobreescribir);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Returns true only when a token was obtained and the reply's status is 00. respuesta
		/// carries the raw reply out even when the status is not 00, and is empty when no reply
		/// came or an exception was raised.
		/// </summary>
		public bool CrearTransaccionCompra(string idTransaccion, string data, string credenciales, out string respuesta)
		{
			try
			{
				respuesta = "";

				// credenciales is split on ';' into code, user and password, so "A;B;C" gives
				// those three values; fewer than three parts throws, and the catch returns false.
				string codigoUnico = credenciales.Split(';')[0];
				string usuario = credenciales.Split(';')[1];
				string pass = credenciales.Split(';')[2];

				string token = this.solicitarToken(codigoUnico, usuario, pass);

				if (token == "" || token == null)
				{
					return false;
				}

				// The sobreescribir argument is always "S" here.
				respuesta = this.datosCompra(codigoUnico, idTransaccion, data, token, "S");

				if (respuesta == "" || respuesta == null)
				{
					return false;
				}

				string[] objRespuesta = respuesta.Split(',');

				// For a reply such as "x:00,y:1", the first field splits on ':' into "x" and "00";
				// a first field without ':' throws and ends in the catch.
				if (objRespuesta[0].Split(':')[1] != "00")//de la posicion 0 en la 1 es el estado de la respues, 00 es que la respuesta es buena
				{
					return false;
				}

				return true;

			}
			catch
			{
				respuesta = "";
				return false;
			}
		}

		public string respuesta(string codigoUnico, string idTransaccion, string token)
		{
			try
			{
				VelnoTo.Droid.TEFCloud.TEFCloud wsClient = new VelnoTo.Droid.TEFCloud.TEFCloud();
				return wsClient.Respuesta(codigoUnico, idTransaccion, token);
			}
			catch
			{
				return "";
			}
		}

		public string borrarTransaccion(string codigoUnico, string idTransaccion, string token)
		{
			try
			{
				VelnoTo.Droid.TEFCloud.TEFCloud wsClient = new VelnoTo.Droid.TEFCloud.TEFCloud();
				return wsClient.BorrarTransaccion(codigoUnico, idTransaccion, token);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Runs the stored procedure with the order's fields. It returns true when the procedure
		/// completes without an exception and false otherwise.
		/// </summary>
		public bool insertarOrdenCredibanco(OrdenCredibancoModel orden, string cadenaConexion)
		{
			string query = "dbo.InsertarOrdenCredibanco";

			try
			{
				using (SqlConnection myConnection = new SqlConnection(cadenaConexion))
				{
					myConnection.Open();
					using (SqlCommand myCommand = new SqlCommand(query, myConnection))
					{
						myCommand.Parameters.Add("@IdTransaccion", SqlDbType.Int).Value = orden.IdTransaccion;
						myCommand.Parameters.Add("@Valor", SqlDbType.Int).Value = orden.Valor;
						myCommand.Parameters.Add("@IdVenta", SqlDbType.Int).Value = orden.IdVenta;
						myCommand.Parameters.Add("@IdTurno", SqlDbType.Int).Value = orden.IdTurno;
						myCommand.Parameters.Add("@Identificador", SqlDbType.VarChar).Value = orden.Identificador;
						myCommand.Parameters.Add("@DataCreacion", SqlDbType.VarChar).Value = orden.DataCreacion;
						myCommand.Parameters.Add("@TipoVenta", SqlDbType.Int).Value = orden.TipoVenta;
						myCommand.Parameters.Add("@Estado", SqlDbType.Bit).Value = orden.Estado;
						myCommand.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = orden.Fecha;
						myCommand.CommandType = CommandType.StoredProcedure;
						myCommand.ExecuteNonQuery();
					}
					myConnection.Close();
				}
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}
	}
}
