-- Sample data of EstacionTELVAVIO for the start command and the tests.
INSERT INTO [dbo].[Isla] ([Pk_IdIsla],[NumeroIsla]) VALUES (1, 1), (2, 2)
GO
INSERT INTO [dbo].[Posicion] ([Pk_IdPosicion],[Fk_IdIsla],[Fk_IdDispensador],[NumeroComunicacion]) VALUES (1, 1, 1, 1), (2, 1, 1, 2), (3, 2, 2, 3)
GO
INSERT INTO [dbo].[Islero] ([Pk_IdIslero],[Nombre],[Apellido],[Usuario],[Password]) VALUES
    (1, 'Juan', 'Perez', 'juan', '1234'),
    (2, 'Ana', 'Gomez', 'ana', '5678'),
    (3, 'Luis', 'Rojas', 'luis', '9999')
GO
INSERT INTO [dbo].[Supervisor] ([Nombre],[Usuario],[Password]) VALUES ('Marta Diaz', 'admin', 'admin1')
GO
INSERT INTO [dbo].[Factura] ([RangoInicial],[RangoFinal],[FechaInicial],[FechaFinal],[Activa]) VALUES (1001, 2000, '2020-01-01 00:00:00', '2099-12-31 23:59:59', 1)
GO
INSERT INTO [Turnos].[Turno] ([Fk_IdIsla],[Fk_IdIslero],[FechaApertura],[FechaCierre],[Fk_IdPosicionApertura],[Fk_IdPosicionCierre],[Fk_IdEstadoTurno],[NumeroTurnoDia]) VALUES
    (1, 1, '2026-01-01 06:00:00', NULL, 1, NULL, 1, 1),
    (1, 2, '2026-01-01 06:00:00', NULL, 1, NULL, 1, 1),
    (2, 2, '2026-01-01 06:00:00', NULL, 3, NULL, 1, 1),
    (2, 3, '2025-12-31 06:00:00', '2025-12-31 14:00:00', 3, 3, 2, 1)
GO
INSERT INTO [Canasta].[Almacen] ([Pk_IdAlmacen],[Fk_IdIsla],[Nombre]) VALUES (1, 1, 'Almacen Isla 1'), (2, 2, 'Almacen Isla 2')
GO
INSERT INTO [Canasta].[Producto] ([Pk_IdProductoCanasta],[Codigo],[Nombre],[PrecioVenta],[Impuesto]) VALUES
    (1, '7701', 'Agua 600ml', 2000, 19),
    (2, '7702', 'Gaseosa Cola 400ml', 3000, 19),
    (3, '7703', 'Aceite Motor 20W50', 25000, 19),
    (4, '7704', 'Chicle', 500, 0)
GO
INSERT INTO [Canasta].[Stock] ([Fk_IdAlmacen],[Fk_IdProductoCanasta],[Cantidad]) VALUES (1, 1, 50), (1, 2, 30), (1, 3, 5), (1, 4, 100), (2, 1, 10)
GO
INSERT INTO [Canasta].[Configuracion] ([Nombre],[Valor]) VALUES ('FacturaRecibo', '1')
GO
INSERT INTO [FormaPago].[FormaPago] ([Pk_IdFormaPago],[NombreFormaPago],[Descripcion],[Activo]) VALUES
    (1, 'Efectivo', 'Pago en efectivo', 1),
    (2, 'Bono', 'Bono de la estacion', 1),
    (15, 'Tarjeta', 'Tarjeta debito/credito|0012345678;estacion;tef2026', 1)
GO
INSERT INTO [Cuentas].[Cuenta] ([Pk_IdCuenta],[NombreCuenta],[Fk_IdTipoTransaccion],[Cupo],[FechaVigencia],[Bloqueada]) VALUES
    (1, 'Transportes Andinos', 2, 500000, '2099-12-31 00:00:00', 0),
    (2, 'Flota Norte', 3, 10000, '2099-12-31 00:00:00', 0),
    (3, 'Empresa Privada', 4, 0, '2099-12-31 00:00:00', 0),
    (4, 'Cuenta Bloqueada', 2, 100000, '2099-12-31 00:00:00', 1),
    (5, 'Cuenta Vencida', 3, 100000, '2020-01-01 00:00:00', 0)
GO
INSERT INTO [Cuentas].[Vehiculo] ([Pk_IdVehiculo],[Fk_IdCuenta],[Placa],[Bloqueado]) VALUES
    (1, 1, 'ABC123', 0), (2, 2, 'DEF456', 0), (3, 3, 'GHI789', 0), (4, 4, 'JKL012', 0), (5, 5, 'MNO345', 0)
GO
INSERT INTO [Cuentas].[Identificador] ([Fk_IdVehiculo],[Serial],[Password],[Activo]) VALUES
    (1, 'ID-1001', '1111', 1), (2, 'ID-1002', '2222', 1), (3, 'ID-1003', '3333', 1), (4, 'ID-1004', '4444', 1), (5, 'ID-1005', '5555', 1)
GO
