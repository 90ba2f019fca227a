using System;

namespace PAClientShared
{
    /// <summary>
    /// The clock the code reads through G.TimeFix.UtcNow. Nothing in the code measures or sets a
    /// clock-skew correction, so it is the device's UTC time.
    /// </summary>
    public class TimeFixer
    {
        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
