/*
 * Loads and saves a worker's own settings, per-thread settings and per-queue settings from a
 * database, from JSON files in the application base folder, or from the database with a file
 * fallback. It also loads process assemblies and creates instances from them by reflection. Each
 * public load method branches on a source mode, calls a private loader for that source, and keeps
 * the loaded data in a field that a property exposes. Load failures are reported through the
 * shared _fluxResult, which callers read through Result.HasError. LoadWorkerSettings must run
 * first: it sets the sourceMode field that LoadThreadSettings and LoadQueueSettings branch on, and
 * it fills in defaults through LoadNamedWorkerSettings.
 */
using MIROLIX.Flux.Result;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;

namespace MIROLIX.Flux.Configuration
{
    /// <summary>
    /// Support ConfigManager Class
    /// </summary>
    public class ConfigManager : IConfigManager
    {
        /// <summary>
        /// Outcome of the last load or instance creation. Each loader overwrites it, and the public
        /// methods decide whether to stop or fall back by reading its HasError right after each
        /// call.
        /// </summary>
        FluxResult _fluxResult;

        /// <summary>
        /// Worker-level settings keyed by WorkerSettingsParametersName names. The constructor
        /// creates it empty; each LoadWorkerSettings call replaces it with the loaded map, which
        /// LoadNamedWorkerSettings then completes with defaults.
        /// </summary>
        private Dictionary<string, object> dicWorkerSettings;

        // diccionario de configuración de threads
        private Dictionary<string, Dictionary<string, object>> dicsThreadSettings;

        // diccionario de configuración de colas
        private Dictionary<string, Dictionary<string, object>> dicsQueueSettings;

        /// <summary>
        /// Mode that LoadThreadSettings and LoadQueueSettings branch on, also quoted in
        /// missing-file errors. Only LoadWorkerSettings and the SourceMode setter write it, so
        /// thread and queue loads follow the mode of the last worker load.
        /// </summary>
        private WorkerSettingsSourceMode sourceMode;
        /// <summary>
        /// Loaded assemblies keyed by the raw AssemblyLocation setting string, so each distinct
        /// location is loaded once per ConfigManager and reused by later CreateProcessInstance
        /// calls.
        /// </summary>
        private Dictionary<string, Assembly> assemblyList;

        // variable de interface internax
        private IDatabaseAccess databaseAccess;

        /// <summary>
        /// Variable en que se guarda el nombre del Worker
        /// </summary>
        private string workerName;
        /// <summary>
        /// Nombre del worker
        /// </summary>
        public string WorkerName { get { return workerName; } }
        /// <summary>
        /// Número de intancia del worker (único dentro del server)
        /// </summary>
        public int InstanceNumber { get { return instanceNumber; } }
        /// <summary>
        /// Variable en que se guarda el número de instancia del Worker
        /// </summary>
        private int instanceNumber;
        /// <summary>
        /// Nombre del server
        /// </summary>
        public string ServerName { get { return serverName; } set { serverName = value; } }
        /// <summary>
        /// Variable en que se guarda el nombre del servidor
        /// </summary>
        private string serverName;
        /// <summary>
        /// Nombre de la solución
        /// </summary>
        public string SolutionName { get { return solutionName; } set { solutionName = value; } }
        /// <summary>
        /// Variable en que se guarda el nombre de la solución
        /// </summary>
        private string solutionName;

        /// <summary>
        /// Result de la última operación
        /// </summary>
        public FluxResult Result { get { return _fluxResult; } set { _fluxResult = value; } }

        /// <summary>
        /// Source mode para leer configuración
        /// </summary>
        public WorkerSettingsSourceMode SourceMode
        {
            get
            {
                // Parses the SettingsSourceMode entry of WorkerSettings on every read and ignores
                // the field, so a stored "File" yields WorkerSettingsSourceMode.File. A missing
                // key throws KeyNotFoundException, and a name that is not an enum member throws
                // ArgumentException.
                return (WorkerSettingsSourceMode)Enum.Parse(typeof(WorkerSettingsSourceMode), WorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()].ToString());
            }
            // Writes only the sourceMode field, which the getter never reads. It changes the
            // branch taken by LoadThreadSettings and LoadQueueSettings but not what SourceMode
            // returns, and the next LoadWorkerSettings overwrites it.
            set { sourceMode = value; }
        }

        /// <summary>
        /// Constructor para MIROLIX.Flux.ConfigManager
        /// </summary>
        /// <param name="workerName">Nombre del worker</param>
        /// <param name="instanceNumber">Número de instancia</param>
        /// <param name="serverName">Nombre del server</param>
        /// <param name="solutionName">Nombre de la solución</param>
        /// <param name="dbAccess">Objeto MIROLIX.Flux.DatabaseAccess</param>
        public ConfigManager(string workerName, int instanceNumber, string serverName, string solutionName, IDatabaseAccess dbAccess)
        {
            // workerName and instanceNumber are part of every settings file name. All four
            // identity values go to the worker and thread stored procedures. dbAccess is
            // dereferenced by every database read, so Database and DatabaseOrFile loads need a
            // non-null object.
            this.workerName = workerName; 
            this.instanceNumber = instanceNumber; 
            this.serverName = serverName;
            this.solutionName = solutionName;
            databaseAccess = dbAccess;
            // The dictionaries start empty rather than null, so the save methods' null checks pass
            // and LoadQueueSettings can add keys at once. No SettingsSourceMode exists yet, so it
            // must come from LoadNamedWorkerSettings or the WorkerSettings setter before
            // SourceMode can be read.
            dicWorkerSettings = new Dictionary<string, object>();
            dicsThreadSettings = new Dictionary<string, Dictionary<string, object>>();
            dicsQueueSettings = new Dictionary<string, Dictionary<string, object>>();
            assemblyList = new Dictionary<string, Assembly>();
        }

        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so frame 0 is GetCurrentMethod and
        /// frame 1 is its caller. Called from LoadFileWorkerSettings it returns
        /// "LoadFileWorkerSettings", which labels the FluxResult created there.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetCurrentMethod()
        {
            var st = new System.Diagnostics.StackTrace();
            var sf = st.GetFrame(1);
            return sf.GetMethod().Name;
        }

