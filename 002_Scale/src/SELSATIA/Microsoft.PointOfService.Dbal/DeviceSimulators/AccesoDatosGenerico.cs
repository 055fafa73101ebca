using System.Data;
using MySqlConnector;

namespace Microsoft.PointOfService.DeviceSimulators
{
    /// <summary>
    /// Acceso a la base de datos MySQL donde la balanza deja su ultimo peso estable.
    /// </summary>
    public static class AccesoDatosGenerico
    {
        private static MySqlConnectionStringBuilder cadenaConexion;

        public static MySqlConnectionStringBuilder CadenaConexion
        {
            set { cadenaConexion = value; }
        }

        /// <summary>
        /// Conexion abierta a la base de datos indicada (sin base de datos si es null); null si no se puede conectar.
        /// </summary>
        public static IDbConnection CreateConnection(string baseDatos)
        {
            MySqlConnectionStringBuilder cc = new MySqlConnectionStringBuilder(cadenaConexion.ConnectionString);
            if (baseDatos != null)
                cc.Database = baseDatos;
            MySqlConnection conexion = new MySqlConnection(cc.ConnectionString);
            try
            {
                conexion.Open();
                return conexion;
            }
            catch (MySqlException)
            {
                conexion.Dispose();
                return null;
            }
        }

        public static int EjecutaNonQuery(IDbConnection conexion, string consulta)
        {
            using (IDbCommand comando = conexion.CreateCommand())
            {
                comando.CommandText = consulta;
                return comando.ExecuteNonQuery();
            }
        }

        public static IDbConnection Connection { get; set; }
    }
}
