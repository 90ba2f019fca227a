/*
 * Captures the map ID, name and size of a FileRecord and turns them into JSON text. A null record
 * yields an empty string instead of JSON.
 */
using System;

using MessagesPCL;

using Newtonsoft.Json;

namespace PAClientShared
{
    [Serializable]
    public class FileDetailsForMessage
    {
        public string       FDFM_FmapID = string.Empty;
        public string       FDFM_FileName = string.Empty;
        public long         FDFM_FileSize;

        public FileDetailsForMessage() { }
        public FileDetailsForMessage(FileRecord fileRec)
        {
            FDFM_FmapID = fileRec.FmapID;
            FDFM_FileName = fileRec.FileName;
            FDFM_FileSize = fileRec.FileSize;
        }

        public static string FileDetailsJson(FileRecord fileRec)
        {
            string json = string.Empty;
            // Without this check the constructor would dereference null; callers get string.Empty
            // to test against instead.
            if (fileRec != null)
            { json = JsonConvert.SerializeObject(new FileDetailsForMessage(fileRec)); }
            return json;
        }
    }
}
