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
    /// Connection string and timeout are fixed at construction. Each call opens its own connection
    /// and records success or failure in Result instead of throwing.
    /// </summary>
    public  class DataAccess
    {

        /// <summary>
        /// Objeto de Resultado de la ejecucion sobre BD
        /// </summary>
        private FluxResult _fluxResult;

        /// <summary>
        /// Objeto de Resultado de la ejecucion sobre BD
        /// </summary>
        public FluxResult Result
        {
            // Result only describes the most recent call made on this instance.
            get { return _fluxResult; }
            set { _fluxResult = value; }
        }

        /// <summary>
        /// Cadena de Conexion a DB
        /// </summary>
        string connectionString;

        /// <summary>
        /// Time Out de Conexion a BD
        /// </summary>
        int timeOut;

        /// <summary>
        /// Creates a new instance of the DataAccess class using the given connection string.
        /// </summary>
        /// <param name="connectionStringToUse">Cadena de conexion a usar en la transaccion</param>
        /// <param name="timeOutConnection">Limite de tiempo de espera en la conexion antes de abortar la consulta.</param>
        public DataAccess(string connectionStringToUse, int timeOutConnection = 0)
        {
            connectionString = connectionStringToUse;
            // The constructor fails fast on a missing connection string, so the data methods do
            // not check it again. The check runs after the field is assigned, but the exception
            // means the instance is never returned.
            if (connectionStringToUse == null || connectionStringToUse == String.Empty) throw new Exception("ConnectionStringToUse no especificado.");
            // This value becomes SqlCommand.CommandTimeout in seconds. With the default of 0,
            // commands wait without a time limit.
            timeOut = timeOutConnection;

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
            // This returns only the method name, without class or parameters, so the DataTable,
            // DataSet and scalar calls are told apart by name.
            return sf.GetMethod().Name;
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
                                // The parameter lookup uses the same open connection and sets
                                // Result itself. The Result assignments below overwrite it, so
                                // Result ends up describing this outer call.
                                List<SqlParameter> paramList = GetParametersFromStoredProcedure(storedProcedureName, conn);

                                // Values are matched to parameters by position, not by name. Extra
                                // values beyond the parameter count are ignored, and missing
                                // trailing values become DBNull. For example, 2 values against a
                                // 3-parameter procedure send the third parameter as NULL.
                                for (int i = 0; i < paramList.Count; i++)
                                {
                                     // A null value is replaced with DBNull, because ADO.NET does
                                     // not send a parameter whose Value is null.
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

                            // Success is recorded only after the data has been fully read. Any
                            // exception before this point goes to the catch below.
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
                // Every failure, including connection, lookup and execution errors, is recorded
                // here, and the method returns null. Callers have to check Result to tell a
                // failure from an empty result.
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

                            // The adapter fills one DataTable per result set that the procedure
                            // returns, in the order they are returned.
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

                            // ExecuteScalar returns the first column of the first row, or null
                            // when there are no rows. A database NULL comes back as DBNull.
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
                // A null return here has the same meaning as a procedure that produced no rows, so
                // Result is the only way to tell them apart.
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
                    // Parameters are listed in ORDINAL_POSITION order, which is the positional
                    // order the callers rely on when assigning values. PARAMETER_NAME includes the
                    // leading "@".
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
                                // The server type name (for example "varchar" or "int") is parsed
                                // into SqlDbType without regard to case; the names that SqlDbType
                                // calls otherwise (numeric, sql_variant, table type) are mapped first.
                                string dataType = reader[1].ToString() == "numeric" ? "Decimal" : reader[1].ToString() == "sql_variant" ? "Variant" : reader[1].ToString() == "table type" ? "Structured" : reader[1].ToString();
                                sqlParameter = new SqlParameter(reader[0].ToString(), (SqlDbType)Enum.Parse(typeof(SqlDbType), dataType, true));
                                // Every parameter starts as DBNull, so an unfilled slot is still
                                // sent explicitly as NULL.
                                sqlParameter.IsNullable = true;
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
                // On failure this overwrites Result with the lookup error and rethrows it, so the
                // calling data method reports that error.
                this.Result = new FluxResult(GetCurrentMethod(), ex);
                throw;
            }

            return sqlParameters;
        }
    }
}
