using System;
using System.IO;
using MessagesPCL;
using Newtonsoft.Json;

namespace AzureCommsCommon
{
    /// <summary>
    /// Provisions circles on the CircleSupport service.
    /// </summary>
    public static class CircleCreate
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger("CircleCreate"); } return m_log; } }

        /// <summary>
        /// Creates the circle on the service, joins this device to it and writes the CircleSAS it gets to settingsFile.
        /// csas is used as it is when given. Returns StringData1 = settingsFile on success.
        /// </summary>
        public static dtoResult ProvisionAzureNewCircle_Shared(string settingsFile, IPAWebService cs, string userID, string circleID, string publicKey, string circlePublicKey, string customerID, string customerAuthToken, CircleSAS csas)
        {
            using (MethodLoggerX.Log("ProvisionAzureNewCircle_Shared"))
            {
                dtoResult ret = new dtoResult();
                try
                {
                    string created = cs.CreateCircleWithID(userID, circleID, publicKey, circlePublicKey, customerID, customerAuthToken);

                    // The service answers either with the container name or with the dtoResult JSON of the create.
                    if (created != null && created.TrimStart().StartsWith("{"))
                    {
                        dtoResult createResult = JsonConvert.DeserializeObject<dtoResult>(created);
                        if (!createResult.Result)
                            return createResult;
                    }

                    if (csas == null)
                        csas = JoinCircle(cs, circleID, userID, customerID);

                    if (csas == null)
                    {
                        ret.MessageText = "Unable to join the new circle.";
                        return ret;
                    }

                    if (!string.IsNullOrEmpty(settingsFile))
                        File.WriteAllText(settingsFile, JsonConvert.SerializeObject(csas));

                    ret.Result = true;
                    ret.StringData1 = settingsFile;
                }
                catch (Exception e)
                {
                    ret.ThrownException = e;
                    ret.MessageText = e.Message;
                    EH.StdLogException(log, e, ReflectionHelper.PrintNameVal(() => circleID));
                }
                return ret;
            }
        }

        /// <summary>
        /// JoinCircle answers the JSON of the circle's CircleSAS; null when the answer carries no StorageSAS.
        /// </summary>
        internal static CircleSAS JoinCircle(IPAWebService cs, string circleID, string userID, string customerID)
        {
            string json = cs.JoinCircle(circleID, userID, true, true, customerID);
            CircleSAS csas = JsonConvert.DeserializeObject<CircleSAS>(json);
            if (csas == null || string.IsNullOrEmpty(csas.StorageSAS))
            {
                log.WarnFormat("JoinCircle {0} gave no CircleSAS: {1}", circleID, json);
                return null;
            }
            return csas;
        }
    }
}