        /// <summary>
        /// Save worker settings to source mode
        /// </summary>
        /// <param name="saveToMode"></param>
        public void SaveWorkerSettings(WorkerSettingsSourceMode saveToMode)
        {
            // dicWorkerSettings becomes null after a failed LoadWorkerSettings or a null
            // assignment to WorkerSettings. Saving then throws instead of writing anything.
            if (dicWorkerSettings != null)
            {
                // Only File and DatabaseOrFile write, both to the worker file. Config and Database
                // throw, and a mode matching none of the four checks returns without writing.
                if (saveToMode == WorkerSettingsSourceMode.Config)
                {
                    throw new Exception("Opción no disponible en saveToMode = " + saveToMode.ToString());
                }
                if (saveToMode == WorkerSettingsSourceMode.Database)
                {
                    throw new Exception("Opción no disponible en saveToMode = " + saveToMode.ToString());
                }
                if (saveToMode == WorkerSettingsSourceMode.File)
                {
                    SaveWorkerSettingsToFile(workerName, instanceNumber);
                }
                // DatabaseOrFile also saves to the file, so a later DatabaseOrFile load reads this
                // file only when the database read reports an error.
                if (saveToMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    SaveWorkerSettingsToFile(workerName, instanceNumber);
                }
            }
            else
            {
                // there is no data to store
                throw new Exception("dtWorkerSettings is null");
            }
        }

        /// <summary>
        /// Save thread settings to source mode
        /// </summary>
        /// <param name="saveToMode"></param>
        public void SaveThreadSettings(WorkerSettingsSourceMode saveToMode)
        {
            // Same dispatch as SaveWorkerSettings. dicsThreadSettings is null after a failed
            // LoadThreadSettings, and in that case this throws.
            if (dicsThreadSettings != null)
            {
                if (saveToMode == WorkerSettingsSourceMode.Config)
                {
                    throw new Exception("Opción no disponible en saveToMode = " + saveToMode.ToString());
                }
                if (saveToMode == WorkerSettingsSourceMode.Database)
                {
                    throw new Exception("Opción no disponible en saveToMode = " + saveToMode.ToString());
                }
                if (saveToMode == WorkerSettingsSourceMode.File)
                {
                    SaveThreadSettingsToFile(workerName, instanceNumber);
                }
                if (saveToMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    SaveThreadSettingsToFile(workerName, instanceNumber);
                }
            }
            else
            {
                // there is no data to store
                throw new Exception("dtThreadSettings is null");
            }
        }

