// Tests of the SQL Server stand-in (stubs/SqlServer, a TDS server that hands the SQL to SQLite),
// reached the way the app reaches it: System.Data.SqlClient over TCP.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using SqlServerStub;
using Xunit;

namespace VelnoTo.Droid.Tests
{
    public class SqlServerStubTests : IDisposable
    {
        const string Schema = @"CREATE SCHEMA [Canasta]
GO
CREATE TABLE [Canasta].[Venta] (
    [Pk_IdVenta] INT IDENTITY(1,1) PRIMARY KEY,
    [Posicion] INT NOT NULL,
    [Impreso] BIT NOT NULL,
    [Total] FLOAT NULL,
    [Precio] MONEY NULL,
    [Valor] DECIMAL(18,2) NULL,
    [Fecha] DATETIME NULL,
    [Texto] VARCHAR(8000) NULL,
    [Nombre] NVARCHAR(100) NULL)
GO
CREATE PROCEDURE [dbo].[InsertarVenta]
    @Posicion INT, @Nombre VARCHAR(50)
AS
BEGIN
    INSERT INTO [Canasta].[Venta] ([Posicion],[Impreso],[Nombre]) VALUES (@Posicion, 0, @Nombre)
END
GO
";
        readonly string folder = Path.Combine(Path.GetTempPath(), "sqlserverstub-" + Guid.NewGuid().ToString("N"));
        readonly TdsServer server;

        public SqlServerStubTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "schema.sql"), Schema);
            server = new TdsServer(Path.Combine(folder, "data"), Path.Combine(folder, "schema.sql"), "velnoto", "Clave#1");
            server.Start(0);
        }

        public void Dispose()
        {
            SqlConnection.ClearPool(new SqlConnection(ConnectionString("Clave#1")));
            server.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        string ConnectionString(string password) =>
            $"data source=127.0.0.1,{server.Port};initial catalog=EstacionTELVAVIO;user id=velnoto;password={password}; Connect Timeout=10";

        SqlConnection Open()
        {
            var connection = new SqlConnection(ConnectionString("Clave#1"));
            connection.Open();
            return connection;
        }

        static SqlCommand Command(SqlConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            var command = new SqlCommand(sql, connection);
            foreach (var p in parameters) command.Parameters.Add(p.Name, p.Type).Value = p.Value;
            return command;
        }

        [Fact]
        public void TopInsideASubQueryUpdatesOnlyTheNewestRow()
        {
            using var connection = Open();
            Assert.Equal(3, Command(connection, "INSERT INTO [Canasta].[Venta] ([Posicion],[Impreso]) VALUES (1, 0), (1, 0); " +
                                                "INSERT INTO [Canasta].[Venta] ([Posicion],[Impreso]) VALUES (2, 0)").ExecuteNonQuery());

            int updated = Command(connection, @"UPDATE [Canasta].[Venta] SET Impreso = @Impreso
                WHERE [Pk_IdVenta] = (SELECT TOP(1) [Pk_IdVenta] FROM [Canasta].[Venta] WHERE [Posicion] = @Posicion ORDER BY 1 DESC)",
                ("@Impreso", SqlDbType.Bit, true), ("@Posicion", SqlDbType.Int, 1)).ExecuteNonQuery();

            Assert.Equal(1, updated);
            using var reader = Command(connection, "SELECT [Impreso] FROM[Canasta].[Venta] ORDER BY [Pk_IdVenta]").ExecuteReader();
            var printed = new System.Collections.Generic.List<bool>();
            while (reader.Read()) printed.Add(reader.GetBoolean(0));
            Assert.Equal(new[] { false, true, false }, printed);
        }

        [Fact]
        public void EveryParameterTypeComesBackThroughItsTypedGetter()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // SqlClient parses string values with it
            try { RoundTrip(); } finally { CultureInfo.CurrentCulture = culture; }
        }

        void RoundTrip()
        {
            using var connection = Open();
            var fecha = new DateTime(2026, 3, 4, 5, 6, 7, 123);
            string texto = new string('x', 5000) + "ñ";
            object id = Command(connection, @"INSERT INTO [Canasta].[Venta] ([Posicion],[Impreso],[Total],[Precio],[Valor],[Fecha],[Texto],[Nombre])
                VALUES (@Posicion, @Impreso, @Total, @Precio, @Valor, @Fecha, @Texto, @Nombre); SELECT SCOPE_IDENTITY();",
                ("@posicion", SqlDbType.Int, 7), ("@Impreso", SqlDbType.Bit, true), ("@Total", SqlDbType.Float, 1234.5),
                ("@Precio", SqlDbType.Money, "50000"), ("@Valor", SqlDbType.Decimal, "12.5"), ("@Fecha", SqlDbType.DateTime, fecha),
                ("@Texto", SqlDbType.VarChar, texto), ("@Nombre", SqlDbType.NVarChar, "Añil €")).ExecuteScalar();

            using var reader = Command(connection, "SELECT [Pk_IdVenta],[Posicion],[Impreso],[Total],[Precio],[Valor],[Fecha],[Texto],[Nombre] " +
                                                   "FROM [Canasta].[Venta] WHERE [Pk_IdVenta] = @Id", ("@Id", SqlDbType.Int, id)).ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal(1, reader.GetInt32(0));
            Assert.Equal(7, reader.GetInt32(1));
            Assert.True(reader.GetBoolean(2));
            Assert.Equal(1234.5, reader.GetDouble(3));
            Assert.Equal(50000m, reader.GetDecimal(4));
            Assert.Equal(12.5m, reader.GetDecimal(5));
            Assert.Equal(fecha, reader.GetDateTime(6));
            Assert.Equal(texto, reader.GetString(7));
            Assert.Equal("Añil €", reader.GetString(8));
            Assert.False(reader.Read());
        }

        [Fact]
        public void AProcedureCalledByNameInsertsItsRow()
        {
            using var connection = Open();
            var command = Command(connection, "dbo.InsertarVenta", ("@Posicion", SqlDbType.Int, 3), ("@Nombre", SqlDbType.VarChar, "Agua"));
            command.CommandType = CommandType.StoredProcedure;

            Assert.Equal(1, command.ExecuteNonQuery());
            using var reader = Command(connection, "SELECT [Posicion],[Nombre] FROM [Canasta].[Venta]").ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal((3, "Agua"), (reader.GetInt32(0), reader.GetString(1)));
        }

        [Fact]
        public void AnSqlErrorSurfacesAsSqlExceptionAndTheConnectionStaysUsable()
        {
            using var connection = Open();
            var error = Assert.Throws<SqlException>(() => Command(connection, "SELECT [Nada] FROM [Canasta].[NoExiste]").ExecuteReader().Dispose());
            Assert.Contains("no such table", error.Message);

            Assert.Equal(2, (int)Command(connection, "SELECT 1 + 1").ExecuteScalar());
        }

        [Fact]
        public void AWrongPasswordFailsTheLogin()
        {
            using var connection = new SqlConnection(ConnectionString("otra"));
            var error = Assert.Throws<SqlException>(() => connection.Open());
            Assert.Contains("Login failed for user 'velnoto'", error.Message);
            Assert.Equal(18456, error.Number);
        }
    }
}
