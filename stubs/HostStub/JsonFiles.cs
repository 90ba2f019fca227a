/*
 * Keeps each named store as one indented JSON file; a missing file loads as a new object, and each
 * save replaces the file through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace HostStub
{
    /// <summary>
    /// State of the stand-in: one JSON file per store under the data folder.
    /// </summary>
    public class JsonFiles
    {
        readonly string m_dir;

        public JsonFiles(string dir)
        {
            m_dir = dir;
            Directory.CreateDirectory(dir);
        }

        public string Folder { get { return m_dir; } }

        public T Load<T>(string name) where T : new()
        {
            string path = Path.Combine(m_dir, name + ".json");
            if (!File.Exists(path))
                return new T();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
        }

        /// <summary>
        /// Maps keyed by ids match their keys case-insensitively.
        /// </summary>
        public Dictionary<string, T> LoadMap<T>(string name)
        {
            return new Dictionary<string, T>(Load<Dictionary<string, T>>(name), StringComparer.OrdinalIgnoreCase);
        }

        public void Save(string name, object value)
        {
            string path = Path.Combine(m_dir, name + ".json");
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Formatting.Indented));
            File.Move(tmp, path, true);
        }

        public void AppendLine(string fileName, string line)
        {
            File.AppendAllText(Path.Combine(m_dir, fileName), line + Environment.NewLine);
        }
    }
}
