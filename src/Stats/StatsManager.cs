/*
 * Sends worker and thread statistics to a database through IDatabaseAccess stored procedures, to
 * JSON or XML files in the application base directory, or to both, as chosen by
 * WorkerStatsReportMode and StorageDataType. InformThreadStats and InformWorkerStats pick the
 * targets by mode and hand database work to ReportThreadToDataBase and ReportWorkerToDataBase.
 * Each of those sends one summary command and, unless a WithoutDetails mode is used, one detail
 * command per statistic key. The public methods catch exceptions into Result, named by
 * GetCurrentMethod, and after database work they copy databaseAccess.Result into it, so callers
 * read Result after every call.
 */
using Newtonsoft.Json;
using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;


namespace MIROLIX.Flux.Stats
{
    /// <summary>
    /// Use for management statistics of execution of threads or workers
    /// </summary>
    public class StatsManager
    {
        #region Variables

        /// <summary>
        /// Outcome of the latest Inform call. It is not cleared when a call starts, so a File-mode
        /// call that succeeds leaves the value from the previous call in place.
        /// </summary>
        private FluxResult _fluxResult;
        /// <summary>
        /// Command executor given to the constructor; its own Result is read right after each
        /// database report and becomes this class's Result.
        /// </summary>
        private IDatabaseAccess databaseAccess;

        #endregion Variables

        #region Properties

