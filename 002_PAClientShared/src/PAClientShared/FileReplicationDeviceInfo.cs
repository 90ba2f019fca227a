using System;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Used by a host to describe the files it wants to download into various circle apps
    /// </summary>
    [Serializable]
    public class FileReplicationDeviceInfo
    {
        private static IPALog m_log = null;
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }

                return m_log;
            }
        }

        /// <summary>
        /// Builds the "appId-uniqueId" key, e.g. appId "a1" and uniqueId "42" give "a1-42". No
        /// escaping is done, so a hyphen inside appId can make two different pairs produce the same
        /// key.
        /// </summary>
        public static string GetKeyCirclePlusId(string appId, string uniqueId)
        {
            var keyCircleIDPaDocumentID = string.Format("{0}-{1}", appId, (uniqueId));
            return keyCircleIDPaDocumentID;
        }

        /// <summary>
        /// Describes which files should be cached to a file ** THE DEFAULT IS TO CACHE FILES ** WE DONT THINK YOU"RE GOING TO WANT TO
        /// OVERRIDE THE DEFAULTS ON THAT.
        /// </summary>
        public FileReplicateBehavior FileReplicationBehavior;
        public string AppId = string.Empty;
        public string ObjectId = string.Empty;
        public PaObjectType ObjectType;

        /// <summary>
        /// ObjectType goes through GetStringValue rather than the enum name, so the text matches
        /// the string form used for that type elsewhere.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - behavior:{1}  appid:{2} type:{3} objectID:{4}", this.GetType().Name, this.FileReplicationBehavior, this.AppId, this.ObjectType.GetStringValue(), this.ObjectId);
        }
    }
}
