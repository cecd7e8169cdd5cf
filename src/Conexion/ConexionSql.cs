/*
 * Runs parameterized reads against a local SQL Server Compact database file and writes a
 * DataTable's pending row changes back to its table. Reads use the connection built in the
 * constructor, which is opened and closed around each query. Writes go through Grabar, which asks
 * getDataAdapter to build INSERT, UPDATE and DELETE commands from the table's columns and primary
 * key, then lets the adapter apply each row's change on a second connection created when first
 * needed. A transaction placed in Transaccion before Grabar is shared by every later Grabar call,
 * and the caller must commit it. Without one, each Grabar opens, commits and closes its own
 * transaction.
 */
using System;
using System.Linq;
using System.Data.SqlServerCe;
using System.Data;

namespace QuavoTia.Conexion
{
    /// <summary>
    /// Each instance keeps its own read connection, write connection and transaction state, and
    /// DataLocal creates a new instance for every operation.
    /// </summary>
    public class ConexionSql
    {
        /// <summary>
        /// Read connection, used only by EjecutarSql. It is created once in the constructor and
        /// reopened for each query.
        /// </summary>
        private SqlCeConnection Conexion = null;
        /// <summary>
        /// Both are replaced on every EjecutarSql call, so they hold the last query's command and
        /// adapter.
        /// </summary>
        private SqlCeCommand Comando;
        private SqlCeDataAdapter DataAdapter;
        
        IDbCommand comandoSelect;

        public IDbCommand ComandoSelect
        {
            get { return comandoSelect; }
            set { comandoSelect = value; }

        }

        /// <summary>
        /// While this is non-null, Grabar runs inside this transaction and leaves commit or
        /// rollback to whoever set it.
        /// </summary>
        public IDbTransaction Transaccion { get => transaccion; set => transaccion = value; }
        /// <summary>
        /// Hands the table from getDataAdapter to Grabar. Grabar passes it to Update, so
        /// getDataAdapter must run before it.
        /// </summary>
        private DataTable tbl_ProcesoTabla = null;
        /// <summary>
        /// Write connection, created on first need by getConection. CrearTransaccion,
        /// getTransaccion and getDataAdapter all use it, so every write joins the same transaction.
        /// </summary>
        private IDbConnection conexionBDD = null;
        private IDbTransaction transaccion = null;
        private string CadenaConexion = "";
        /// <summary>
        /// Marks the last step reached during a write. The catch blocks put it in front of the
        /// error message, followed by '|'.
        /// </summary>
        private string seguimientoError = "";

        public ConexionSql()
        {
            // The database file is located through DataGeneric.RutaAplicacion, which is read only
            // here. That path must be set before an instance is built, and DataLocal's constructor
            // sets it.
            CadenaConexion = "Data Source=" + DataGeneric.RutaAplicacion + "\\tranporte.sdf;Password=YOUR_PASSWORD";
            Conexion = new SqlCeConnection(CadenaConexion);
        }

        /// <summary>
        /// Parameterless form that forwards an empty parameter array.
        /// </summary>
        public DataTable EjecutarSql(String sql)
        {
            return EjecutarSql(sql, new SqlCeParameter[0]);
        }