        /// <summary>
        /// Save thread settings to file (".cflx2" format)
        /// </summary>
        /// <param name="workerName"></param>
        /// <param name="instanceNumber"></param>
        private void SaveThreadSettingsToFile(string workerName, int instanceNumber)
        {
            string pathFile = CurrentFolder();
            // The name is built from worker name, instance number and the _tst suffix under
            // CurrentFolder(). Worker "W" with instance 3 gives W_3_tst.cflx2, the path
            // LoadFileThreadSettings reads.
            string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_tst.cflx2", workerName, instanceNumber);
            // Passing false for append truncates any existing file, so each save replaces the
            // whole thread map. The using block disposes the writer after the finally has closed
            // it.
            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                try
                {
                    Newtonsoft.Json.JsonSerializerSettings s = new Newtonsoft.Json.JsonSerializerSettings();
                    s.Formatting = Newtonsoft.Json.Formatting.Indented;
                    // The whole map, keyed by thread id, is written as indented JSON. Entries keep
                    // any Parameters key added at load time; this round-trips because the file
                    // loader replaces that key when it reads the entries back.
                    writer.Write(Core.SerializeObjectToJSON(dicsThreadSettings, s));
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Save worker settings to file (".cflx2" format)
        /// </summary>
        /// <param name="workerName"></param>
        /// <param name="instanceNumber"></param>
        private void SaveWorkerSettingsToFile(string workerName, int instanceNumber)
        {
            string pathFile = CurrentFolder();
            // Same pattern with the _wst suffix: worker "W" with instance 3 gives W_3_wst.cflx2,
            // the path LoadFileWorkerSettings reads.
            string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_wst.cflx2", workerName, instanceNumber);
            using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                try
                {
                    Newtonsoft.Json.JsonSerializerSettings s = new Newtonsoft.Json.JsonSerializerSettings();
                    s.Formatting = Newtonsoft.Json.Formatting.Indented;
                    // Writes the current worker map, including the defaults
                    // LoadNamedWorkerSettings added, as indented JSON.
                    writer.Write(Core.SerializeObjectToJSON(dicWorkerSettings, s));
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Load worker settings (database access Table Type)
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, object> LoadDatabaseWorkerSettings()
        {
            // Starts as an empty map, so a successful call with no rows or a null data type still
            // returns a non-null, empty map. LoadNamedWorkerSettings then fills that map with
            // defaults.
            Dictionary<string, object> workerSettings = new Dictionary<string, object>();
            // The stored procedure receives worker name, instance, server and solution, in that
            // order. Its Result is copied into _fluxResult, which is how LoadWorkerSettings learns
            // of a failure and, in DatabaseOrFile mode, switches to the file.
            DataTable data = databaseAccess.SelectDataTable("spflux_workersettings_select", workerName, instanceNumber, serverName, solutionName);
            _fluxResult = databaseAccess.Result;
            if (_fluxResult.HasError) return null;
            if (data != null)
            {
                if (data.Rows.Count > 0)
                {
                    // Only the first row is read. ParametersDataType is matched with a
                    // case-sensitive Contains, json before xml: a value containing "json" picks
                    // ParametersJSONData, one containing "xml" picks ParametersXMLData, and any
                    // other value leaves the map empty.
                    DataRow row = data.Rows[0];
                    if (!row.IsNull("ParametersDataType"))
                    {
                        if (row["ParametersDataType"].ToString().Contains(StorageDataType.json.ToString()))
                        {
                            if (!row.IsNull("ParametersJSONData"))
                            {
                                // The decoded payload becomes the whole worker map as it is.
                                // Unlike the file loader, no Parameters key is added.
                                workerSettings = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(row["ParametersJSONData"].ToString());
                            }
                        }
                        else if (row["ParametersDataType"].ToString().Contains(StorageDataType.xml.ToString()))
                        {
                            if (!row.IsNull("ParametersXMLData"))
                            {
                                workerSettings = Core.DeserializeObjectFromXML<Dictionary<string, object>>(row["ParametersXMLData"].ToString());
                            }
                        }
                    }
                }
            }
            return workerSettings;
        }

        /// <summary>
        /// Load worker settings (File Access Table Type)
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, object> LoadFileWorkerSettings()
        {
            // A read starts as a success, so an earlier failure (such as the database one before
            // a DatabaseOrFile fallback) does not fail it.
            _fluxResult = new FluxResult(GetCurrentMethod());
            // Replaced by the file content. When the content has no ParametersDataType key it is
            // returned as read, so a plain map written by SaveWorkerSettingsToFile loads back
            // directly.
            Dictionary<string, object> workerSettings = new Dictionary<string, object>();
            // Tipo de parametros diccionario
            Dictionary<string, object> diccParams = null;
            string pathFile = CurrentFolder();
            // Same _wst name that SaveWorkerSettingsToFile writes.
            string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_wst.cflx2", workerName, instanceNumber);
            if (File.Exists(filePath))
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    try
                    {
                        // A parse error is rethrown and ends in the catch of LoadWorkerSettings,
                        // which returns null with an error Result. In DatabaseOrFile mode this
                        // happens after the fallback, so nothing further is tried.
                        workerSettings = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(reader.ReadToEnd());
                        // The file holds either a wrapper with ParametersDataType and an encoded
                        // payload string, or a plain settings map. Only the wrapper form triggers
                        // the decoding below.
                        if (workerSettings != null && workerSettings.ContainsKey("ParametersDataType") && workerSettings["ParametersDataType"] != null)
                        {
                            if (workerSettings["ParametersDataType"].ToString().Contains(StorageDataType.json.ToString()))
                            {
                                if (workerSettings.ContainsKey("ParametersJSONData") && workerSettings["ParametersJSONData"] != null)
                                {
                                    diccParams = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(workerSettings["ParametersJSONData"].ToString());
                                }
                                else
                                    diccParams = null;
                            }
                            else if (workerSettings["ParametersDataType"].ToString().Contains(StorageDataType.xml.ToString()))
                            {
                                if (workerSettings.ContainsKey("ParametersXMLData") && workerSettings["ParametersXMLData"] != null)
                                {
                                    diccParams = Core.DeserializeObjectFromXML<Dictionary<string, object>>(workerSettings["ParametersXMLData"].ToString());
                                }
                                else
                                    diccParams = null;
                            }
                            // With a decoded payload, the result is a copy of its keys plus a
                            // Parameters key that points at the payload itself. Payload {"A": 1}
                            // becomes {"A": 1, "Parameters": {"A": 1}}. Without a payload, the
                            // wrapper map is returned unchanged.
                            if (diccParams != null)
                            {
                                workerSettings = new Dictionary<string, object>(diccParams);
                                if (workerSettings.ContainsKey("Parameters"))
                                    workerSettings.Remove("Parameters");
                                workerSettings.Add("Parameters", diccParams);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                // The error text carries the expected path and the current mode. Returning null
                // makes LoadWorkerSettings stop with that error.
                _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("No existe archivo " + filePath + ". WorkerSettingsSourceMode = " + sourceMode.ToString()));
                return null;
            }
            return workerSettings;
        }

        /// <summary>
        /// Load worker settings (config file, appsetting tag access Table Type)
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, object> LoadConfigWorkerSettings()
        {
            // Config mode is never loaded: this always sets an error Result and returns null, so
            // LoadWorkerSettings returns null for that mode.
            _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("Opción no disponible en WorkerSettingsSourceMode = " + sourceMode.ToString()));
            return null;
        }

        /// <summary>
        /// Load worker settings
        /// </summary>
        public Dictionary<string, object> LoadWorkerSettings()
        {
            // The result is reset to a success here. The SourceMode read right
            // after needs WorkerSettings to already hold SettingsSourceMode; a missing key or bad
            // name ends in the catch below and returns null.
            _fluxResult = new FluxResult("ConfigManager.LoadWorkerSettings()");
            try
            {
                // Obtiene la configuración del modo de configuración del worker
                sourceMode = SourceMode;

                // carga la configuracion de parámetros según la matriz respectiva
                if (sourceMode == WorkerSettingsSourceMode.Database)
                {
                    // Lee la tabla de configuración de parámetros
                    dicWorkerSettings = LoadDatabaseWorkerSettings();
                    // dicWorkerSettings was already set to null by the failed loader, so a failed
                    // load also discards the previous settings.
                    if (_fluxResult.HasError) return null;
                }
                if (sourceMode == WorkerSettingsSourceMode.Config)
                {
                    // Lee la tabla de configuración de parámetros
                    dicWorkerSettings = LoadConfigWorkerSettings();
                    if (_fluxResult.HasError) return null;
                }
                if (sourceMode == WorkerSettingsSourceMode.File)
                {
                    // Lee la tabla de configuración de parámetros
                    dicWorkerSettings = LoadFileWorkerSettings();
                    if (_fluxResult.HasError) return null;
                }
                // The fallback happens only when the database call reports an error through
                // Result. A successful call with no rows yields an empty map and the file is not
                // read; an exception from the call goes straight to the catch, with no fallback.
                if (sourceMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    // Intenta leer la matriz de variables desde base de datos
                    dicWorkerSettings = LoadDatabaseWorkerSettings();
                    // Si tiene error intenta leerlo desde el Archivo
                    if (_fluxResult.HasError)
                    {
                        dicWorkerSettings = LoadFileWorkerSettings();
                        if (_fluxResult.HasError) return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                return null;
            }
            // Defaults are merged into the freshly loaded map, with the map passed as its own
            // source. Existing keys stay, missing WorkerSettingsParametersName keys are added as
            // null, and nulls then get defaults. A database map with no SettingsSourceMode
            // therefore ends with "Database".
            if (dicWorkerSettings != null)
                LoadNamedWorkerSettings(dicWorkerSettings);
            return dicWorkerSettings;
        }

        /// <summary>
        /// Get/Set Diccionario de configuración de worker
        /// </summary>
        public Dictionary<string, object> WorkerSettings { get { return dicWorkerSettings; } set { dicWorkerSettings = value; } }

        /// <summary>
        /// Array de diccionarios con configuración de threads
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> ThreadSettings { get { return dicsThreadSettings; } set { dicsThreadSettings = value; } }

        /// <summary>
        /// Load thread settings (database access Table Type)
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, Dictionary<string, object>> LoadDatabaseThreadSettings()
        {
            Dictionary<string, Dictionary<string, object>> threadSettings = new Dictionary<string, Dictionary<string, object>>();
            DataTable data = databaseAccess.SelectDataTable("spflux_threadsettings_select", workerName, instanceNumber, serverName, solutionName);
            _fluxResult = databaseAccess.Result;
            if (_fluxResult.HasError) return null;
            // One entry per row, keyed by the IdThread column text, with each row turned into a
            // column-to-value map by Core.GetDictionary. A repeated IdThread makes Add throw,
            // which LoadThreadSettings turns into a null return with an error Result. No rows
            // gives an empty map.
            if (data != null && data.Rows.Count > 0)
            {
                foreach (DataRow row in data.Rows)
                {
                    threadSettings.Add(row["IdThread"].ToString(), Core.GetDictionary(row));
                }
            }
            return threadSettings;
        }

        /// <summary>
        /// Config mode is not supported for threads either: this sets an error Result and returns
        /// null.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> LoadConfigThreadSettings()
        {
            _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("Opción no disponible en WorkerSettingsSourceMode = " + sourceMode.ToString()));
            return null;
        }

        private Dictionary<string, Dictionary<string, object>> LoadFileThreadSettings()
        {
            // A read starts as a success, so an earlier failure (such as the database one before
            // a DatabaseOrFile fallback) does not fail it.
            _fluxResult = new FluxResult(GetCurrentMethod());
            Dictionary<string, Dictionary<string, object>> threadSettings = new Dictionary<string, Dictionary<string, object>>();
            // Tipo de parametros diccionario
            Dictionary<string, object> diccParams = null;
            string pathFile = CurrentFolder();
            // Same _tst path that SaveThreadSettingsToFile writes. The file is a map from thread
            // id to that thread's settings map.
            string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_tst.cflx2", workerName, instanceNumber);
            if (File.Exists(filePath))
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    try
                    {
                        threadSettings = Core.DeserializeObjectFromJSON<Dictionary<string, Dictionary<string, object>>>(reader.ReadToEnd());
                        if (threadSettings != null)
                        {
                            // Enumerates a copy so that entries of threadSettings can be replaced
                            // at the end of each pass without changing the collection being
                            // enumerated.
                            Dictionary<string, Dictionary<string, object>> tcustomsettings = new Dictionary<string, Dictionary<string, object>>(threadSettings);
                            foreach (var item in tcustomsettings)
                            {
                                if (item.Value != null)
                                {
                                    // Each thread map is copied before its Parameters key is
                                    // changed, so the deserialized map is not edited in place.
                                    Dictionary<string, object> customsettings = new Dictionary<string, object>(item.Value);
                                    // A thread entry whose ParametersDataType contains "json"
                                    // decodes ParametersJSONData into diccParams; one containing
                                    // "xml" decodes ParametersXMLData.
                                    if (customsettings != null && customsettings.ContainsKey("ParametersDataType") && customsettings["ParametersDataType"] != null)
                                    {
                                        if (customsettings["ParametersDataType"].ToString().Contains(StorageDataType.json.ToString()))
                                        {
                                            if (customsettings.ContainsKey("ParametersJSONData") && customsettings["ParametersJSONData"] != null)
                                            {
                                                diccParams = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(customsettings["ParametersJSONData"].ToString());
                                            }
                                            else
                                                diccParams = null;
                                        }
                                        else if (customsettings["ParametersDataType"].ToString().Contains(StorageDataType.xml.ToString()))
                                        {
                                            if (customsettings.ContainsKey("ParametersXMLData") && customsettings["ParametersXMLData"] != null)
                                            {
                                                diccParams = Core.DeserializeObjectFromXML<Dictionary<string, object>>(customsettings["ParametersXMLData"].ToString());
                                            }
                                            else
                                                diccParams = null;
                                        }
                                    }
                                    // Unlike the worker loader, the thread's own keys stay at the
                                    // top level and Parameters is set even when it is null. Any
                                    // Parameters key already in the file, such as one written by
                                    // SaveThreadSettingsToFile, is replaced.
                                    if (customsettings.ContainsKey("Parameters"))
                                        customsettings.Remove("Parameters");
                                    customsettings.Add("Parameters", diccParams);
                                    threadSettings[item.Key] = customsettings;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                // A missing thread file gives an error Result and null, which makes
                // LoadThreadSettings return null or, in DatabaseOrFile mode, end the fallback.
                _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("No existe archivo " + filePath + ". WorkerSettingsSourceMode = " + sourceMode.ToString()));
                return null;
            }
            return threadSettings;
        }

        /// <summary>
        /// Load thread settings
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, object>> LoadThreadSettings()
        {
            // Unlike LoadWorkerSettings, this neither resets _fluxResult nor reads SourceMode. It
            // branches on the sourceMode field and relies on each loader to set the Result before
            // the HasError checks.
            try
            {
                if (sourceMode == WorkerSettingsSourceMode.Database)
                {
                    dicsThreadSettings = LoadDatabaseThreadSettings();
                    // A failed load leaves dicsThreadSettings null, so a following
                    // SaveThreadSettings throws.
                    if (_fluxResult.HasError) return null;
                }
                if (sourceMode == WorkerSettingsSourceMode.Config)
                {
                    dicsThreadSettings = LoadConfigThreadSettings();
                    if (_fluxResult.HasError) return null;
                }
                if (sourceMode == WorkerSettingsSourceMode.File)
                {
                    dicsThreadSettings = LoadFileThreadSettings();
                    if (_fluxResult.HasError) return null;
                }
                // The fallback works as in LoadWorkerSettings: only an error Result from the
                // database read moves to the file, and an empty table gives an empty map.
                if (sourceMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    // Intenta leer la configuración de threads desde base de datos
                    dicsThreadSettings = LoadDatabaseThreadSettings();
                    // Si tiene error intenta leerlo desde el Archivo
                    if (_fluxResult.HasError)
                    {
                        dicsThreadSettings = LoadFileThreadSettings();
                        if (_fluxResult.HasError) return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                return null;
            }
            return dicsThreadSettings;
        }

        /// <summary>
        /// Load assembly binary en dataset
        /// </summary>
        /// <param name="sourceMode"></param>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        public DataTable GetAssemblyBinary(WorkerSettingsSourceMode sourceMode, string assemblyId)
        {
            // The sourceMode parameter hides the field, so the mode is chosen per call;
            // CreateProcessInstance passes the mode parsed from WorkerSettings. Failures are
            // reported through _fluxResult, and a null table comes back when nothing was found.
            DataTable dtBin = null;
            try
            {
                if (sourceMode == WorkerSettingsSourceMode.Database)
                {
                    // Database mode returns whatever table the stored procedure yields for
                    // assemblyId, copies the access Result, and does not fall back.
                    dtBin = databaseAccess.SelectDataTable("spflux_assemblybinary_selone", assemblyId);
                    _fluxResult = databaseAccess.Result;
                }
                if (sourceMode == WorkerSettingsSourceMode.Config)
                {
                    // Thrown here and caught by the outer handler, so Config mode ends with an
                    // error Result and null.
                    throw new Exception("Opción no disponible en WorkerSettingsSourceMode = " + sourceMode.ToString());
                }
                if (sourceMode == WorkerSettingsSourceMode.File)
                {
                    string pathFile = CurrentFolder();
                    // Binary files are per worker, instance and assembly id: worker "W", instance
                    // 3 and id "7" give W_3_7_ast.cflx2, which holds a DataTable serialized as
                    // JSON.
                    string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_{2}_ast.cflx2", workerName, instanceNumber, assemblyId);
                    if (File.Exists(filePath))
                    {
                        using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                        {
                            try
                            {
                                dtBin = Core.DeserializeObjectFromJSON<DataTable>(reader.ReadToEnd());
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                reader.Close();
                            }
                        }
                    }
                    else
                    {
                        // A missing file records an error but does not return early; dtBin stays
                        // null and is returned as null at the end.
                        _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("No existe archivo " + filePath + ". WorkerSettingsSourceMode = " + sourceMode.ToString()));
                    }
                }
                if (sourceMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    // The database read has its own try, so an exception becomes an error Result
                    // and the file can still be tried.
                    try
                    {
                        dtBin = databaseAccess.SelectDataTable("spflux_assemblybinary_selone", assemblyId);
                        _fluxResult = databaseAccess.Result;
                    }
                    catch (Exception ex)
                    {
                        _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                    }
                    // The file fallback depends on a null table, not on HasError. If the access
                    // layer reports an error but returns a table, the file is skipped; a null
                    // table is replaced from the file even without an error.
                    if (dtBin == null)
                    {
                        string pathFile = CurrentFolder();
                        string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_{2}_ast.cflx2", workerName, instanceNumber, assemblyId);
                        if (File.Exists(filePath))
                        {
                            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                            {
                                try
                                {
                                    dtBin = Core.DeserializeObjectFromJSON<DataTable>(reader.ReadToEnd());
                                    // A table read from the file clears the earlier database
                                    // error, so CreateProcessInstance sees success and loads the
                                    // binary.
                                    if (dtBin != null) _fluxResult = new FluxResult(GetCurrentMethod());
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                                finally
                                {
                                    reader.Close();
                                }
                            }
                        }
                        else
                        {
                            _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("No existe archivo " + filePath + ". WorkerSettingsSourceMode = " + sourceMode.ToString()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the Config one and file parse errors rethrown inside,
                // ends here with an error Result and null.
                _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                return null;
            }
            
            return dtBin;
        }

        /// <summary>
        /// Load queue settings (database access Table Type)
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, object> LoadDatabaseQueueSettings(string queueName)
        {
            DataTable queueSettings = null;
            Dictionary<string, object> tcustomsettings = null;

            // Queue settings are looked up by queue name alone, with no worker, instance, server
            // or solution arguments.
            queueSettings = databaseAccess.SelectDataTable("spflux_queues_select", queueName);
            _fluxResult = databaseAccess.Result;

            if (_fluxResult.HasError) return null;

            Dictionary<string, object> diccParams = null;
            Dictionary<string, object> diccDbParams = null;

            if (queueSettings != null)
            {
                // A null or empty table returns null while Result still shows success.
                // LoadQueueSettings then caches null and, in DatabaseOrFile mode, does not try the
                // file.
                if (queueSettings.Rows.Count > 0)
                {
                    DataRow cRow = queueSettings.Rows[0];
                    if (!cRow.IsNull("ParametersDataType"))
                    {
                        // The data type picks both payload columns together: "json" decodes
                        // ParametersJSONData and DatabaseParametersJSONData, and "xml" decodes the
                        // XML pair. Each column that is null leaves its map null.
                        if (cRow["ParametersDataType"].ToString().Contains(StorageDataType.json.ToString()))
                        {
                            if (!cRow.IsNull("ParametersJSONData"))
                            {
                                diccParams = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(cRow["ParametersJSONData"].ToString());
                            }
                            else
                                diccParams = null;
                            if (!cRow.IsNull("DatabaseParametersJSONData"))
                            {
                                diccDbParams = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(cRow["DatabaseParametersJSONData"].ToString());
                            }
                            else
                                diccDbParams = null;
                        }
                        else if (cRow["ParametersDataType"].ToString().Contains(StorageDataType.xml.ToString()))
                        {
                            if (!cRow.IsNull("ParametersXMLData"))
                            {
                                diccParams = Core.DeserializeObjectFromXML<Dictionary<string, object>>(cRow["ParametersXMLData"].ToString());
                            }
                            else
                                diccParams = null;
                            if (!cRow.IsNull("DatabaseParametersXMLData"))
                            {
                                diccDbParams = Core.DeserializeObjectFromXML<Dictionary<string, object>>(cRow["DatabaseParametersXMLData"].ToString());
                            }
                            else
                                diccDbParams = null;
                        }
                    }
                    // The row's columns, with the encoded payload columns still included, form the
                    // queue map. The two decoded maps are added as Parameters and
                    // DatabaseParameters, and both keys are present even when null.
                    tcustomsettings = Core.GetDictionary(cRow);
                    tcustomsettings.Add("Parameters", diccParams);
                    tcustomsettings.Add("DatabaseParameters", diccDbParams);
                }
            }
            return tcustomsettings;
        }

        /// <summary>
        /// Config mode is not supported for queues: this sets an error Result and returns null.
        /// </summary>
        private Dictionary<string, object> LoadConfigQueueSettings(string queueName)
        {
            _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("Opción no disponible en WorkerSettingsSourceMode = " + sourceMode.ToString()));
            return null;
        }

        private Dictionary<string, object> LoadFileQueueSettings(string queueName)
        {
            // A read starts as a success, so an earlier failure (such as the database one before
            // a DatabaseOrFile fallback) does not fail it.
            _fluxResult = new FluxResult(GetCurrentMethod());
            Dictionary<string, object> tcustomsettings = new Dictionary<string, object>();
            string pathFile = CurrentFolder();
            // The instance-specific file is preferred, and a file shared by queue name is used
            // when it is absent. Worker "W", instance 3 and queue "in" try W_3_in_qst.cflx2, then
            // q_in_qst.cflx2.
            string filePath = pathFile + @"\" + string.Format(@"{0}_{1}_{2}_qst.cflx2", workerName, instanceNumber, queueName);
            string filePath2 = string.Empty;
            if (!File.Exists(filePath))
            {
                filePath2 = filePath;
                filePath = pathFile + @"\" + string.Format(@"q_{0}_qst.cflx2", queueName);
            }
            Dictionary<string, object> diccParams = null;
            Dictionary<string, object> diccDbParams = null;
            if (File.Exists(filePath))
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    try
                    {
                        tcustomsettings = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(reader.ReadToEnd());
                        // Decoding mirrors LoadDatabaseQueueSettings, reading the same key names
                        // from the JSON map instead of row columns.
                        if (tcustomsettings.ContainsKey("ParametersDataType") && tcustomsettings["ParametersDataType"] != null)
                        {
                            if (tcustomsettings["ParametersDataType"].ToString().Contains(StorageDataType.json.ToString()))
                            {
                                if (tcustomsettings.ContainsKey("ParametersJSONData") && tcustomsettings["ParametersJSONData"] != null)
                                {
                                    diccParams = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(tcustomsettings["ParametersJSONData"].ToString());
                                }
                                else
                                    diccParams = null;

                                if (tcustomsettings.ContainsKey("DatabaseParametersJSONData") && tcustomsettings["DatabaseParametersJSONData"] != null)
                                {
                                    diccDbParams = Core.DeserializeObjectFromJSON<Dictionary<string, object>>(tcustomsettings["DatabaseParametersJSONData"].ToString());
                                }
                                else
                                    diccDbParams = null;
                            }
                            else if (tcustomsettings["ParametersDataType"].ToString().Contains(StorageDataType.xml.ToString()))
                            {
                                if (tcustomsettings.ContainsKey("ParametersXMLData") && tcustomsettings["ParametersXMLData"] != null)
                                {
                                    diccParams = Core.DeserializeObjectFromXML<Dictionary<string, object>>(tcustomsettings["ParametersXMLData"].ToString());
                                }
                                else
                                    diccParams = null;

                                if (tcustomsettings.ContainsKey("DatabaseParametersXMLData") && tcustomsettings["DatabaseParametersXMLData"] != null)
                                {
                                    diccDbParams = Core.DeserializeObjectFromXML<Dictionary<string, object>>(tcustomsettings["DatabaseParametersXMLData"].ToString());
                                }
                                else
                                    diccDbParams = null;
                            }
                        }
                        // Parameters and DatabaseParameters are always replaced. Keys written back
                        // by SaveQueueSettingsToFile are overwritten by the freshly decoded
                        // payloads, or by null when the file has no ParametersDataType.
                        if (tcustomsettings.ContainsKey("Parameters"))
                            tcustomsettings.Remove("Parameters");
                        tcustomsettings.Add("Parameters", diccParams);
                        if (tcustomsettings.ContainsKey("DatabaseParameters"))
                            tcustomsettings.Remove("DatabaseParameters");
                        tcustomsettings.Add("DatabaseParameters", diccDbParams);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                // By this point filePath has switched to the shared name, so the error names only
                // the q_ path.
                _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("No existe archivo " + filePath + ". WorkerSettingsSourceMode = " + sourceMode.ToString()));
                return null;
            }
            return tcustomsettings;
        }

        /// <summary>
        /// Load queue settings en memoria
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, object> LoadQueueSettings(string queueName)
        {
            Dictionary<string, object> customsettings = new Dictionary<string, object>();
            try
            {
                if (sourceMode == WorkerSettingsSourceMode.Database)
                {
                    // The queue name is registered before loading, and a failed load stores null
                    // under it. SaveQueueSettingsToFile skips such null entries.
                    if (!dicsQueueSettings.ContainsKey(queueName)) dicsQueueSettings.Add(queueName, null);
                    dicsQueueSettings[queueName] = LoadDatabaseQueueSettings(queueName);
                    if (_fluxResult.HasError) return null;
                }
                if (sourceMode == WorkerSettingsSourceMode.Config)
                {
                    if (!dicsQueueSettings.ContainsKey(queueName)) dicsQueueSettings.Add(queueName, null);
                    dicsQueueSettings[queueName] = LoadConfigQueueSettings(queueName);
                    if (_fluxResult.HasError) return null;
                }
                if (sourceMode == WorkerSettingsSourceMode.File)
                {
                    if (!dicsQueueSettings.ContainsKey(queueName)) dicsQueueSettings.Add(queueName, null);
                    dicsQueueSettings[queueName] = LoadFileQueueSettings(queueName);
                    if (_fluxResult.HasError) return null;
                }
                // The fallback works as in the other loaders: only an error Result from the
                // database moves to the file, and the file result then replaces the cached entry.
                if (sourceMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    // Intenta cargar la configuración de las queues desde base de datos
                    if (!dicsQueueSettings.ContainsKey(queueName)) dicsQueueSettings.Add(queueName, null);
                    dicsQueueSettings[queueName] = LoadDatabaseQueueSettings(queueName);
                    // Si tiene error intenta leerlo desde el Archivo
                    if (_fluxResult.HasError)
                    {
                        dicsQueueSettings[queueName] = LoadFileQueueSettings(queueName);
                        if (_fluxResult.HasError) return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                return null;
            }
            // Returns the entry just stored, so the caller gets the same map object that
            // QueueSettings holds. Changes the caller makes to it are what SaveQueueSettings
            // writes.
            return dicsQueueSettings[queueName];
        }

        /// <summary>
        /// Array con diccionario de configuración de Queues
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> QueueSettings { get { return dicsQueueSettings; }  set { dicsQueueSettings = value; } }

        /// <summary>
        /// Save queue settings to source mode
        /// </summary>
        /// <param name="saveToMode"></param>
        public void SaveQueueSettings(WorkerSettingsSourceMode saveToMode)
        {
            // Same dispatch as the other save methods: only File and DatabaseOrFile write, each
            // non-null queue entry to its own file.
            if (dicsQueueSettings != null)
            {
                if (saveToMode == WorkerSettingsSourceMode.Config)
                {
                    throw new Exception("Opción no disponible en saveToMode = " + saveToMode.ToString());
                }
                if (saveToMode == WorkerSettingsSourceMode.Database)
                {
                    throw new Exception("Opción no disponible en saveToMode = " + saveToMode.ToString());
                }
                if (saveToMode == WorkerSettingsSourceMode.File)
                {
                    SaveQueueSettingsToFile(workerName, instanceNumber);
                }
                if (saveToMode == WorkerSettingsSourceMode.DatabaseOrFile)
                {
                    SaveQueueSettingsToFile(workerName, instanceNumber);
                }
            }
            else
            {
                // there is no data to store
                throw new Exception("dtQueueSettings is null");
            }
        }

        /// <summary>
        /// Save queue settings to file (".cflx2" format)
        /// </summary>
        /// <param name="workerName"></param>
        /// <param name="instanceNumber"></param>
        private void SaveQueueSettingsToFile(string workerName, int instanceNumber)
        {
            string pathFile = CurrentFolder();
            string filePath = null;
            if (dicsQueueSettings != null)
            {
                foreach (var item in dicsQueueSettings)
                {
                    if (item.Value != null)
                    {
                        // Each entry goes to the instance-specific name, never to the shared q_
                        // file, so the next file load for this worker and instance reads the saved
                        // copy first.
                        filePath = pathFile + @"\" + string.Format(@"{0}_{1}_{2}_qst.cflx2", workerName, instanceNumber, item.Key);
                        using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
                        {
                            try
                            {
                                var s = new Newtonsoft.Json.JsonSerializerSettings();
                                s.Formatting = Newtonsoft.Json.Formatting.Indented;
                                writer.Write(Core.SerializeObjectToJSON(item.Value, s));
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                writer.Close();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Load Named worker settings
        /// </summary>
        /// <param name="listSettingsParams"></param>
        /// <returns></returns>
        public void LoadNamedWorkerSettings(Dictionary<string, object> listSettingsParams)
        {
            // Provides a target map when WorkerSettings was set to null.
            if (dicWorkerSettings == null) dicWorkerSettings = new Dictionary<string, object>();
            // An AllWorkerSettings entry holding a non-empty JSON string is decoded and merged in
            // place of the source map, and the other keys of listSettingsParams are ignored.
            if (listSettingsParams != null && listSettingsParams.ContainsKey("AllWorkerSettings") && listSettingsParams["AllWorkerSettings"] != null
                && listSettingsParams["AllWorkerSettings"].ToString() != "")
            {
                LoadNamedWorkerSettings(Core.DeserializeObjectFromJSON<Dictionary<string, object>>(listSettingsParams["AllWorkerSettings"].ToString()));
            }
            else
            {
                // Every WorkerSettingsParametersName name gets a key. Keys already in
                // dicWorkerSettings keep their values even if listSettingsParams has another, and
                // names absent from both are added as null.
                IEnumerable<WorkerSettingsParametersName> allParams = Enum.GetValues(typeof(WorkerSettingsParametersName)).Cast<WorkerSettingsParametersName>();
                foreach (WorkerSettingsParametersName c in allParams)
                {
                    if (!dicWorkerSettings.ContainsKey(c.ToString()))
                    {
                        if (listSettingsParams != null && listSettingsParams.ContainsKey(c.ToString()))
                            dicWorkerSettings.Add(c.ToString(), listSettingsParams[c.ToString()]);
                        else
                            dicWorkerSettings.Add(c.ToString(), null);
                    }
                }
                // After the loop every enum name is a key, so these indexers cannot miss. Only
                // null values are replaced. Calling this with null on a new instance yields all
                // defaults: EventLogRecordable true, ProcessLogListCapacity 1000,
                // ReportStatusInterval 15000, and SettingsSourceMode "Database", which SourceMode
                // parses back.
                if (dicWorkerSettings[WorkerSettingsParametersName.EventLogRecordable.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.EventLogRecordable.ToString()] = true;
                if (dicWorkerSettings[WorkerSettingsParametersName.EnviromentEvent.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.EnviromentEvent.ToString()] = "Test";
                if (dicWorkerSettings[WorkerSettingsParametersName.EventLogStorageType.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.EventLogStorageType.ToString()] = EventLogStorageType.Database.ToString();
                if (dicWorkerSettings[WorkerSettingsParametersName.ProcessLogListCapacity.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.ProcessLogListCapacity.ToString()] = 1000;
                if (dicWorkerSettings[WorkerSettingsParametersName.ReportStatusInterval.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.ReportStatusInterval.ToString()] = 15000;
                if (dicWorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()] = WorkerSettingsSourceMode.Database.ToString();
                if (dicWorkerSettings[WorkerSettingsParametersName.StorageDataType.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.StorageDataType.ToString()] = StorageDataType.xml.ToString();
                if (dicWorkerSettings[WorkerSettingsParametersName.StatsReportMode.ToString()] == null)
                    dicWorkerSettings[WorkerSettingsParametersName.StatsReportMode.ToString()] = WorkerStatsReportMode.Database.ToString();
            }
        }

        /// <summary>
        /// Creation instance of process
        /// </summary>
        /// <param name="setts"></param>
        /// <param name="prms"></param>
        /// <returns></returns>
        public virtual object CreateProcessInstance(Dictionary<string, object> setts, List<object> prms)
        {
            object obj = null;
            // Starts from success, so only a failure inside this call, including one from
            // GetAssemblyBinary, marks Result.
            _fluxResult = new FluxResult(GetCurrentMethod());

            // assembly assigned
            Assembly assembly = null;

            // flag que determina si la carga del assembly es correcta antes de crear la instancia
            bool assemblyLoadFlag = false;

            // setts must contain AssemblyLocation: the indexer throws KeyNotFoundException before
            // the try, so a missing key reaches the caller, while a null or empty value only sets
            // an error Result.
            if (setts["AssemblyLocation"] == null || setts["AssemblyLocation"].ToString() == string.Empty)
            {
                _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("Clave de configuración AssemblyLocation no es válido."));
                return null;
            }
            else
            {
                try
                {
                    string assemblyRelativePath = setts["AssemblyLocation"].ToString();
                    string fileName = string.Empty;
                    // A relative location is joined to CurrentFolder(), since Assembly.LoadFile
                    // needs an absolute path; "Proc.dll" becomes the base folder followed by
                    // Proc.dll. The cache key stays the raw setting, not this full path.
                    if (!Path.IsPathRooted(assemblyRelativePath))
                        assemblyRelativePath = CurrentFolder() + @"\" + assemblyRelativePath;
                    fileName = Path.GetFileName(assemblyRelativePath);

                    // carga el assembly en memoria en caso de no haberlo ya cargado
                    if (!assemblyList.ContainsKey(setts["AssemblyLocation"].ToString()))
                    {
                        try
                        {
                            // A present but null AssemblyTypeReading, or "localfile", loads from
                            // disk. If the key is missing or holds another value, neither branch
                            // runs, the flag stays false, and the method returns null with a
                            // success Result.
                            if (setts.ContainsKey("AssemblyTypeReading")
                                && (setts["AssemblyTypeReading"] == null || setts["AssemblyTypeReading"].ToString() == "localfile"))
                            {
                                assembly = System.Reflection.Assembly.LoadFile(assemblyRelativePath);
                                assemblyList.Add(setts["AssemblyLocation"].ToString(), assembly);
                                assemblyLoadFlag = true;
                            }
                            else if (setts.ContainsKey("AssemblyTypeReading") && setts["AssemblyTypeReading"] != null
                                && setts["AssemblyTypeReading"].ToString() == "binarydb")
                            {
                                // "binarydb" fetches the bytes by IdAssembly, using the mode read
                                // from WorkerSettings rather than the sourceMode field. The first
                                // row's AssemblyBinary column must hold a byte array.
                                DataTable dtBin = GetAssemblyBinary(
                                    (WorkerSettingsSourceMode)Enum.Parse(typeof(WorkerSettingsSourceMode), WorkerSettings[WorkerSettingsParametersName.SettingsSourceMode.ToString()].ToString())
                                    , setts["IdAssembly"].ToString());
                                if (!_fluxResult.HasError)
                                {
                                    if (dtBin != null && dtBin.Rows.Count > 0 && !dtBin.Rows[0].IsNull("AssemblyBinary"))
                                    {
                                        // Once cached, the binary is fetched only on the first
                                        // call for this location.
                                        assembly = System.Reflection.Assembly.Load((byte[])dtBin.Rows[0]["AssemblyBinary"]);
                                        assemblyList.Add(setts["AssemblyLocation"].ToString(), assembly);
                                        assemblyLoadFlag = true;
                                    }
                                    else
                                    {
                                        _fluxResult = new FluxResult(GetCurrentMethod(), new Exception("Valor binario nulo."));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A load failure is recorded and leaves the flag false, so no instance
                            // is attempted.
                            _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                        }
                    }
                    else
                    {
                        assemblyLoadFlag = true;
                    }

                    if (assemblyLoadFlag)
                    {
                        // Creates ProcessClassName with case-sensitive lookup and passes prms as
                        // constructor arguments, so prms must be non-null and match a constructor.
                        // An unknown class name yields null; other failures land in the catch
                        // below and obj stays null.
                        obj = assemblyList[setts["AssemblyLocation"].ToString()].CreateInstance(setts["ProcessClassName"].ToString(), false,
                        System.Reflection.BindingFlags.CreateInstance, null, prms.ToArray(), null, null);
                    }
                }
                catch (Exception ex)
                {
                    _fluxResult = new FluxResult(GetCurrentMethod(), ex);
                }
                return obj;
            }
        }

        /// <summary>
        /// Every settings file path and every relative AssemblyLocation is rooted here, so
        /// overriding this redirects all of them.
        /// </summary>
        public virtual string CurrentFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
