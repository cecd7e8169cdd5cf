/*
 * Serves data from the local transport database as XML strings and saves guide data sets. Each
 * read method builds a new ConexionSql, queries only rows marked active, names the result table
 * and writes it as XML with the default root element renamed. GuardarGuiaPDA first writes the
 * deletion tables and then the tables to keep, all in one shared transaction committed once at the
 * end. The constructor sets the process-wide database path, which ConexionSql needs before it can
 * be built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlServerCe;
using QuavoTia.Conexion;
using System.Data;
using System.IO;
namespace QuavoTia
{
    public class DataLocal
    {
        public DataLocal(String RutaAplicacion)
        {
            DataGeneric.RutaAplicacion = RutaAplicacion;
        }
        public String getZonas()
        {
            ConexionSql Conexion = new ConexionSql();
            String sql = "SELECT * FROM ZONA WHERE Z_ESTADO = 'A'";
            DataTable tabla = Conexion.EjecutarSql(sql);
            tabla.TableName = "Zonas";
            StringWriter sw = new StringWriter();
            tabla.WriteXml(sw);
            string result = sw.ToString();
            // When a table that is not in a DataSet is written with WriteXml, its rows are wrapped
            // in a DocumentElement root, with one element per row named after TableName. Renaming
            // that root gives <ArrayOfZonas> holding <Zonas> elements.
            result = result.Replace("DocumentElement", "ArrayOfZonas");
            return result;
        }
        public String getChofer(String cedula)
        {
            ConexionSql Conexion = new ConexionSql();
            String sql = "SELECT * FROM TRST_CHOFERES WHERE estado = 'ACTIVO' ";
            List<SqlCeParameter> parametros = new List<SqlCeParameter>();
            // An empty cedula lists all active drivers; otherwise the filter is added as a
            // parameter. A null cedula throws on this Equals call.
            if (!cedula.Equals(""))
            {
                sql += "and cedula = @cedula";
                parametros.Add(new SqlCeParameter("@cedula", cedula));
            }
            DataTable tabla = Conexion.EjecutarSql(sql, parametros.ToArray());
            tabla.TableName = "Choferes";
            StringWriter sw = new StringWriter();
            tabla.WriteXml(sw);
            string result = sw.ToString();
            result = result.Replace("DocumentElement", "ArrayOfChoferes");
            return result;
        }

        public String getPropietario(String cedulachofer)
        {
            ConexionSql Conexion = new ConexionSql();
            String sql = "SELECT * FROM TRST_PROPIETARIOS WHERE estado = 'ACTIVO' ";
            sql += " and p_cod IN ( SELECT p_cod FROM TRST_CHOFERES WHERE cedula = @cedula )";
            // Owners are matched through the driver's p_cod. A null cedulachofer is sent as an
            // empty string.
            DataTable tabla = Conexion.EjecutarSql(sql, new SqlCeParameter("@cedula", cedulachofer ?? ""));
            tabla.TableName = "Propietarios";
            StringWriter sw = new StringWriter();
            tabla.WriteXml(sw);
            string result = sw.ToString();
            result = result.Replace("DocumentElement", "ArrayOfPropietarios");
            return result;
        }

        public String getVehiculo(String cedulachofer)
        {
            ConexionSql Conexion = new ConexionSql();
            // Uses the same p_cod lookup as getPropietario, here against the vehicles table.
            String sql = "SELECT * FROM TRST_VEHICULOS WHERE estado = 'ACTIVO' and p_cod IN ( SELECT p_cod FROM TRST_CHOFERES WHERE cedula = @cedula )";
            DataTable tabla = Conexion.EjecutarSql(sql, new SqlCeParameter("@cedula", cedulachofer ?? ""));
            tabla.TableName = "Vehiculos";
            StringWriter sw = new StringWriter();
            tabla.WriteXml(sw);
            string result = sw.ToString();
            result = result.Replace("DocumentElement", "ArrayOfVehiculos");
            return result;
        }


        /// <summary>
        /// Runs the given SQL on a fresh ConexionSql and returns the resulting table.
        /// </summary>
        public DataTable EjecutarSql(String sql)
        {
            ConexionSql Conexion = new ConexionSql();
            return Conexion.EjecutarSql(sql);
        }

        /// <summary>
        /// Returns "OK" when every table is saved. Otherwise it returns the database path and the
        /// error message joined by '-', and it never throws.
        /// </summary>
        public String GuardarGuiaPDA(DataSet dsEliminar, DataSet dsGuardar)
        {
            ConexionSql Conexion = new ConexionSql();

            try
            {

                DataTable TRST_GUIA = dsGuardar.Tables["TRST_GUIA"];
                DataTable TRST_GUIADET = dsGuardar.Tables["TRST_GUIADET"];
                DataTable PL_TrstGuiaTransporte = dsGuardar.Tables["PL_TrstGuiaTransporte"];

                DataTable TRST_GUIA_Eliminar = dsEliminar.Tables["TRST_GUIA"];
                DataTable TRST_GUIADET_Eliminar = dsEliminar.Tables["TRST_GUIADET"];
                DataTable PL_TrstGuiaTransporte_Eliminar = dsEliminar.Tables["PL_TrstGuiaTransporte"];


                // Keys are set here because Grabar builds its UPDATE and DELETE conditions from
                // PrimaryKey. If TRST_GUIA or TRST_GUIADET is missing from dsGuardar, this throws
                // before any transaction exists, so the catch skips the rollback.
                TRST_GUIA.PrimaryKey = new DataColumn[] { TRST_GUIA.Columns["g_cod"] };
                TRST_GUIADET.PrimaryKey = new DataColumn[] { TRST_GUIADET.Columns["gd_cod"], TRST_GUIADET.Columns["g_cod"] };

                if (PL_TrstGuiaTransporte != null)
                    PL_TrstGuiaTransporte.PrimaryKey = new DataColumn[] { PL_TrstGuiaTransporte.Columns["g_cod"] };


                // Setting Transaccion makes every Grabar below join this single transaction
                // instead of committing its own. A failure at any step then rolls back all earlier
                // writes.
                Conexion.Transaccion = Conexion.CrearTransaccion();



                // Deletion tables are written first, and only when present and non-empty. The
                // statement each row sends depends on its RowState, not on which data set the
                // table came from.
                if (TRST_GUIA_Eliminar != null && TRST_GUIA_Eliminar.Rows.Count > 0)
                {
                    TRST_GUIA_Eliminar.PrimaryKey = new DataColumn[] { TRST_GUIA_Eliminar.Columns["g_cod"] };
                    Conexion.Grabar(TRST_GUIA_Eliminar);
                }


                if (TRST_GUIADET_Eliminar != null && TRST_GUIADET_Eliminar.Rows.Count > 0)
                {
                    TRST_GUIADET_Eliminar.PrimaryKey = new DataColumn[] { TRST_GUIADET_Eliminar.Columns["gd_cod"], TRST_GUIADET_Eliminar.Columns["g_cod"] };
                    Conexion.Grabar(TRST_GUIADET_Eliminar);
                }


                if (PL_TrstGuiaTransporte_Eliminar != null && PL_TrstGuiaTransporte_Eliminar.Rows.Count > 0)
                {

                    PL_TrstGuiaTransporte_Eliminar.PrimaryKey = new DataColumn[] { PL_TrstGuiaTransporte_Eliminar.Columns["g_cod"] };
                    Conexion.Grabar(PL_TrstGuiaTransporte_Eliminar);
                }




                // These two tables are not null-checked, but the key assignment above has already
                // failed if either is missing.
                Conexion.Grabar(TRST_GUIA);
                Conexion.Grabar(TRST_GUIADET);

                if (PL_TrstGuiaTransporte != null)
                    Conexion.Grabar(PL_TrstGuiaTransporte);



                // The single commit covering every table written above.
                Conexion.Transaccion.Commit();


                return "OK";
            }
            catch (Exception ex)
            {
                // Undoes every write made so far in this call, then the error is reported through
                // the return value instead of being thrown.
                if (Conexion.Transaccion != null)
                    Conexion.Transaccion.Rollback();


                return DataGeneric.RutaAplicacion + "-" + ex.Message;
            }
        }
    }
}
