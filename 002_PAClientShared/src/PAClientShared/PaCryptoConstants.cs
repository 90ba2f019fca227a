namespace PAClientShared
{
    public static class PaCryptoConstants
    {
        /// <summary>
        /// RSA key size in bits for device keys and invite signatures.
        /// </summary>
        public const int RSA2kBits = 2048;
    }
}
