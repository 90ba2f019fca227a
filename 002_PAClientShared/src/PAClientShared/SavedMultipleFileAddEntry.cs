/*
 * Containers for files added in one go. SavedMultipleFileAddEntry holds their paths and
 * drag-and-drop details, and FileDragDropInfo stores one dropped file's name, size, type and
 * Base64 content.
 */
using System;
using System.Collections.Generic;

namespace PAClientShared
{
    [Serializable]
    public class SavedMultipleFileAddEntry
    {
        public List<string> FilesFullPath = new List<string>(); //used for drag drop only
        public List<FileDragDropInfo> FilesDragDropInfo = new List<FileDragDropInfo>(); //for drag drop only
    }

    [Serializable]
    public class FileDragDropInfo
    {
        public int DragDropSize;
        public string DragDropFileName = string.Empty;
        public string DragDropBase64 = string.Empty;
        public string DragDropType = string.Empty;

        public override string ToString()
        {
            // Reports the length of the Base64 text instead of the text itself.
            return string.Format("name:{0} size:{1} type:{2} base64_len{3}", DragDropFileName, DragDropSize, DragDropType, DragDropBase64.NullSafeToString().Length);
        }
    }
}