        /// <summary>
        /// Returns all rows of the query result in a new DataTable. The connection is opened only
        /// for the Fill and closed right after it, so no connection stays open between calls.
        /// </summary>
        public DataTable EjecutarSql(String sql, params SqlCeParameter[] parametros)
        {
            try
            {



                Comando = Conexion.CreateCommand();
                Comando.CommandText = sql;
                Comando.CommandType = CommandType.Text;
                // A caller can pass null as the params array explicitly, and the command then runs
                // without parameters.
                if (parametros != null)
                {
                    foreach (SqlCeParameter parametro in parametros)
                        Comando.Parameters.Add(parametro);
                }



                DataAdapter = new SqlCeDataAdapter(Comando);

                DataTable tabla = new DataTable("");
                Conexion.Open();
                DataAdapter.Fill(tabla);
                Conexion.Close();
                return tabla;
            }
            catch (Exception ex)
            {

                // On any failure the read connection is closed if Fill left it open. A new
                // Exception carrying only the original message is then thrown, so the original
                // exception type and stack trace are not passed on.
                if (Conexion.State == ConnectionState.Open)
                {
                    Conexion.Close();
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Creates the write connection if needed, opens it unless it is already Open, and begins a
        /// transaction on it. The caller stores the result in Transaccion and owns the commit or
        /// rollback.
        /// </summary>
        public IDbTransaction CrearTransaccion()
        {
            if (conexionBDD == null)
                conexionBDD = getConection();
            if (conexionBDD.State == ConnectionState.Open)
                return conexionBDD.BeginTransaction();
            conexionBDD.Open();
            return conexionBDD.BeginTransaction();
        }

        /// <summary>
        /// Writes the pending changes of tabla, which must have a PrimaryKey, and returns "OK". The
        /// adapter sends one statement per changed row: Added rows become INSERT, Modified rows
        /// UPDATE and Deleted rows DELETE, while Unchanged rows send nothing. On failure it throws
        /// with the step marker in front of the message.
        /// </summary>
        public string Grabar(DataTable tabla)
        {
            bool transaccionLocal = false;
            try
            {
                // No outside transaction is set, so this call owns one and commits it itself.
                if (Transaccion == null)
                {
                    Transaccion = CrearTransaccion();
                    transaccionLocal = true;
                }

                seguimientoError = "Inicia getDataAdapter(getConection(), xmlDataCompress)";
                SqlCeDataAdapter da = getDataAdapter(tabla);
                seguimientoError = "ejecuta da.Update(tbl_Proceso)";
                // Update reads tbl_ProcesoTabla, which getDataAdapter has just set to tabla.
                da.Update(tbl_ProcesoTabla);
                if (transaccionLocal)
                    Transaccion.Commit();
                return "OK";
            }
            catch (Exception ex)
            {

                // Only a transaction opened by this call is rolled back here. A shared transaction
                // is left for its owner to roll back.
                if (transaccionLocal && Transaccion != null)
                    Transaccion.Rollback();

                throw new Exception(seguimientoError + "|" + ex.Message);

            }
            finally
            {
                // A transaction opened here ends with this call: the next call without one opens
                // its own again, and the connection it ran on is closed.
                if (transaccionLocal)
                {
                    Transaccion = null;
                    conexionBDD.Close();
                }
            }

        }

        /// <summary>
        /// Builds an adapter whose three commands are generated from the table's schema. TableName
        /// is used as the SQL table name and PrimaryKey supplies the key columns. Each parameter is
        /// bound by SourceColumn, so the adapter fills it from the row being written. Throws when
        /// the table has no primary key.
        /// </summary>
        private SqlCeDataAdapter getDataAdapter(DataTable TablaProceso)
        {
            try
            {
                seguimientoError = "inicia la funcion getDataAdapter(SqlConnection conexion, String xmlData)";
                if (conexionBDD == null)
                    conexionBDD = getConection();

                seguimientoError = "despues de descomprimir";
                DataTable dtProceso = TablaProceso;
                seguimientoError = "despues de  dtProceso.ReadXml(sreader)";
                // These commands are created on the write connection. They are later assigned as
                // the adapter's own Insert, Update and Delete commands, so the Transaction set on
                // them near the end reaches the adapter.
                IDbCommand comandoInsercion = new SqlCeCommand("SELECT * FOM " + dtProceso.TableName, (SqlCeConnection)conexionBDD);
                IDbCommand comandoActualizar = new SqlCeCommand("SELECT * FOM " + dtProceso.TableName, (SqlCeConnection)conexionBDD);
                IDbCommand comandoEliminar = new SqlCeCommand("SELECT * FOM " + dtProceso.TableName, (SqlCeConnection)conexionBDD);
                SqlCeDataAdapter da = new SqlCeDataAdapter(comandoInsercion.CommandText, (SqlCeConnection)conexionBDD);

                DataColumn[] dtcClavePrimaria = dtProceso.PrimaryKey;
                seguimientoError = "despues de  obtener las claves primarias";

                if (dtcClavePrimaria != null && dtcClavePrimaria.Length > 0)
                {
                    #region seccion de insercion

                    String columnas = "";
                    String valores = "";
                    String strInsert = "INSERT INTO " + dtProceso.TableName + " (@columnas) VALUES(@valores);";
                    da.InsertCommand = (SqlCeCommand)comandoInsercion;
                    da.InsertCommand.CommandType = CommandType.Text;

                    foreach (DataColumn dcTemp in dtProceso.Columns)
                    {
                        // Auto-increment columns are left out so the database supplies their
                        // values. Key columns that are not auto-increment are inserted.
                        if (!dcTemp.AutoIncrement)
                        {
                            columnas += "[" + dcTemp.ColumnName + "],";
                            valores += "@" + dcTemp.ColumnName + ",";


                            // The SQL type is chosen from the column's .NET type name: Int64 maps
                            // to BigInt, Decimal to Decimal, Int32 to Int and DateTime to
                            // DateTime. Every other type, such as String, Boolean or Double, maps
                            // to NVarChar. The update and delete sections repeat this mapping.
                            // These insert parameters read the Current row version.
                            if (dcTemp.DataType.Name.Equals(TypeCode.Int64.ToString()))
                                da.InsertCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.BigInt, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.Decimal.ToString()))
                                da.InsertCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.Decimal, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.Int32.ToString()))
                                da.InsertCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.Int, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.DateTime.ToString()))
                                da.InsertCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.DateTime, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else
                                da.InsertCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.NVarChar, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                        }
                    }

