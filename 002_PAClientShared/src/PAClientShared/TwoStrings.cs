using System;

namespace PAClientShared
{
    /// <summary>
    /// A saved pair of strings; in ClientSettings.CodesAndTokens String1 is the customer code and
    /// String2 its token.
    /// </summary>
    [Serializable]
    public class TwoStrings
    {
        public string String1 { get; set; } = string.Empty;
        public string String2 { get; set; } = string.Empty;
    }
}
