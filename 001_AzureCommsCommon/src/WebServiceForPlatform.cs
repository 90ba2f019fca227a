using PAClientShared;
using MessagesPCL;

using AzureCommsDroid;
using AzureCommsDroid.net.azurewebsites.padt3website;

namespace AzureCommsCommon {
    /// <summary>
    /// This class is specialized for Xamarin Android.
    /// </summary>
    public class WebServiceForPlatform {
        private static IPALog m_log = null;
        private static IPALog log {
            get {
                // The logger is created on first use and cached; concurrent first calls may each
                // create one, with the last assignment kept.
                if (m_log == null) {
                    m_log = Logging.GetClassLogger("");
                }
                return m_log;
            }
        }

        // client side interface to the CircleSupport web service
        public static IPAWebService GetCircleSupportWS() {
            CircleSupport cs = new CircleSupport();
            // A new client is built on every call, so each proxy owns its own instance.
            log.Info("CloudSupport URL: " + cs.Url);
            return new CircleSupportIProxy(cs);  // interface to the callee web service
        }
    }
}
