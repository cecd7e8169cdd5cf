/*
 * Holds the application folder path for the whole process; ConexionSql finds its database file
 * there.
 */
using System.Data.SqlServerCe;

namespace QuavoTia
{
    class DataGeneric
    {
        private static string rutaAplicacion;

        public static string RutaAplicacion
        {
            get { return DataGeneric.rutaAplicacion; }
            set { DataGeneric.rutaAplicacion = value; }
        }
    }
}
