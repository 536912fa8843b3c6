using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MIROLIX.Flux
{
    /// <summary>
    /// This class works like DataAccess, but the connection string and timeout are settable
    /// properties. Because of that, each call checks the connection string itself.
    /// </summary>
    public class DatabaseAccess : IDatabaseAccess,ICloneable
    {
        /// <summary>
        /// Objeto de Resultado de la ejecucion sobre BD
        /// </summary>
        private FluxResult _fluxResult;

        /// <summary>
        /// Constructor Default de la clase
        /// </summary>
        public DatabaseAccess()
        {
        }

        /// <summary>
        /// Inlining is turned off so that frame 1 is always the calling method. Its name is what
        /// gets stored in each FluxResult.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCurrentMethod()
        {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1);
            return sf.GetMethod().Name;
        }

        /// <summary>
        /// Objeto de Resultado de la ejecucion sobre BD
        /// </summary>
        public FluxResult Result
        {
            get { return _fluxResult; }
            set { _fluxResult = value; }
        }

        /// <summary>
        /// Crea una copia superficial de la instancia actual.
        /// </summary>
        /// <returns>Objeto clonado.</returns>
        public object Clone()
        {
            // This is a shallow copy: the clone shares the current Result object, along with the
            // connection string and timeout values.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Cadena de Conexion a DB
        /// </summary>
        string connectionString;

        /// <summary>
        /// Cadena de Conexion a DB
        /// </summary>
        public string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        /// <summary>
        /// Time Out de Conexion a BD
        /// </summary>
        int timeOut;

        /// <summary>
        /// Time Out de Conexion a BD
        /// </summary>
        public int TimeOut
        {
            get { return timeOut; }
            // This value is used as SqlCommand.CommandTimeout in seconds. The default of 0 means
            // commands wait without a time limit.
            set { timeOut = value; }
        }

        /// <summary>
        /// Metodo para Seleccionar un DataTable a partir de un StoredProcedure
        /// </summary>
        /// <param name="storedProcedureName">Nombre del StoredProcedure en la BD</param>
        /// <param name="paramValues">Lista de Valores que recibe el StoredProcedure en ORDEN de como esta el SotoredProcedure originalmente</param>
        /// <returns>DataTable recibido a partir del StoredProcedure</returns>
        public DataTable SelectDataTable(string storedProcedureName, params object[] paramValues)
        {
            DataTable dt = null;
            try
            {
                // The check happens inside the try block, so a missing connection string is
                // reported through Result and a null return, not thrown to the caller.
                if (connectionString == null || connectionString == String.Empty) throw new Exception("ConnectionString no especificado.");

                SqlDataReader reader = null;
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    if (conn.State == ConnectionState.Open)
                    {
                        using (SqlCommand cmd = new SqlCommand(storedProcedureName, conn))
                        {
                            cmd.CommandTimeout = timeOut;
                            cmd.CommandType = CommandType.StoredProcedure;
                            // When no values are passed, the parameter lookup is skipped and the
                            // procedure runs with its own defaults.
                            if (paramValues != null && paramValues.Length > 0)
                            {
                                // This lookup shares the open connection and sets Result itself.
                                // The Result assignments later in this method overwrite it.
                                List<SqlParameter> paramList = GetParametersFromStoredProcedure(storedProcedureName, conn);

                                // Values are matched to parameters by position. Extra values are
                                // ignored, and missing trailing values are sent as NULL. For
                                // example, 1 value against a 2-parameter procedure sends the
                                // second parameter as NULL.
                                for (int i = 0; i < paramList.Count; i++)
                                {
                                    // A null value is replaced with DBNull so the parameter is
                                    // still sent to the server.
                                    if (paramValues.Length > i) paramList[i].Value = paramValues[i] ?? DBNull.Value;
                                    else paramList[i].Value = DBNull.Value;
                                }

                                cmd.Parameters.AddRange(paramList.ToArray());
                            }

                            reader = cmd.ExecuteReader();

                            dt = new DataTable();
                            // Load reads every row before the reader is closed, so the table stays
                            // usable after the connection is disposed.
                            dt.Load(reader);

                            reader.Close();

                            this.Result = new FluxResult(GetCurrentMethod());

                        }
                    }
                    else
                    {
                        throw new Exception("La conexión no fue abierta.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is stored in Result and turned into a null return, so callers have
                // to check Result.
                this.Result = new FluxResult(GetCurrentMethod(), ex);
                return null;
            }
            return dt;
        }

        /// <summary>
        /// Metodo para Seleccionar un DataSet a partir de un StoredProcedure
        /// </summary>
        /// <param name="storedProcedureName">Nombre del StoredProcedure en la BD</param>
        /// <param name="paramValues">Lista de Valores que recibe el StoredProcedure en ORDEN de como esta el SotoredProcedure originalmente</param>
        /// <returns>DataSet recibido a partir del StoredProcedure</returns>
        public DataSet SelectDataSet(string storedProcedureName, params object[] paramValues)
        {
            DataSet ds = null;
            try
            {
                if (connectionString == null || connectionString == String.Empty) throw new Exception("ConnectionString no especificado.");

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    if (conn.State == ConnectionState.Open)
                    {
                        using (SqlCommand cmd = new SqlCommand(storedProcedureName, conn))
                        {
                            cmd.CommandTimeout = timeOut;
                            cmd.CommandType = CommandType.StoredProcedure;
                            if (paramValues != null && paramValues.Length > 0)
                            {
                                List<SqlParameter> paramList = GetParametersFromStoredProcedure(storedProcedureName, conn);

                                for (int i = 0; i < paramList.Count; i++)
                                {
                                    if (paramValues.Length > i) paramList[i].Value = paramValues[i] ?? DBNull.Value;
                                    else paramList[i].Value = DBNull.Value;
                                }
                                cmd.Parameters.AddRange(paramList.ToArray());
                            }

                            // The adapter fills one DataTable per result set, in the order the
                            // procedure returns them.
                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                            {
                                ds = new DataSet();
                                // The connection is already open, so Fill leaves it open; the
                                // using block closes it.
                                da.Fill(ds);

                                this.Result = new FluxResult(GetCurrentMethod());
                            }

                        }

                    }
                    else
                    {
                        throw new Exception("La conexión no fue abierta.");
                    }
                }
            }
            catch (Exception ex)
            {
                this.Result = new FluxResult(GetCurrentMethod(), ex);
                return null;
            }
            return ds;
        }

        /// <summary>
        /// Ejecuta un StoredProcedure pasado como parametro
        /// </summary>
        /// <param name="storedProcedureName">Nombre del StoredProcedure en la BD</param>
        /// <param name="paramValues">Lista de Valores que recibe el StoredProcedure en ORDEN de como esta el SotoredProcedure originalmente</param>
        /// <returns>Primera columna de la primera fila del resultado</returns>
        public object ExecuteCommand(string storedProcedureName, params object[] paramValues)
        {
            object result = null;
            try
            {
                if (connectionString == null || connectionString == String.Empty) throw new Exception("ConnectionString no especificado.");

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    if (conn.State == ConnectionState.Open)
                    {
                        using (SqlCommand cmd = new SqlCommand(storedProcedureName, conn))
                        {
                            cmd.CommandTimeout = timeOut;
                            cmd.CommandType = CommandType.StoredProcedure;
                            if (paramValues != null && paramValues.Length > 0)
                            {
                                List<SqlParameter> paramList = GetParametersFromStoredProcedure(storedProcedureName, conn);

                                for (int i = 0; i < paramList.Count; i++)
                                {
                                    if (paramValues.Length > i) paramList[i].Value = paramValues[i] ?? DBNull.Value;
                                    else paramList[i].Value = DBNull.Value;
                                }
                                cmd.Parameters.AddRange(paramList.ToArray());
                            }

                            // ExecuteScalar returns null when there are no rows and DBNull for a
                            // database NULL in the first cell.
                            result = cmd.ExecuteScalar();

                            this.Result = new FluxResult(GetCurrentMethod());
                        }

                    }
                    else
                    {
                        throw new Exception("La conexión no fue abierta.");
                    }
                }
            }
            catch (Exception ex)
            {
                this.Result = new FluxResult(GetCurrentMethod(), ex);
                // A null return here has the same meaning as an empty result, so only Result
                // distinguishes them.
                return null;
            }
            return result;
        }

        /// <summary>
        /// Obtiene los parametros que recibe un StoredProcedure en particular
        /// </summary>
        /// <param name="storeProcedureName">Nombre del StoredProcedure a analizar</param>
        /// <param name="conn">Objeto SqlConnection para realizar operacion contra la BD</param>
        /// <returns>Lista de Parametros</returns>
        private List<SqlParameter> GetParametersFromStoredProcedure(string storeProcedureName, SqlConnection conn)
        {
            List<SqlParameter> sqlParameters = null;
            SqlParameter sqlParameter = null;

            try
            {
                SqlDataReader reader = null;
                if (conn.State == ConnectionState.Open)
                {
                    // Ordering by ORDINAL_POSITION gives the declaration order that positional
                    // value matching depends on. Names come back with their leading "@".
                    using (SqlCommand cmd = new SqlCommand("SELECT PARAMETER_NAME, DATA_TYPE FROM information_schema.parameters " +
                                                            "WHERE SPECIFIC_NAME=@specificName ORDER BY ORDINAL_POSITION;", conn))
                    {
                        cmd.CommandTimeout = timeOut;
                        cmd.CommandType = CommandType.Text;
                        // 128 characters matches the length of SQL Server object names. A null
                        // procedure name is sent as an empty string.
                        cmd.Parameters.Add("@specificName", SqlDbType.NVarChar, 128).Value = (object)storeProcedureName ?? String.Empty;


                        reader = cmd.ExecuteReader();

                        if (reader != null)
                        {
                            sqlParameters = new List<SqlParameter>();

                            while (reader.Read())
                            {
                                // The server type name is parsed into SqlDbType without regard to
                                // case; the names that SqlDbType calls otherwise (numeric,
                                // sql_variant, table type) are mapped first.
                                string dataType = reader[1].ToString() == "numeric" ? "Decimal" : reader[1].ToString() == "sql_variant" ? "Variant" : reader[1].ToString() == "table type" ? "Structured" : reader[1].ToString();
                                sqlParameter = new SqlParameter(reader[0].ToString(), (SqlDbType)Enum.Parse(typeof(SqlDbType), dataType, true));
                                sqlParameter.IsNullable = true;
                                // Every parameter starts as DBNull, so slots the caller does not
                                // fill are still sent explicitly as NULL.
                                sqlParameter.Value = DBNull.Value;
                                sqlParameters.Add(sqlParameter);
                            }
                        }
                        else
                        {
                            this.Result = new FluxResult(GetCurrentMethod(), new Exception("Get parameters return null DataReader"));
                            return null;
                        }
                        

                        reader.Close();
                        this.Result = new FluxResult(GetCurrentMethod());
                    }
                }
                else
                {
                    throw new Exception("La conexión no fue abierta.");
                }
            }
            catch (Exception ex)
            {
                // The lookup error is recorded in Result and rethrown, so the calling data method
                // reports it.
                this.Result = new FluxResult(GetCurrentMethod(), ex);
                throw;
            }

            return sqlParameters;

        }

    }
}
