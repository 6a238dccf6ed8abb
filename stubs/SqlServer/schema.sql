-- Schema of EstacionTELVAVIO as the app reads and writes it (T-SQL; the SQL Server stand-in
-- runs it on SQLite, one attached file per schema).
CREATE SCHEMA [dbo]
GO
CREATE SCHEMA [Turnos]
GO
CREATE SCHEMA [Canasta]
GO
CREATE SCHEMA [FormaPago]
GO
CREATE SCHEMA [Consignaciones]
GO
CREATE SCHEMA [Cuentas]
GO
CREATE TABLE [dbo].[Isla] (
    [Pk_IdIsla] INT IDENTITY(1,1) PRIMARY KEY,
    [NumeroIsla] INT NOT NULL)
GO
CREATE TABLE [dbo].[Posicion] (
    [Pk_IdPosicion] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdIsla] INT NOT NULL,
    [Fk_IdDispensador] INT NOT NULL,
    [NumeroComunicacion] INT NOT NULL)
GO
CREATE TABLE [dbo].[Islero] (
    [Pk_IdIslero] INT IDENTITY(1,1) PRIMARY KEY,
    [Nombre] VARCHAR(50) NOT NULL,
    [Apellido] VARCHAR(50) NOT NULL,
    [Usuario] VARCHAR(50) NOT NULL,
    [Password] VARCHAR(50) NOT NULL)
GO
CREATE TABLE [dbo].[Supervisor] (
    [Pk_IdSupervisor] INT IDENTITY(1,1) PRIMARY KEY,
    [Nombre] VARCHAR(50) NOT NULL,
    [Usuario] VARCHAR(50) NOT NULL,
    [Password] VARCHAR(50) NOT NULL)
GO
CREATE TABLE [dbo].[SesionUsuario] (
    [Pk_IdSesionUsuario] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdIslero] INT NOT NULL,
    [IdEquipo] VARCHAR(100) NOT NULL,
    [FechaInicio] DATETIME NOT NULL,
    [FechaFin] DATETIME NULL,
    [Fk_IdEstadoSesion] INT NOT NULL)
GO
CREATE TABLE [dbo].[Factura] (
    [Pk_IdFactura] INT IDENTITY(1,1) PRIMARY KEY,
    [RangoInicial] INT NOT NULL,
    [RangoFinal] INT NOT NULL,
    [FechaInicial] DATETIME NOT NULL,
    [FechaFinal] DATETIME NOT NULL,
    [Activa] BIT NOT NULL)
GO
CREATE TABLE [dbo].[FacturaDetalle] (
    [Pk_IdDetalleFactura] INT IDENTITY(1,1) PRIMARY KEY,
    [NumeroFactura] INT NOT NULL,
    [Fk_IdFactura] INT NOT NULL)
GO
CREATE TABLE [dbo].[ImpresionPosicion] (
    [Pk_IdImpresionPosicion] INT IDENTITY(1,1) PRIMARY KEY,
    [Posicion] INT NOT NULL,
    [ConsecutivoVenta] INT NOT NULL,
    [Texto] VARCHAR(8000) NOT NULL,
    [Impreso] BIT NOT NULL)
GO
CREATE TABLE [dbo].[OrdenCredibanco] (
    [Pk_IdOrdenCredibanco] INT IDENTITY(1,1) PRIMARY KEY,
    [IdTransaccion] INT NOT NULL,
    [Valor] INT NOT NULL,
    [IdVenta] INT NOT NULL,
    [IdTurno] INT NOT NULL,
    [Identificador] VARCHAR(100) NOT NULL,
    [DataCreacion] VARCHAR(1000) NOT NULL,
    [TipoVenta] INT NOT NULL,
    [Estado] BIT NOT NULL,
    [Fecha] DATETIME NOT NULL)
GO
CREATE PROCEDURE [dbo].[InsertarOrdenCredibanco]
    @IdTransaccion INT, @Valor INT, @IdVenta INT, @IdTurno INT, @Identificador VARCHAR(100),
    @DataCreacion VARCHAR(1000), @TipoVenta INT, @Estado BIT, @Fecha DATETIME
AS
BEGIN
    INSERT INTO [dbo].[OrdenCredibanco] ([IdTransaccion],[Valor],[IdVenta],[IdTurno],[Identificador],[DataCreacion],[TipoVenta],[Estado],[Fecha])
    VALUES (@IdTransaccion, @Valor, @IdVenta, @IdTurno, @Identificador, @DataCreacion, @TipoVenta, @Estado, @Fecha)
END
GO
CREATE TABLE [Turnos].[Turno] (
    [Pk_IdTurno] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdIsla] INT NOT NULL,
    [Fk_IdIslero] INT NOT NULL,
    [FechaApertura] DATETIME NOT NULL,
    [FechaCierre] DATETIME NULL,
    [Fk_IdPosicionApertura] INT NOT NULL,
    [Fk_IdPosicionCierre] INT NULL,
    [Fk_IdEstadoTurno] INT NOT NULL,
    [NumeroTurnoDia] INT NOT NULL)
GO
CREATE TABLE [Canasta].[Almacen] (
    [Pk_IdAlmacen] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdIsla] INT NOT NULL,
    [Nombre] VARCHAR(50) NOT NULL)
