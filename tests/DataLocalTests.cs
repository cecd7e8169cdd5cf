/*
 * xUnit tests for DataLocal and ConexionSql, each test on a new database. CrearBase makes a
 * temporary folder, opens a DataLocal on it and runs the schema script through EjecutarSql.
 * CrearBaseConDatos then adds zones, owners, drivers and vehicles in mixed ACTIVO/INACTIVO states.
 * Insertar and the Grabar tests build a ConexionSql with no folder and read the rows back through
 * the DataLocal. They therefore expect it to reach the database the last DataLocal opened.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using QuavoTia;
using QuavoTia.Conexion;
using Xunit;

namespace QuavoTia.Tests
{
    /// <summary>
    /// DataGeneric's folder is static, so these tests share one class and run one after another.
    /// Each makes its own folder and database from tranporte.sql.
    /// </summary>
    public class DataLocalTests
    {
        /// <summary>
        /// Folder of the latest CrearBase call; the error tests check that failure messages begin
        /// with it followed by a dash.
        /// </summary>
        private string carpeta;

        private DataLocal CrearBase()
        {
            // A GUID in N format (32 hex digits, no dashes) gives each test its own folder under
            // the temp directory.
            carpeta = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            // The DataLocal is created before any SQL runs because every schema statement below
            // goes through it.
            DataLocal local = new DataLocal(carpeta);
            // The script is split on every semicolon, so no statement in it may hold a semicolon
            // of its own; the file is read from the test output folder.
            foreach (string sentencia in File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tranporte.sql")).Split(';'))
            {
                // Skips the empty piece after the final semicolon and any whitespace-only gaps
                // between statements.
                if (sentencia.Trim().Length > 0)
                    local.EjecutarSql(sentencia);
            }
            return local;
        }

        private static void Insertar(string sql, params object[] valores)
        {
            SqlCeParameter[] parametros = new SqlCeParameter[valores.Length];
            for (int i = 0; i < valores.Length; i++)
                parametros[i] = new SqlCeParameter("@p" + i, valores[i]);
            new ConexionSql().EjecutarSql(sql, parametros);
        }

        private DataLocal CrearBaseConDatos()
        {
            DataLocal local = CrearBase();
            // Zone 2, owner 3, driver 0202 and vehicle XYZ789 are inactive, so each lookup test
            // can show the filter; active driver 0404 belongs to inactive owner 3.
            Insertar("INSERT INTO ZONA VALUES (@p0, @p1, @p2)", 1, "Norte", "A");
            Insertar("INSERT INTO ZONA VALUES (@p0, @p1, @p2)", 2, "Sur", "I");
            Insertar("INSERT INTO TRST_PROPIETARIOS VALUES (@p0, @p1, @p2)", 1, "Pedro", "ACTIVO");
            Insertar("INSERT INTO TRST_PROPIETARIOS VALUES (@p0, @p1, @p2)", 2, "Rosa", "ACTIVO");
            Insertar("INSERT INTO TRST_PROPIETARIOS VALUES (@p0, @p1, @p2)", 3, "Olga", "INACTIVO");
            Insertar("INSERT INTO TRST_CHOFERES VALUES (@p0, @p1, @p2, @p3)", "0101", "Ana", 1, "ACTIVO");
            Insertar("INSERT INTO TRST_CHOFERES VALUES (@p0, @p1, @p2, @p3)", "0202", "Luis", 1, "INACTIVO");
            Insertar("INSERT INTO TRST_CHOFERES VALUES (@p0, @p1, @p2, @p3)", "0303", "Eva", 2, "ACTIVO");
            Insertar("INSERT INTO TRST_CHOFERES VALUES (@p0, @p1, @p2, @p3)", "0404", "Juan", 3, "ACTIVO");
            // ABC123 and XYZ789 belong to owner 1 and DEF456 to owner 2, which lets the vehicle
            // test tell the owner filter from the state filter.
            Insertar("INSERT INTO TRST_VEHICULOS VALUES (@p0, @p1, @p2)", "ABC123", 1, "ACTIVO");
            Insertar("INSERT INTO TRST_VEHICULOS VALUES (@p0, @p1, @p2)", "XYZ789", 1, "INACTIVO");
            Insertar("INSERT INTO TRST_VEHICULOS VALUES (@p0, @p1, @p2)", "DEF456", 2, "ACTIVO");
            return local;
        }

        /// <summary>
        /// A guide and its lines as the handheld sends them: every row Added.
        /// </summary>
        private static DataSet Guia(long g_cod, params int[] lineas)
        {
            DataSet ds = new DataSet();
            DataTable guia = ds.Tables.Add("TRST_GUIA");
            guia.Columns.Add("g_cod", typeof(long));
            guia.Columns.Add("g_fecha", typeof(DateTime));
            guia.Columns.Add("cedula", typeof(string));
            guia.Columns.Add("placa", typeof(string));
            // The date is fixed; only g_cod varies between guides.
            guia.Rows.Add(g_cod, new DateTime(2026, 12, 1), "0101", "ABC123");
            DataTable detalle = ds.Tables.Add("TRST_GUIADET");
            detalle.Columns.Add("gd_cod", typeof(int));
            detalle.Columns.Add("g_cod", typeof(long));
            detalle.Columns.Add("gd_descripcion", typeof(string));
            detalle.Columns.Add("gd_cantidad", typeof(decimal));
            foreach (int linea in lineas)
                detalle.Rows.Add(linea, g_cod, "Arena", 2.5m);
            return ds;
        }

        private static object Valor(DataLocal local, string sql)
        {
            DataTable tabla = local.EjecutarSql(sql);
            // Returns null when no row matches, so tests can assert absence; COUNT(*) and integer
            // columns come back as long, hence the 2L and 1L expectations.
            return tabla.Rows.Count == 0 ? null : tabla.Rows[0][0];
        }

        [Fact]
        public void GetZonasDevuelveSoloLasActivas()
        {
            // Sur has state I, so its absence shows only state A is listed; the XML root is
            // ArrayOfZonas with one Zonas element per row.
            string xml = CrearBaseConDatos().getZonas();

            Assert.StartsWith("<ArrayOfZonas>", xml);
            Assert.Contains("<Zonas>", xml);
            Assert.Contains("Norte", xml);
            Assert.DoesNotContain("Sur", xml);
        }

        [Fact]
        public void GetChoferDevuelveElActivoOTodosLosActivos()
        {
            DataLocal local = CrearBaseConDatos();

            string uno = local.getChofer("0101");
            Assert.StartsWith("<ArrayOfChoferes>", uno);
            Assert.Contains("Ana", uno);
            Assert.DoesNotContain("Eva", uno);

            // An empty cedula lists the active drivers instead of one, so Ana and Eva appear but
            // inactive Luis does not.
            string todos = local.getChofer("");
            Assert.Contains("Ana", todos);
            Assert.Contains("Eva", todos);
            Assert.DoesNotContain("Luis", todos);

            // Asking for an inactive driver by cedula still leaves him out.
            Assert.DoesNotContain("Luis", local.getChofer("0202"));
        }

        [Fact]
        public void GetPropietarioYGetVehiculoSiguenAlChofer()
        {
            DataLocal local = CrearBaseConDatos();

            string propietario = local.getPropietario("0101");
            Assert.StartsWith("<ArrayOfPropietarios>", propietario);
            Assert.Contains("Pedro", propietario);
            Assert.DoesNotContain("Rosa", propietario);
            // Driver 0404 is active but his owner Olga is INACTIVO, so the owner lookup drops her.
            Assert.DoesNotContain("Olga", local.getPropietario("0404"));

            string vehiculo = local.getVehiculo("0101");
            Assert.StartsWith("<ArrayOfVehiculos>", vehiculo);
            Assert.Contains("ABC123", vehiculo);
            // XYZ789 shares owner 1 but is INACTIVO; DEF456 is active but belongs to owner 2.
            Assert.DoesNotContain("XYZ789", vehiculo);
            Assert.DoesNotContain("DEF456", vehiculo);
        }

        [Fact]
        public void EjecutarSqlDevuelveLasFilas()
        {
            // EjecutarSql hands the rows back as a DataTable whose columns are read by name.
            DataTable tabla = CrearBaseConDatos().EjecutarSql("SELECT Z_NOMBRE FROM ZONA ORDER BY Z_COD");

            Assert.Equal(2, tabla.Rows.Count);
            Assert.Equal("Norte", tabla.Rows[0]["Z_NOMBRE"]);
            Assert.Equal("Sur", tabla.Rows[1]["Z_NOMBRE"]);
        }

        [Fact]
        public void GuardarGuiaPDAGuardaEliminaYActualiza()
        {
            DataLocal local = CrearBase();
            DataSet guia = Guia(7, 1, 2);

            Assert.Equal("OK", local.GuardarGuiaPDA(new DataSet(), guia));
            Assert.Equal(2L, Valor(local, "SELECT COUNT(*) FROM TRST_GUIADET WHERE g_cod = 7"));
            Assert.Equal("Arena", Valor(local, "SELECT gd_descripcion FROM TRST_GUIADET WHERE gd_cod = 2"));
            Assert.Equal("ABC123", Valor(local, "SELECT placa FROM TRST_GUIA WHERE g_cod = 7"));

            DataSet eliminar = new DataSet();
            DataTable lineas = guia.Tables["TRST_GUIADET"].Copy();
            lineas.Rows[1].Delete();
            eliminar.Tables.Add(lineas);
            // Changing placa on the header row makes the second call an update of guide 7.
            guia.Tables["TRST_GUIA"].Rows[0]["placa"] = "DEF456";

            Assert.Equal("OK", local.GuardarGuiaPDA(eliminar, guia));
            Assert.Equal(1L, Valor(local, "SELECT gd_cod FROM TRST_GUIADET WHERE g_cod = 7"));
            Assert.Equal(1L, Valor(local, "SELECT COUNT(*) FROM TRST_GUIADET"));
            Assert.Equal("DEF456", Valor(local, "SELECT placa FROM TRST_GUIA WHERE g_cod = 7"));
        }

        [Fact]
        public void GrabarSinTransaccionUsaYConfirmaLaSuya()
        {
            DataLocal local = CrearBase();
            DataTable zona = new DataTable("ZONA");
            zona.Columns.Add("Z_COD", typeof(int));
            zona.Columns.Add("Z_NOMBRE", typeof(string));
            zona.Columns.Add("Z_ESTADO", typeof(string));
            // Grabar matches rows on the primary key; without one it throws, as
            // GrabarSinClavePrimariaFalla shows.
            zona.PrimaryKey = new DataColumn[] { zona.Columns["Z_COD"] };
            zona.Rows.Add(5, "Centro", "A");
            ConexionSql conexion = new ConexionSql();

            // The row is read back through the DataLocal, so the save was committed and not left
            // pending.
            Assert.Equal("OK", conexion.Grabar(zona));
            Assert.Equal("Centro", Valor(local, "SELECT Z_NOMBRE FROM ZONA WHERE Z_COD = 5"));

            // A second call on the same ConexionSql, here with an identity key, opens its own
            // transaction again and matches the row on its key.
            Insertar("INSERT INTO ZONA VALUES (@p0, @p1, @p2)", 1, "Norte", "A");
            // With the key marked AutoIncrement, row 5 must still be updated on its key and not
            // inserted again beside zone 1.
            zona.Columns["Z_COD"].AutoIncrement = true;
            zona.Rows[0]["Z_NOMBRE"] = "Oeste";

            Assert.Equal("OK", conexion.Grabar(zona));
            Assert.Equal("Oeste", Valor(local, "SELECT Z_NOMBRE FROM ZONA WHERE Z_COD = 5"));
            Assert.Equal("Norte", Valor(local, "SELECT Z_NOMBRE FROM ZONA WHERE Z_COD = 1"));
        }

        [Fact]
        public void GuardarGuiaPDAConClaveRepetidaDevuelveErrorYDeshaceTodo()
        {
            DataLocal local = CrearBase();
            Insertar("INSERT INTO TRST_GUIADET (gd_cod, g_cod) VALUES (@p0, @p1)", 1, 8L);

            string respuesta = local.GuardarGuiaPDA(new DataSet(), Guia(8, 1));

            // Failure comes back as a string rather than an exception: the folder, a dash, then
            // the database message.
            Assert.StartsWith(carpeta + "-", respuesta);
            Assert.Contains("UNIQUE", respuesta);
            // The header was not kept either, so the whole save was undone.
            Assert.Null(Valor(local, "SELECT g_cod FROM TRST_GUIA"));
        }

        [Fact]
        public void GuardarGuiaPDASinTablaDevuelveLaCarpetaYElMensaje()
        {
            DataLocal local = CrearBase();
            // With the header table gone the save fails, and the message names the missing table.
            local.EjecutarSql("DROP TABLE TRST_GUIA");

            string respuesta = local.GuardarGuiaPDA(new DataSet(), Guia(9, 1));

            Assert.StartsWith(carpeta + "-", respuesta);
            Assert.Contains("TRST_GUIA", respuesta);
        }

        [Fact]
        public void GrabarSinClavePrimariaFalla()
        {
            CrearBase();
            DataTable zona = new DataTable("ZONA");
            zona.Columns.Add("Z_COD", typeof(int));
            zona.Rows.Add(5);

            // Unlike GuardarGuiaPDA, Grabar throws here instead of returning a message, and the
            // type must be exactly Exception.
            Exception ex = Assert.Throws<Exception>(() => new ConexionSql().Grabar(zona));
            Assert.Contains("LA TABLA NO TIENE CLAVES PRIMARIAS", ex.Message);
        }
    }
}