                    // Drops the trailing comma. Example: for a table GUIA with columns g_cod
                    // (Int32, key), fecha (DateTime) and obs (String), this gives INSERT INTO GUIA
                    // ([g_cod],[fecha],[obs]) VALUES(@g_cod,@fecha,@obs);
                    if (columnas.Length > 0)
                    {
                        columnas = columnas.Substring(0, columnas.Length - 1);
                        valores = valores.Substring(0, valores.Length - 1);
                    }

                    strInsert = strInsert.Replace("@columnas", columnas);
                    strInsert = strInsert.Replace("@valores", valores);
                    da.InsertCommand.CommandText = strInsert;
                    seguimientoError = "despues de asignara parametros a  da.InsertCommand.CommandText = strInsert";
                    #endregion

                    #region seccion de actualizacion

                    String strUpdate = "UPDATE " + dtProceso.TableName + " SET @valores WHERE @condiciones;";
                    String strCondicion = "";
                    columnas = "";
                    da.UpdateCommand = (SqlCeCommand)comandoActualizar;
                    da.UpdateCommand.CommandType = CommandType.Text;

                    foreach (DataColumn dcTemp in dtProceso.Columns)
                    {
                        // The SET list gets every column that is neither auto-increment nor part
                        // of the key, each bound to its Current value.
                        if (!(dcTemp.AutoIncrement || dtcClavePrimaria.Contains(dcTemp)))
                        {
                            columnas += "[" + dcTemp.ColumnName + "]=@" + dcTemp.ColumnName + ",";

                            if (dcTemp.DataType.Name.Equals(TypeCode.Int64.ToString()))
                                da.UpdateCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.BigInt, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.Decimal.ToString()))
                                da.UpdateCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.Decimal, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.Int32.ToString()))
                                da.UpdateCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.Int, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.DateTime.ToString()))
                                da.UpdateCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.DateTime, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                            else
                                da.UpdateCommand.Parameters.Add(new SqlCeParameter("@" + dcTemp.ColumnName, System.Data.SqlDbType.NVarChar, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Current, ""));
                        }
                        else
                        {
                            // Key columns, auto-increment or not, go into WHERE bound to their
                            // Original value. This way a row whose key was edited in memory still
                            // updates the stored row under its old key. Auto-increment columns
                            // outside the key are skipped entirely.
                            if (dtcClavePrimaria.Contains(dcTemp)) // condiciones para el update
                            {
                                strCondicion += "[" + dcTemp.ColumnName + "]=@Original_" + dcTemp.ColumnName + " AND ";

                                if (dcTemp.DataType.Name.Equals(TypeCode.Int64.ToString()))
                                    da.UpdateCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.BigInt, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                                else if (dcTemp.DataType.Name.Equals(TypeCode.Decimal.ToString()))
                                    da.UpdateCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.Decimal, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                                else if (dcTemp.DataType.Name.Equals(TypeCode.Int32.ToString()))
                                    da.UpdateCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.Int, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                                else if (dcTemp.DataType.Name.Equals(TypeCode.DateTime.ToString()))
                                    da.UpdateCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.DateTime, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                                else
                                    da.UpdateCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.NVarChar, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));

                            }
                        }
                    }

                    if (columnas.Length > 0)
                        columnas = columnas.Substring(0, columnas.Length - 1);
                    // Cutting four characters removes "AND " but keeps the space before it.
                    // Continuing the example, this gives UPDATE GUIA SET [fecha]=@fecha,[obs]=@obs
                    // WHERE [g_cod]=@Original_g_cod ;
                    if (strCondicion.Length > 0)
                        strCondicion = strCondicion.Substring(0, strCondicion.Length - 4);

                    strUpdate = strUpdate.Replace("@valores", columnas);
                    strUpdate = strUpdate.Replace("@condiciones", strCondicion);
                    da.UpdateCommand.CommandText = strUpdate;
                    seguimientoError = "despues de asignara parametros a da.UpdateCommand.CommandText = strUpdate";
                    #endregion

                    #region seccion de eliminacion

                    // DELETE matches on key columns only. It uses Original values because a row
                    // marked Deleted has no Current version to read.
                    String strDelete = "DELETE FROM " + dtProceso.TableName + " WHERE @valores;";
                    columnas = "";
                    da.DeleteCommand = (SqlCeCommand)comandoEliminar;
                    da.DeleteCommand.CommandType = CommandType.Text;
                    foreach (DataColumn dcTemp in dtProceso.Columns)
                    {

                        if (dtcClavePrimaria.Contains(dcTemp))
                        {
                            columnas += "[" + dcTemp.ColumnName + "]=@Original_" + dcTemp.ColumnName + " AND ";

                            if (dcTemp.DataType.Name.Equals(TypeCode.Int64.ToString()))
                                da.DeleteCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.BigInt, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.Decimal.ToString()))
                                da.DeleteCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.Decimal, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.Int32.ToString()))
                                da.DeleteCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.Int, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                            else if (dcTemp.DataType.Name.Equals(TypeCode.DateTime.ToString()))
                                da.DeleteCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.DateTime, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));
                            else
                                da.DeleteCommand.Parameters.Add(new SqlCeParameter("@Original_" + dcTemp.ColumnName, System.Data.SqlDbType.NVarChar, 0, ParameterDirection.Input, true, 0, 0, dcTemp.ColumnName, DataRowVersion.Original, ""));

                        }
                    }

                    // Same four-character trim as the update condition. Conditions follow Columns
                    // order, not PrimaryKey order: for a table DET whose columns hold keys a and
                    // then b, this gives DELETE FROM DET WHERE [a]=@Original_a AND [b]=@Original_b
                    // ;
                    if (columnas.Length > 0)
                        columnas = columnas.Substring(0, columnas.Length - 4);

                    strDelete = strDelete.Replace("@valores", columnas);
                    da.DeleteCommand.CommandText = strDelete;
                    seguimientoError = "despues de asignara parametros a da.DeleteCommand.CommandText = strDelete";
                    #endregion


                    // Stored for Grabar, which passes this table to Update.
                    tbl_ProcesoTabla = dtProceso;

                    if (conexionBDD.State == ConnectionState.Closed)
                        conexionBDD.Open();

                    if (Transaccion == null)
                        Transaccion = getTransaccion();

                    // These commands are the adapter's own, so giving them the transaction makes
                    // every INSERT, UPDATE and DELETE part of it, and a rollback undoes them all.
                    comandoInsercion.Transaction = Transaccion;
                    comandoActualizar.Transaction = Transaccion;
                    comandoEliminar.Transaction = Transaccion;

                    seguimientoError = "Antes de retornat el objeto SqlDataAdapter";
                    return da;

                }
                else
                    throw new Exception("LA TABLA NO TIENE CLAVES PRIMARIAS");

            }
            catch (Exception ex)
            {
                // Any failure, including the missing-key case, is rethrown with the last marker
                // reached in front of its message.
                throw new Exception(seguimientoError + "|" + ex.Message);
            }
        }

        /// <summary>
        /// Same steps as CrearTransaccion: create the write connection if needed, open it if it is
        /// not Open, and begin a transaction. It does not store the result in Transaccion.
        /// </summary>
        public IDbTransaction getTransaccion()
        {

            if (conexionBDD == null)
                conexionBDD = getConection();
            if (conexionBDD.State == ConnectionState.Open)
                return conexionBDD.BeginTransaction();
            else
            {
                conexionBDD.Open();
                return conexionBDD.BeginTransaction();
            }

        }

        /// <summary>
        /// Returns a new, unopened connection to the same file, and callers open it. If the
        /// constructor fails, the error is rethrown with the connection string in front of the
        /// message.
        /// </summary>
        private IDbConnection getConection()
        {
            try
            {
                return new SqlCeConnection(CadenaConexion);
            }
            catch (Exception ex)
            {
                throw new Exception(CadenaConexion + "-" + ex.Message);
            }

        }
    }
}
