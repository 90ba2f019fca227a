/*
 * Extension and static helpers that measure elapsed time, format dates and durations, and convert
 * DateTime values to and from epoch counts. Conversions to counts subtract a baseline tick count
 * and divide by ticks per unit. Successful conversions back add the count to a 1970 UTC DateTime,
 * so their results have UTC kind. The elapsed-time checks compare the input with DateTime.Now or
 * DateTime.UtcNow depending on the method, so the caller must pass a time of the matching kind.
 * The lazily created logger is used only when parsing JavaScript milliseconds fails.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace NorneVio
{
    public static class DateTimeExtensions
    {
        #region members

        private static IPALog m_log = null;

        /// <summary>
        /// Creates the logger on first access and keeps it in m_log, so later accesses reuse the
        /// same instance.
        /// </summary>
        private static IPALog log 
        {
            get
            {
                if ( m_log == null )
                {
                    m_log = Logging.GetClassLogger( "" );
                }

                return m_log;
            }
        }

        #endregion members
        #region dates

        /// <summary>
        /// Goes back 365 days per year: numYears 2 subtracts 730 days, and a negative numYears
        /// moves forward instead.
        /// </summary>
        public static DateTime YearsAgo( this DateTime dateTime, int numYears )
        {
            int daysInNumYears = 365 * numYears;
            DateTime mymy = dateTime.Subtract( new System.TimeSpan( daysInNumYears, 0, 0, 0 ) );
            return mymy;
        }

        /// <summary>
        /// Builds the month name plus an ordinal day, so March 22 gives "March 22nd". Days 11, 12
        /// and 13 fall to the default and get "th". The MMMM month name follows the current
        /// culture.
        /// </summary>
        public static string Friendly( this DateTime dt )
        {
            string suffix;
            switch ( dt.Day )
            {
                case 1:
                case 21:
                case 31:
                suffix = "st";
                break;
                case 2:
                case 22:
                suffix = "nd";
                break;
                case 3:
                case 23:
                suffix = "rd";
                break;
                default:
                suffix = "th";
                break;
            }

            return string.Format( "{0:MMMM} {1}{2}", dt, dt.Day, suffix );
        }

        #endregion dates
        #region long)_DateTime_Conversion

        /// <summary>
        /// Tick count of the 1970 UTC epoch start, subtracted by ToJavaScriptMilliseconds.
        /// </summary>
        static readonly long DatetimeMinTimeTicks = (new DateTime( 1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc )).Ticks;

        public static long ToJavaScriptMilliseconds( this System.DateTime dt )
        {
            // Converts to UTC first, so an Unspecified kind is read as local. It then divides the
            // tick difference by 10,000 ticks per millisecond, and integer division drops the
            // fraction, so 1.9999 ms becomes 1.
            return (dt.ToUniversalTime().Ticks - DatetimeMinTimeTicks) / 10000;
        }

        /// <summary>
        /// Returns DateTime.MinValue, of Unspecified kind, when the text is not a whole long
        /// number, which includes null. A parsed value outside DateTime's range makes
        /// AddMilliseconds throw.
        /// </summary>
        public static System.DateTime ToDateTimeUtcFromJavaScriptMilliseconds( this string jsMilliseconds )
        {
            var dt = System.DateTime.MinValue;

            long number = 0;

            if ( long.TryParse( jsMilliseconds, out number ) )
            {
                dt = new System.DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddMilliseconds( number );
            }
            else
            {
                // The warning carries the current method's name, taken from a stack frame,
                // together with the rejected text.
                log.WarnFormat("{0} unable to parse jsMilliseconds {1}", new StackFrame().GetMethod().Name, jsMilliseconds);
            }

            return dt;
        }

        /// <summary>
        /// ToLocalTime reads an Unspecified input as UTC, and ToJavaScriptMilliseconds converts the
        /// Local result back to UTC. Utc and Local inputs therefore give the same number as calling
        /// ToJavaScriptMilliseconds directly, while Unspecified inputs are treated as UTC. The
        /// result is returned as decimal text.
        /// </summary>
        public static string UtcToJavascriptMillisecondsLocal( this DateTime dt )
        {
            return ToJavaScriptMilliseconds(dt.ToLocalTime()).ToString();
        }
        #endregion 
        #region DateTime Extensions

        /// <summary>
        /// This modifies the datetime to return 'DEFAULT_DATE' if the dt is non-set (aka Nullable_GetValueOrDefault).
        /// </summary>
        public static DateTime GetDateNullSafe( this DateTime? dt )
        {
            DateTime date = DEFAULT_DATE;
            if ( dt.HasValue )
            {
                date = dt.Value;
            }
            return date;
        }

        /// <summary>
        /// Compares ticks only and ignores Kind; when both dates are equal, d2 is returned.
        /// </summary>
        public static DateTime GetEarlierDate( DateTime d1, DateTime d2 )
        {
            if ( d1 < d2 )
                return d1;
            return d2;
        }

        /// <summary>
        /// The threshold is inclusive, so exactly nMs elapsed counts as expired. A dt later than
        /// now gives a negative span, so the result is false for any nMs of zero or more.
        /// Subtraction ignores Kind, so dt must already be UTC.
        /// </summary>
        public static bool HasBeenMsUTC( this DateTime dt, int nMs )
        {
            bool hasExpired = false;
            if ( DateTime.UtcNow.Subtract(dt).TotalMilliseconds >= nMs )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        /// <summary>
        /// Compares against local DateTime.Now, so dt must be local; passing a UTC time shifts the
        /// result by the machine's UTC offset.
        /// </summary>
        public static bool HasBeenMinutes( this DateTime dt, int nMins )
        {
            bool hasExpired = false;
            if ( DateTime.Now.Subtract( dt ).TotalMinutes >= nMins )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        /// <summary>
        /// TotalMinutes is fractional: a dt 90 seconds ago gives 1.5, which with nMins 1 returns
        /// true.
        /// </summary>
        public static bool HasBeenMinutesUTC( this DateTime dt, int nMins )
        {
            bool hasExpired = false;
            if ( DateTime.UtcNow.Subtract( dt ).TotalMinutes >= nMins )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        /// <summary>
        /// With a local dt 59 minutes ago, TotalHours is about 0.983, so n 1 returns false.
        /// </summary>
        public static bool HasBeenHours( this DateTime dt, int n )
        {
            bool hasExpired = false;
            if ( DateTime.Now.Subtract( dt ).TotalHours >= n )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        public static bool HasBeenHoursUTC( this DateTime dt, int n )
        {
            bool hasExpired = false;
            if ( DateTime.UtcNow.Subtract( dt ).TotalHours >= n )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        /// <summary>
        /// TotalSeconds is fractional: 2.5 seconds elapsed with n 3 returns false.
        /// </summary>
        public static bool HasBeenSeconds( this DateTime dt, int n )
        {
            bool hasExpired = false;
            if ( DateTime.Now.Subtract(dt).TotalSeconds >= n )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        public static bool HasBeenSecondsUTC( this DateTime dt, int n )
        {
            bool hasExpired = false;
            if ( DateTime.UtcNow.Subtract(dt).TotalSeconds >= n )
            {
                hasExpired = true;
            }

            return hasExpired;
        }

        /// <summary>
        /// This is the fallback returned by GetDateNullSafe for null. It has Unspecified kind, and
        /// because it is public and not readonly, any assignment changes the fallback for every
        /// caller.
        /// </summary>
        public static DateTime DEFAULT_DATE = new DateTime(2016, 1, 1, 12, 0, 0);


        #endregion

        public static long ToMicroseconds(this DateTime dt)
        {
            // The result is in microseconds since 1970. One tick is 100 ns, so ten ticks make one microsecond.
            // The input's kind is ignored.
            return (dt.Ticks - (new DateTime(1970, 1, 1)).Ticks) / 10;
        }

        /// <summary>
        /// Divides by 10,000,000 ticks per second after subtracting a fixed tick baseline. Kind is
        /// ignored, and integer division drops any fraction of a second.
        /// </summary>
        public static long ToEpoch(this DateTime dt)
        {
            return (dt.Ticks - 621355968000000000) / 10000000;
        }
    
        /// <summary>
        /// Parses with ConvertSafe.ToInt64, passing 0 as its second argument, then adds the seconds
        /// to a UTC epoch. The result has UTC kind, and AddSeconds throws if the sum leaves
        /// DateTime's range.
        /// </summary>
        public static DateTime ConvertUnixEpochTime( string seconds )
        {
            long secondsSinceEpoch = ConvertSafe.ToInt64( seconds, 0 );
            DateTime epoch = new DateTime( 1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc );
            DateTime dt = epoch.AddSeconds( secondsSinceEpoch );
            return dt;
        }

        public static DateTime ConvertUnixEpochTime( long seconds )
        {
            DateTime epoch = new DateTime( 1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc );
            DateTime dt = epoch.AddSeconds( seconds );
            return dt;
        }

        /// <summary>
        /// TimeSpan.Hours only runs from 0 to 23, so whole days are not printed: 90,000,000 ms (25
        /// hours) gives "1 hours 0 minutes 0 seconds 0 Milliseconds ".
        /// </summary>
        public static string MillisecondsToHoursMinutesSeconds( this long ms ) 
        {
            return DateTimeExtensions.FormatToHoursMinutesSeconds( TimeSpan.FromMilliseconds( ms ) );

        }


        /// <summary>
        /// Skips leading zero units, but once any unit is written every smaller one is written too,
        /// because sb.Length is then nonzero. Each unit ends with a space, so 61,005 ms gives "1
        /// minutes 1 seconds 5 Milliseconds ".
        /// </summary>
        public static string FormatToHoursMinutesSeconds( this TimeSpan obj ) 
        {
            StringBuilder sb = new StringBuilder();

            if (obj.Hours != 0)
            {
                sb.Append(obj.Hours);
                sb.Append(" ");
                sb.Append("hours");
                sb.Append(" ");
            }

            if (obj.Minutes != 0 || sb.Length != 0)
            {
                sb.Append(obj.Minutes);
                sb.Append(" ");
                sb.Append("minutes");
                sb.Append(" ");
            }

            if (obj.Seconds != 0 || sb.Length != 0)
            {
                sb.Append(obj.Seconds);
                sb.Append(" ");
                sb.Append("seconds");
                sb.Append(" ");
            }

            if (obj.Milliseconds != 0 || sb.Length != 0)
            {
                sb.Append(obj.Milliseconds);
                sb.Append(" ");
                sb.Append("Milliseconds");
                sb.Append(" ");
            }

            // The builder is still empty for spans under 1 ms and for whole days: exactly 24 hours
            // gives "0 Milliseconds", with no trailing space.
            if (sb.Length == 0)
            {
                sb.Append(0);
                sb.Append(" ");
                sb.Append("Milliseconds");
            }

            return sb.ToString();

        }

    }
}