        public FluxResult Result
        {
            get { return this._fluxResult; }
            set { this._fluxResult = value; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbAccess">Database Access interaz for connect to database</param>
        public StatsManager(IDatabaseAccess dbAccess)
        {
            // Stored as given. If it is null, any database mode ends in an exception that the
            // public methods catch into Result.
            this.databaseAccess = dbAccess;
        }

        #endregion Constructors

        #region Methods

        #region Protected / Private

        /// <summary>
        /// NoInlining keeps this method in a stack frame of its own, so the frame read below
        /// belongs to its caller and not to a method merged into it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCurrentMethod()
        {
            StackTrace st = new StackTrace();
            // Frame 0 is this method and frame 1 its caller: called from the catch in
            // InformThreadStats the name returned is "InformThreadStats", from the detail loop it
            // is "ReportThreadToDataBase".
            StackFrame sf = st.GetFrame(1);

            return sf.GetMethod().Name;
        }

        /// <summary>
        /// For each key of totsThread it serializes that key's statistics, sends
        /// spflux_threadstats_inform with the key, 25 fixed statistics, the storage type name and
        /// the serialized text, then, in detail modes, one spflux_threadstatsdetail_inform per
        /// statistic. A missing statistic goes as DBNull, so an inner dictionary without "Count"
        /// still sends a full argument list. The summary command has no local catch, so its failure
        /// ends the loop and leaves later keys unreported.
        /// </summary>
        private void ReportThreadToDataBase(WorkerStatsReportMode reportMode, string workerName, int instanceNumber,
                                            Dictionary<string, Dictionary<string, object>> totsThread,
                                            StorageDataType storageDataType)
        {
            string totStatsJson = null;
            string totStatsXML = null;

            foreach (var keyValuePair in totsThread)
            {
                // Cleared for every key so that a format that was not requested is sent as null.
                totStatsJson = null;
                totStatsXML = null;

                // Check if stats data is gonna to be stored as JSON and build the totStatsJson field
                if (storageDataType.ToString().Contains(StorageDataType.json.ToString()))
                {
                    // The test is on the enum value's name, so a value whose name contains both
                    // json and xml fills both fields, and a name containing neither sends both as
                    // null.
                    totStatsJson = Core.SerializeObjectToJSON(keyValuePair.Value);
                }

                // Check if stats data is gonna to be stored as XML and build the totStatsXML field
                if (storageDataType.ToString().Contains(StorageDataType.xml.ToString()))
                {
                    // The XML is rooted at a Flux element; both strings are passed as the last
                    // arguments of the summary command below.
                    totStatsXML = Core.SerializeObjectToXML(keyValuePair.Value, rootNode: "Flux");
                }

                // Add data to the spflux.ThreadStats (Inform ThreadStats to Database returning the Messages of stats storaged at Database)
                // -----------------------------------------------
                databaseAccess.ExecuteCommand("spflux_threadstats_inform",
                    keyValuePair.Key,
                    keyValuePair.Value.ContainsKey("AddMessage_Health") ? keyValuePair.Value["AddMessage_Health"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("DeleteMessage_Health") ? keyValuePair.Value["DeleteMessage_Health"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("GetMessage_Health") ? keyValuePair.Value["GetMessage_Health"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndAction_Health") ? keyValuePair.Value["EndAction_Health"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndExecution_Health") ? keyValuePair.Value["EndExecution_Health"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("AddMessage_HealthLast10") ? keyValuePair.Value["AddMessage_HealthLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("DeleteMessage_HealthLast10") ? keyValuePair.Value["DeleteMessage_HealthLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("GetMessage_HealthLast10") ? keyValuePair.Value["GetMessage_HealthLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndAction_HealthLast10") ? keyValuePair.Value["EndAction_HealthLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndExecution_HealthLast10") ? keyValuePair.Value["EndExecution_HealthLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("AddMessage_AvgTime") ? keyValuePair.Value["AddMessage_AvgTime"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("DeleteMessage_AvgTime") ? keyValuePair.Value["DeleteMessage_AvgTime"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("GetMessage_AvgTime") ? keyValuePair.Value["GetMessage_AvgTime"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndAction_AvgTime") ? keyValuePair.Value["EndAction_AvgTime"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndExecution_AvgTime") ? keyValuePair.Value["EndExecution_AvgTime"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("AddMessage_AvgTimeLast10") ? keyValuePair.Value["AddMessage_AvgTimeLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("DeleteMessage_AvgTimeLast10") ? keyValuePair.Value["DeleteMessage_AvgTimeLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("GetMessage_AvgTimeLast10") ? keyValuePair.Value["GetMessage_AvgTimeLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndAction_AvgTimeLast10") ? keyValuePair.Value["EndAction_AvgTimeLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("EndExecution_AvgTimeLast10") ? keyValuePair.Value["EndExecution_AvgTimeLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("Health") ? keyValuePair.Value["Health"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("HealthLast10") ? keyValuePair.Value["HealthLast10"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("Count") ? keyValuePair.Value["Count"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("CountErrors") ? keyValuePair.Value["CountErrors"] : DBNull.Value,
                    keyValuePair.Value.ContainsKey("CountErrorsLast10") ? keyValuePair.Value["CountErrorsLast10"] : DBNull.Value,
                    storageDataType.ToString(),
                    totStatsJson,
                    totStatsXML);

                // If not Mode Without Details, Add data to the spflux.ThreadStatsDetail
                // ---------------------------------------------------
                if (reportMode != WorkerStatsReportMode.DatabaseWithoutDetails &&
                     reportMode != WorkerStatsReportMode.DatabaseWithoutDetailsOrFile)
                {
                    // Database Reporting Mode --------------------------------------------
                    foreach (var dicTotsThreadDetail in keyValuePair.Value)
                    {
                        // Each detail row has its own try, so one failing statistic does not stop
                        // the rest. Any Result recorded here is replaced once the public caller
                        // copies databaseAccess.Result.
                        try
                        {
                            // Add data to the spflux.ThreadStatsDetail
                            // -----------------------------------------------
                            databaseAccess.ExecuteCommand("spflux_threadstatsdetail_inform",
                                keyValuePair.Key,
                                dicTotsThreadDetail.Key,
                                dicTotsThreadDetail.Value);
                        }
                        catch (Exception ex)
                        {
                            // Each catch replaces Result, so only the last failure in the loop
                            // remains.
                            this.Result = new FluxResult(this.GetCurrentMethod(), ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as ReportThreadToDataBase for one worker's flat dictionary:
        /// spflux_workerstats_inform takes worker name, instance number, server name and solution
        /// name ahead of the same 25 statistics, the storage type name and the serialized text.
        /// Each spflux_workerstatsdetail_inform carries those four identifiers with one key and its
        /// value. Detail commands have no local catch here, so the first failure ends the method
        /// and the exception reaches the public caller.
        /// </summary>
        private void ReportWorkerToDataBase(WorkerStatsReportMode reportMode, string workerName, int instanceNumber, string serverName, string solutionName,
                                            Dictionary<string, object> totsWorker,
                                            StorageDataType storageDataType)
        {
            // Declare variables
            string totStatsJson = null;
            string totStatsXML = null;

            // Check if stats data is gonna to be stored as JSON and build the totStatsJson field
            if (storageDataType.ToString().Contains(StorageDataType.json.ToString()))
            {
                // The whole worker dictionary is serialized as one object.
                totStatsJson = Core.SerializeObjectToJSON(totsWorker);
            }
            
            // Check if stats data is gonna to be stored as XML and build the totStatsXML field
            if (storageDataType.ToString().Contains(StorageDataType.xml.ToString()))
            {
                // Same Flux root element as the thread payload.
                totStatsXML = Core.SerializeObjectToXML(totsWorker, rootNode: "Flux");
            }

            // Add data to the spflux.WorkerStats (Inform WorkerStats to Database returning the Messages of stats storaged at Database)
            // -----------------------------------------------
            databaseAccess.ExecuteCommand("spflux_workerstats_inform",
                workerName,
                instanceNumber,
                serverName,
                solutionName,
                totsWorker.ContainsKey("AddMessage_Health") ? totsWorker["AddMessage_Health"] : DBNull.Value,
                totsWorker.ContainsKey("DeleteMessage_Health") ? totsWorker["DeleteMessage_Health"] : DBNull.Value,
                totsWorker.ContainsKey("GetMessage_Health") ? totsWorker["GetMessage_Health"] : DBNull.Value,
                totsWorker.ContainsKey("EndAction_Health") ? totsWorker["EndAction_Health"] : DBNull.Value,
                totsWorker.ContainsKey("EndExecution_Health") ? totsWorker["EndExecution_Health"] : DBNull.Value,
                totsWorker.ContainsKey("AddMessage_HealthLast10") ? totsWorker["AddMessage_HealthLast10"] : DBNull.Value,
                totsWorker.ContainsKey("DeleteMessage_HealthLast10") ? totsWorker["DeleteMessage_HealthLast10"] : DBNull.Value,
                totsWorker.ContainsKey("GetMessage_HealthLast10") ? totsWorker["GetMessage_HealthLast10"] : DBNull.Value,
                totsWorker.ContainsKey("EndAction_HealthLast10") ? totsWorker["EndAction_HealthLast10"] : DBNull.Value,
                totsWorker.ContainsKey("EndExecution_HealthLast10") ? totsWorker["EndExecution_HealthLast10"] : DBNull.Value,
                totsWorker.ContainsKey("AddMessage_AvgTime") ? totsWorker["AddMessage_AvgTime"] : DBNull.Value,
                totsWorker.ContainsKey("DeleteMessage_AvgTime") ? totsWorker["DeleteMessage_AvgTime"] : DBNull.Value,
                totsWorker.ContainsKey("GetMessage_AvgTime") ? totsWorker["GetMessage_AvgTime"] : DBNull.Value,
                totsWorker.ContainsKey("EndAction_AvgTime") ? totsWorker["EndAction_AvgTime"] : DBNull.Value,
                totsWorker.ContainsKey("EndExecution_AvgTime") ? totsWorker["EndExecution_AvgTime"] : DBNull.Value,
                totsWorker.ContainsKey("AddMessage_AvgTimeLast10") ? totsWorker["AddMessage_AvgTimeLast10"] : DBNull.Value,
                totsWorker.ContainsKey("DeleteMessage_AvgTimeLast10") ? totsWorker["DeleteMessage_AvgTimeLast10"] : DBNull.Value,
                totsWorker.ContainsKey("GetMessage_AvgTimeLast10") ? totsWorker["GetMessage_AvgTimeLast10"] : DBNull.Value,
                totsWorker.ContainsKey("EndAction_AvgTimeLast10") ? totsWorker["EndAction_AvgTimeLast10"] : DBNull.Value,
                totsWorker.ContainsKey("EndExecution_AvgTimeLast10") ? totsWorker["EndExecution_AvgTimeLast10"] : DBNull.Value,
                totsWorker.ContainsKey("Health") ? totsWorker["Health"] : DBNull.Value,
                totsWorker.ContainsKey("HealthLast10") ? totsWorker["HealthLast10"] : DBNull.Value,
                totsWorker.ContainsKey("Count") ? totsWorker["Count"] : DBNull.Value,
                totsWorker.ContainsKey("CountErrors") ? totsWorker["CountErrors"] : DBNull.Value,
                totsWorker.ContainsKey("CountErrorsLast10") ? totsWorker["CountErrorsLast10"] : DBNull.Value,
                storageDataType.ToString(),
                totStatsJson,
                totStatsXML);

            // If not Mode Without Details, Add data to the spflux.WorkerStatsDetail
            // ---------------------------------------------------
            if (reportMode != WorkerStatsReportMode.DatabaseWithoutDetails &&
                reportMode != WorkerStatsReportMode.DatabaseWithoutDetailsOrFile)
            {
                // Database Reporting Mode --------------------------------------------
                foreach (var dicTotsDetail in totsWorker)
                {
                    // Add data to the spflux.WorkerStatsDetail
                    // -----------------------------------------------
                    databaseAccess.ExecuteCommand("spflux_workerstatsdetail_inform",
                        workerName,
                        instanceNumber,
                        serverName,
                        solutionName,
                        dicTotsDetail.Key,
                        dicTotsDetail.Value);
                }
            }
        }

        #endregion Protected / Private

        #region Public

        /// <summary>
        /// Method for Informing Thread Stats to configured reporting media
        /// </summary>
        /// <param name="totsThread">Thread stats information to report</param>
        public void InformThreadStats(WorkerStatsReportMode reportMode, string workerName, int instanceNumber, 
                                    Dictionary<string, Dictionary<string, object>> totsThread, 
                                    StorageDataType storageDataType)
        {
            // Modes are tested one by one: Database and DatabaseWithoutDetails report only to the
            // database, File writes only files, DatabaseOrFile and DatabaseWithoutDetailsOrFile do
            // both, and any other mode does nothing. An exception that escapes a branch lands in
            // the catch at the end and is stored in Result.
            try
            {
                // Database Reporting Mode --------------------------------------------
                if (reportMode == WorkerStatsReportMode.Database || reportMode == WorkerStatsReportMode.DatabaseWithoutDetails)
                {
                    // A summary-command failure inside this call skips the copy on the next line,
                    // so Result then holds that exception instead of databaseAccess.Result.
                    this.ReportThreadToDataBase(reportMode, workerName, instanceNumber, totsThread, storageDataType);

                    // Verify if the method to report return any error, in this case return all result to caller
                    this._fluxResult = this.databaseAccess.Result;
                }

                // File Reporting Mode --------------------------------------------
                if (reportMode == WorkerStatsReportMode.File)
                {
                    // Get the pattern to invoke the file
                    string curDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // The path is the base directory plus
                    // {workerName}_{instanceNumber}_{format}_wts.rflx2; for worker W, instance 2
                    // and JSON the name is W_2_json_wts.rflx2.
                    string wtsFilePath = null;

                    // Check if stats data is gonna to be stored as JSON
                    if (storageDataType.ToString().IndexOf(StorageDataType.json.ToString()) > -1)
                    {

                        wtsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wts.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.json.ToString());

                        // With append set to false each call overwrites the file, which therefore
                        // holds only the latest snapshot, written as UTF-8.
                        using (StreamWriter outputFile = new StreamWriter(wtsFilePath, false, Encoding.UTF8))
                        {
                            // The file is truncated as soon as the writer opens, so a failure
                            // during serialization leaves an empty file rather than the previous
                            // snapshot.
                            try
                            {
                                // The whole totsThread dictionary goes into one file, not one file
                                // per thread.
                                outputFile.Write(Core.SerializeObjectToJSON(totsThread));
                            }
                            catch (Exception ex)
                            {
                                // Rethrown to the outer catch, which stores it in Result; the XML
                                // write below is then skipped.
                                throw ex;
                            }
                            finally
                            {
                                // Close runs before the exception leaves, so the file handle is
                                // released; the using block disposes the writer again afterwards,
                                // which StreamWriter allows.
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }

                    // Check if stats data is gonna to be stored as XML
                    if (storageDataType.ToString().IndexOf(StorageDataType.xml.ToString()) > -1)
                    {
                        // Only the format part of the name changes, so JSON and XML snapshots sit
                        // side by side when both formats are chosen.
                        wtsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wts.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.xml.ToString());

                        using (StreamWriter outputFile = new StreamWriter(wtsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                // The file uses the same Flux root element as the database
                                // payload.
                                outputFile.Write(Core.SerializeObjectToXML(totsThread, rootNode: "Flux"));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }
                }

                // Database Or File Reporting Mode --------------------------------------------
                if (reportMode == WorkerStatsReportMode.DatabaseOrFile || reportMode == WorkerStatsReportMode.DatabaseWithoutDetailsOrFile)
                {
                    // The database step has its own try so that its failure is recorded and the
                    // files below are still written.
                    try
                    {
                        // The combined mode is passed through, so the detail check inside treats
                        // DatabaseWithoutDetailsOrFile like DatabaseWithoutDetails.
                        this.ReportThreadToDataBase(reportMode, workerName, instanceNumber, totsThread, storageDataType);

                        // Verify if the method to report return any error, in this case return all result to caller
                        this._fluxResult = this.databaseAccess.Result;
                    }
                    catch (Exception ex)
                    {
                        // If a file write fails later, the outer catch replaces this Result.
                        this.Result = new FluxResult(this.GetCurrentMethod(), ex);
                    }

                    // Get the pattern to invoke the file
                    string curDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string wtsFilePath = null;

                    // Check if stats data is gonna to be stored as JSON
                    if (storageDataType.ToString().IndexOf(StorageDataType.json.ToString()) > -1)
                    {

                        // Same path as in File mode, so switching between these modes keeps
                        // writing to the same file.
                        wtsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wts.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.json.ToString());

                        // Written whether or not the database step above succeeded.
                        using (StreamWriter outputFile = new StreamWriter(wtsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                outputFile.Write(Core.SerializeObjectToJSON(totsThread));
                            }
                            catch (Exception ex)
                            {
                                // This rethrow also discards any Result recorded by the database
                                // step, since the outer catch overwrites it.
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }

                    // Check if stats data is gonna to be stored as XML
                    if (storageDataType.ToString().IndexOf(StorageDataType.xml.ToString()) > -1)
                    {
                        // For worker W, instance 2 the name is W_2_xml_wts.rflx2.
                        wtsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wts.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.xml.ToString());

                        using (StreamWriter outputFile = new StreamWriter(wtsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                outputFile.Write(Core.SerializeObjectToXML(totsThread, rootNode: "Flux"));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from file writing, or from the Database-mode branch, end here and are
                // recorded under the name InformThreadStats.
                this.Result = new FluxResult(this.GetCurrentMethod(), ex);
            }
        }



        /// <summary>
        /// Mirrors InformThreadStats for a single worker's statistics. File names end in _wws
        /// instead of _wts, so worker and thread snapshots of the same worker and instance never
        /// share a file. serverName and solutionName reach only the database, not the file name.
        /// </summary>
        public void InformWorkerStats(WorkerStatsReportMode reportMode, string workerName, int instanceNumber, string serverName, string solutionName,
                                    Dictionary<string, object> totsWorker, StorageDataType storageDataType)
        {
            // Result is set only by branches that touch the database or that fail.
            try
            {
                // Database Reporting Mode --------------------------------------------
                if (reportMode == WorkerStatsReportMode.Database || reportMode == WorkerStatsReportMode.DatabaseWithoutDetails)
                {
                    // ReportWorkerToDataBase has no per-row catch, so any failing summary or
                    // detail command skips the copy below and lands in the outer catch.
                    this.ReportWorkerToDataBase(reportMode, workerName, instanceNumber, serverName, solutionName, totsWorker, storageDataType);

                    // Verify if the method to report return any error, in this case return all result to caller
                    this._fluxResult = this.databaseAccess.Result;
                }

                // File Reporting Mode --------------------------------------------
                if (reportMode == WorkerStatsReportMode.File)
                {
                    // Get the pattern to invoke the file
                    string curDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string wwsFilePath = null;

                    // Check if stats data is gonna to be stored as JSON
                    if (storageDataType.ToString().IndexOf(StorageDataType.json.ToString()) > -1)
                    {

                        // For worker W, instance 2 and JSON the name is W_2_json_wws.rflx2.
                        wwsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wws.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.json.ToString());

                        // Overwrites any earlier worker snapshot with the same name.
                        using (StreamWriter outputFile = new StreamWriter(wwsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                // The worker dictionary is written whole, matching the payload
                                // sent to the database.
                                outputFile.Write(Core.SerializeObjectToJSON(totsWorker));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }

                    // Check if stats data is gonna to be stored as XML
                    if (storageDataType.ToString().IndexOf(StorageDataType.xml.ToString()) > -1)
                    {
                        // For worker W, instance 2 the name is W_2_xml_wws.rflx2.
                        wwsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wws.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.xml.ToString());

                        using (StreamWriter outputFile = new StreamWriter(wwsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                outputFile.Write(Core.SerializeObjectToXML(totsWorker, rootNode: "Flux"));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }
                }

                // Database Or File Reporting Mode --------------------------------------------
                if (reportMode == WorkerStatsReportMode.DatabaseOrFile || reportMode == WorkerStatsReportMode.DatabaseWithoutDetailsOrFile)
                {
                    try
                    {
                        // Here a failing detail command is caught locally, unlike in Database
                        // mode, and the worker files are written anyway.
                        this.ReportWorkerToDataBase(reportMode, workerName, instanceNumber, serverName, solutionName, totsWorker, storageDataType);

                        // Verify if the method to report return any error, in this case return all result to caller
                        this._fluxResult = this.databaseAccess.Result;
                    }
                    catch (Exception ex)
                    {
                        // Recorded under the name InformWorkerStats; the files below are still
                        // written.
                        this.Result = new FluxResult(this.GetCurrentMethod(), ex);
                    }

                    // Get the pattern to invoke the file
                    string curDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string wwsFilePath = null;

                    // Check if stats data is gonna to be stored as JSON
                    if (storageDataType.ToString().IndexOf(StorageDataType.json.ToString()) > -1)
                    {

                        // Same path as the File-mode branch, so both modes write to the same
                        // worker file.
                        wwsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wws.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.json.ToString());

                        using (StreamWriter outputFile = new StreamWriter(wwsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                outputFile.Write(Core.SerializeObjectToJSON(totsWorker));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }

                    // Check if stats data is gonna to be stored as XML
                    if (storageDataType.ToString().IndexOf(StorageDataType.xml.ToString()) > -1)
                    {
                        wwsFilePath = curDirectory + "\\" + String.Format("{0}_{1}_{2}_wws.rflx2",
                                               workerName,
                                               instanceNumber,
                                               StorageDataType.xml.ToString());

                        // A failure here leaves an empty XML file, since the writer has already
                        // truncated it.
                        using (StreamWriter outputFile = new StreamWriter(wwsFilePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                outputFile.Write(Core.SerializeObjectToXML(totsWorker, rootNode: "Flux"));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                outputFile.Close();
                            }

                            outputFile.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the file branches ends here and replaces whatever the
                // database step put in Result.
                this.Result = new FluxResult(this.GetCurrentMethod(), ex);
            }
        }

        #endregion Public
        #endregion Methods
    }
}
