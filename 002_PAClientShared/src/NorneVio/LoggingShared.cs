namespace NorneVio
{
    public static class LoggingShared
    {
        /// <summary>
        /// Logger name shared by the NorneVio helper classes, so their lines go to one log.
        /// </summary>
        public const string SHARED_LOG_FILE_NAME = "NorneVioShared";
    }
}
