/*
 * Contract for database access through stored procedure names and variable parameter values,
 * returning a DataTable, a DataSet or an object, with a connection string, a timeout and a Result.
 */
using System.Data;
using MIROLIX.Flux.Result;

namespace MIROLIX.Flux
{
    public interface IDatabaseAccess
    {
        // VALUE EMBEDDED
        FluxResult Result { get; set; }

        // FUNCTIONS
        string GetCurrentMethod();

        // PROPERTIES
        string ConnectionString { get; set; }
        int TimeOut { get; set; }

        /// <summary>
        /// Returns object, so callers must cast the copy.
        /// </summary>
        object Clone();

        DataTable SelectDataTable(string storedProcedureName, params object[] paramValues);

        DataSet SelectDataSet(string storedProcedureName, params object[] paramValues);

        object ExecuteCommand(string storedProcedureName, params object[] paramValues);
    }
}
