/*
 * Classifies a file path into a PaFileType, first by extension and then by a dot-separated name
 * pattern, falling back to Other.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;

using MessagesPCL;

namespace PAClientShared
{
    public class PaFileTypeUtil
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }
        //........................................................

        public static PaFileType GetPaFileType(string fullPath)
        {
            var ret = PaFileType.Other;
            try
            {
                // ToLower makes the match case-insensitive, so ".MPF" counts. A null path gives a
                // null extension, the ToLower call throws, and the catch leaves the result as
                // Other.
                var extension = Path.GetExtension(fullPath).ToLower();
                switch (extension)
                {
                    case ".mpf":
                        ret = PaFileType.MasterProfile;
                        break;
                    case ".pvm":
                        ret = PaFileType.Pvm;
                        break;
                    case ".ntf":
                        ret = PaFileType.MpfNotifDismissals;
                        break;
                }
                //------------
                if (ret == PaFileType.Other)
                {
                    // Only reached when no extension matched. Example: "SYS.abc.FMAP.dat" splits
                    // into SYS, abc, FMAP and dat, four parts with SYS first and FMAP third, so it
                    // becomes SysFmap. "SYS.FMAP.dat" has three parts and stays Other.
                    var fileNameParts = Regex.Split(Path.GetFileName(fullPath), @"\.");
                    if (fileNameParts.Length >= 4)
                    {
                        if (fileNameParts[0].EqualsInsensitive("SYS"))
                        {
                            if (fileNameParts[2].EqualsInsensitive("FMAP"))
                            { ret = PaFileType.SysFmap; }
                        }
                    }
                }
            }
            catch (Exception ex) 

            { 
                EH.StdLog("Unexpected problem identifying incoming file type",
                          log, 70000, ex, true, null, ReflectionHelper.PrintNameVal(() => fullPath));
            }
            return ret;
        }
    }
}
