/*
 * Persists settings objects as indented JSON, keeping a .bak copy of the same text beside the
 * file. LoadJsonObject builds a blank T only to learn its file path, refills a zero-length file
 * from the .bak, and hands off to LoadOrNew, which reads the file, falls back to the .bak or saves
 * fresh defaults. Save serializes the whole object under a named mutex keyed on the file path and
 * writes both files, so the .bak mirrors the last successful save. The path fields are not
 * serialized, so every load path sets them again through SetJsonFilePath before the object is
 * saved.
 */
using System;
using System.IO;

namespace PAClientShared
{
    [Serializable]
    public abstract class BasePersistedJson : IBasePersistedJson
    {
        static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; }
        }

        static IPALog m_log = null; 

        #region Constructor
        public BasePersistedJson()
        {
        }
        #endregion Constructor

        #region Load Functions
        /// <summary>
        /// Not written to JSON; after each load LoadOrNew sets it again from the path actually
        /// read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        protected string JsonFileName = "";

        [Newtonsoft.Json.JsonIgnore]
        protected string JsonFilePath = "";

        /// <summary>
        /// Returns default(T), null for class types, only when building T or reading its path
        /// throws, since LoadOrNew handles its own errors.
        /// </summary>
        public static T LoadJsonObject<T>() where T : IBasePersistedJson, new()
        {
            T retObject = default(T); 
            string filepath = string.Empty; 
            try
            {
                bool loaded = false;
                // This instance exists only to supply the path, so derived constructors must set
                // JsonFilePath; GetJsonFilePath only logs an empty one.
                T newObject = new T();
                filepath = newObject.GetJsonFilePath();

                // Problem resolutionhack
                if (File.Exists(filepath) && new FileInfo(filepath).Length == 0)
                {
                    // zero length file
                    Console.WriteLine("************** EMPTY JSON FILE!!!!Will try using BAK file  " + filepath);
                    // The .bak is copied over the empty file first, so LoadOrNew parses its
                    // contents instead of treating the file as corrupt.
                    Paths.SafeCopy(Path.ChangeExtension(filepath,"bak"),filepath);
                }



                retObject = LoadOrNew<T>(ref loaded, ref newObject, filepath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return retObject; 
        }

        /// <summary>
        /// loaded tells apart a real load from a fallback. When the file holds "null" or fails to
        /// parse, a parsable .bak is used and saved back; otherwise, or when the file is missing,
        /// it is replaced with defaults, which overwrites the file and its .bak.
        /// </summary>
        private static T LoadOrNew<T>(ref bool loaded, ref T loadedObject, string jsonPath) where T : IBasePersistedJson, new()
        {
            try
            {
                if (File.Exists(jsonPath))
                {
                    loadedObject = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(jsonPath));

                    if (loadedObject != null)
                    {
                        // Deserialization skips the ignored path fields, so they are restored
                        // here; without this a later Save would target an empty path.
                        loadedObject.SetJsonFilePath(jsonPath); 
                        loaded = true;
                    }
                    else
                    {
                        log.ErrorFormat("The JSON file is corrupt: {0}",jsonPath);
                    }


                }
                else
                {
                    log.InfoFormat("The JSON file does not exist: {0}", jsonPath);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ()=>jsonPath); 
               }

            string bakPath = Path.ChangeExtension(jsonPath, "bak");
            // Only a file that exists but yielded no object is recovered from the .bak; a missing
            // main file goes straight to defaults even if a .bak exists.
            if (!loaded && File.Exists(jsonPath) && File.Exists(bakPath))
            {
                try
                {
                    loadedObject = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(bakPath));
                    if (loadedObject != null)
                    {
                        loadedObject.SetJsonFilePath(jsonPath);
                        loadedObject.Save();
                        loaded = true;
                    }
                }
                catch (Exception ex)
                {
                    EH.StdLogException(log, ex, ()=>bakPath);
                }
            }

            if (!loaded)
            {
                log.InfoFormat("{0} was null, defaulting values.  {1}",new System.Diagnostics.StackFrame().GetMethod().Name, jsonPath);
                loadedObject = new T();
                loadedObject.SetJsonFilePath(jsonPath); 
                loadedObject.Save();
            }

            return loadedObject;
        }


        public bool SaveIfNoExist()
        {
            bool ret = false;
            try
            {
                bool createFile = false;
                // The existence check runs under the path mutex, which is released before Save
                // takes the same named mutex itself.
                using (var mut = new PaMutex(JsonFilePath, PaConstants.Threading.MUTEX_SHORT_WAIT))
                {
                    Paths.EnsureFolderExistsForFile(JsonFilePath);
                    if (!File.Exists(JsonFilePath))
                        createFile = true;
                }

                if (createFile)
                    Save();

                // True means no exception was thrown; Save reports failure through its return
                // value, which is not checked here.
                ret = true; 
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ()=>JsonFilePath);
            }

            return ret; 
        }

        /// <summary>
        /// Save
        /// </summary>
        public bool Save()
        {
            bool ret = false; 
            try
            {

                using (var mut = new PaMutex(JsonFilePath, PaConstants.Threading.MUTEX_SHORT_WAIT))
                {
                    var timX = new ElapsedTimer("saving " + Path.GetFileName(JsonFilePath));
                    var jsonText = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
                    Paths.EnsureFolderExistsForFile(JsonFilePath);
                    // The main file is written before the .bak, so if this write throws, the .bak
                    // still holds the previous save and false is returned.
                    File.WriteAllText(JsonFilePath, jsonText);
                    log.DebugFormat("**** Saved {0} with {1} bytes", JsonFilePath, new FileInfo(JsonFilePath).Length.ToString());
                    File.WriteAllText(Path.ChangeExtension(JsonFilePath, "bak"), jsonText);
 
                }

                ret = true; 
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ()=>JsonFilePath);

            }

            return ret; 
        }

        public string GetJsonFilePath()
        {
            // An empty path is only logged; the empty string is still returned.
            if (JsonFilePath.IsNullEmpty())
            {
                EH.StdLog("JsonFilePath must be set by the host app", log);
            }

            return JsonFilePath;
        }

        public virtual void SetJsonFilePath(string path)
        {
            JsonFilePath = path;
            JsonFileName = Path.GetFileName(path); 
        }

        #endregion Load Functions
    }
}
