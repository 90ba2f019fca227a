namespace PAClientShared
{
    public class DevConstants
    {
        // if you are going to test both a client and a server we normally run on different machines and use different IPs
        // for testing both a client and server on the same dev machine use this constant which must be set in each client or service - 
        //  DO NOT SHIP WITH THIS SET TO TRUE
        public const bool USE_DEV_DEFAULT_UDP_ADDRESS = false;
        public const string DEV_DEFAULT_UDP_ADDRESS = "203.0.113.10";

        // DO NOT ship this value as true
        public const bool DEV_CONSOLE_WRITELINE_ALL_LOGGING = true; // do we log console text also for all logger calls
        // FTP SERVER
        public const string DEV_FTP_SERVER = "172.26.2.7:65221";
        public const string DEV_FTP_FOLDER = "upload";
        public const string DEV_FTP_USER = "devuser";
        public const string DEV_FTP_PW = "MUST-BE-SET";
    }

}