GO
CREATE TABLE [Canasta].[Producto] (
    [Pk_IdProductoCanasta] INT IDENTITY(1,1) PRIMARY KEY,
    [Codigo] VARCHAR(50) NOT NULL,
    [Nombre] VARCHAR(100) NOT NULL,
    [PrecioVenta] MONEY NOT NULL,
    [Impuesto] DECIMAL(5,2) NOT NULL)
GO
CREATE TABLE [Canasta].[Stock] (
    [Pk_IdStock] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdAlmacen] INT NOT NULL,
    [Fk_IdProductoCanasta] INT NOT NULL,
    [Cantidad] INT NOT NULL)
GO
CREATE TABLE [Canasta].[Configuracion] (
    [Pk_IdConfiguracion] INT IDENTITY(1,1) PRIMARY KEY,
    [Nombre] VARCHAR(50) NOT NULL,
    [Valor] VARCHAR(50) NOT NULL)
GO
CREATE TABLE [Canasta].[Transaccion] (
    [Pk_IdCanastaTransaccion] INT IDENTITY(1,1) PRIMARY KEY,
    [FechaTransaccion] DATETIME NOT NULL,
    [TotalDineroTransaccion] FLOAT NOT NULL,
    [Totalbase] FLOAT NOT NULL,
    [TotalImpuesto] FLOAT NOT NULL,
    [Fk_Idturno] INT NOT NULL,
    [Fk_IdPosicion] INT NOT NULL,
    [Fk_IdEstadoTransaccion] INT NOT NULL,
    [Fk_IdFacturaDetalle] INT NOT NULL,
    [Activa] BIT NOT NULL,
    [Cliente] VARCHAR(100) NULL,
    [Nit] VARCHAR(50) NULL,
    [Fk_IdCuenta] INT NULL,
    [Fk_IdIdentificador] INT NULL,
    [NombreCuenta] VARCHAR(100) NULL,
    [Placa] VARCHAR(20) NULL,
    [Serial] VARCHAR(50) NULL,
    [TipoCuenta] VARCHAR(50) NULL,
    [Saldo] MONEY NULL)
GO
CREATE TABLE [Canasta].[DetalleTransaccion] (
    [Pk_IdDetalleTransaccion] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdCanastaTransaccion] INT NOT NULL,
    [Fk_IdProductoCanasta] INT NOT NULL,
    [Fk_IdAlmacen] INT NOT NULL,
    [Cantidad] INT NOT NULL,
    [TotalRegistrado] MONEY NOT NULL,
    [Impuesto] MONEY NOT NULL,
    [Base] MONEY NOT NULL)
GO
CREATE TABLE [Canasta].[VentaFiscal] (
    [Pk_IdVentaFiscal] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdCanastaTransaccion] INT NOT NULL,
    [NumeroFactura] INT NOT NULL,
    [ValorPago] MONEY NOT NULL,
    [Impreso] BIT NOT NULL)
GO
CREATE TABLE [FormaPago].[FormaPago] (
    [Pk_IdFormaPago] INT IDENTITY(1,1) PRIMARY KEY,
    [NombreFormaPago] VARCHAR(50) NOT NULL,
    [Descripcion] VARCHAR(200) NOT NULL,
    [Activo] BIT NOT NULL)
GO
CREATE TABLE [FormaPago].[DetalleFormaPago] (
    [Pk_IdDetalleFormaPago] INT IDENTITY(1,1) PRIMARY KEY,
    [Valor] DECIMAL(18,2) NOT NULL,
    [Identificador] VARCHAR(200) NULL,
    [ConsecutivoReferenciaTabla] INT NOT NULL,
    [Fk_IdTipoCompra] INT NOT NULL,
    [Fk_IdFormaPago] INT NOT NULL,
    [Fk_IdTurno] INT NOT NULL,
    [Activa] BIT NOT NULL)
GO
CREATE TABLE [Consignaciones].[Consignacion] (
    [Pk_IdConsignacion] INT IDENTITY(1,1) PRIMARY KEY,
    [Valor] FLOAT NOT NULL,
    [Fecha] DATETIME NOT NULL,
    [Fk_IdTurno] INT NOT NULL,
    [Activa] BIT NOT NULL)
GO
CREATE TABLE [Cuentas].[Cuenta] (
    [Pk_IdCuenta] INT IDENTITY(1,1) PRIMARY KEY,
    [NombreCuenta] VARCHAR(100) NOT NULL,
    [Fk_IdTipoTransaccion] INT NOT NULL,
    [Cupo] MONEY NOT NULL,
    [FechaVigencia] DATETIME NOT NULL,
    [Bloqueada] BIT NOT NULL)
GO
CREATE TABLE [Cuentas].[Vehiculo] (
    [Pk_IdVehiculo] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdCuenta] INT NOT NULL,
    [Placa] VARCHAR(20) NOT NULL,
    [Bloqueado] BIT NOT NULL)
GO
CREATE TABLE [Cuentas].[Identificador] (
    [Pk_IdIdentificador] INT IDENTITY(1,1) PRIMARY KEY,
    [Fk_IdVehiculo] INT NOT NULL,
    [Serial] VARCHAR(50) NOT NULL,
    [Password] VARCHAR(50) NOT NULL,
    [Activo] BIT NOT NULL)
GO
