CREATE TABLE ZONA (Z_COD int PRIMARY KEY, Z_NOMBRE nvarchar(50), Z_ESTADO nchar(1));
CREATE TABLE TRST_PROPIETARIOS (p_cod int PRIMARY KEY, nombre nvarchar(100), estado nvarchar(10));
CREATE TABLE TRST_CHOFERES (cedula nvarchar(13) PRIMARY KEY, nombre nvarchar(100), p_cod int, estado nvarchar(10));
CREATE TABLE TRST_VEHICULOS (placa nvarchar(10) PRIMARY KEY, p_cod int, estado nvarchar(10));
CREATE TABLE TRST_GUIA (g_cod bigint PRIMARY KEY, g_fecha datetime, cedula nvarchar(13), placa nvarchar(10));
CREATE TABLE TRST_GUIADET (gd_cod int, g_cod bigint, gd_descripcion nvarchar(100), gd_cantidad numeric(18,2), PRIMARY KEY (gd_cod, g_cod));
CREATE TABLE PL_TrstGuiaTransporte (g_cod bigint PRIMARY KEY, Z_COD int);
