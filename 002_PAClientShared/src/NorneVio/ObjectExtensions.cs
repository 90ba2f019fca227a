/*
 * Extension helpers that give any object null-tolerant string and bool conversions, JSON text and
 * a deep copy. The null-safe methods test for null before calling ToString or casting, and return
 * an empty string or false instead of throwing. ToJson serializes with Json.NET, and on failure it
 * logs through a lazily created logger and returns the exception message. DeepClone copies an
 * object by a BinaryFormatter round trip through memory.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace NorneVio
{
    public static class ObjectExtensions
    {
        #region NullSafe

        /// <summary>
        /// Returns true for null, or when StringExtension.IsNullEmpty accepts the object's ToString
        /// text.
        /// </summary>
        public static bool NullSafeIsEmptyString( this object obj )
        {
            return (obj == null || StringExtension.IsNullEmpty( obj.ToString() ));
        }

        /// <summary>
        /// Extension form of ReflectionHelper.PrintNameVal; the object it is called on is not used,
        /// the expression gives both name and value.
        /// </summary>
        public static string PrintNameVal<T>( this object obj, Expression<Func<T>> expr, bool basicFormat = false )
        {
            return ReflectionHelper.PrintNameVal(expr, basicFormat);
        }

        public static string NullSafeToString( this object obj )
        {
            if ( obj == null )
            {
                return string.Empty;
            }

            return obj.ToString();
        }

        public static string NullSafeTrim( this object obj )
        {
            if ( obj == null )
            {
                return string.Empty;
            }

            return obj.ToString().Trim();
        }

        /// <summary>
        /// Removes only charToTrim from both ends, not whitespace: "xxabcx" trimmed with 'x' gives
        /// "abc".
        /// </summary>
        public static string NullSafeTrim( this object obj, char charToTrim )
        {
            if ( obj == null )
            {
                return string.Empty;
            }

            return obj.ToString().Trim( charToTrim );
        }

        /// <summary>
        /// Only a boxed bool gets through the cast; a string such as "true" or an int 1 throws
        /// InvalidCastException.
        /// </summary>
        public static bool NullSafeToBool( this object obj )
        {
            if ( obj == null )
            {
                return false;
            }

            bool b = ( bool )obj; // throws if not a bool
            return b;
        }

        #endregion NullSafe

        #region ToJson

        private static IPALog m_log = null;

        /// <summary>
        /// Creates the logger on first access, and later accesses reuse it.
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

         /// <summary>
         /// Serializes with JsonConvert's default settings. On failure it returns the exception
         /// message in place of JSON, so the caller receives a string that is not JSON.
         /// </summary>
         public static string ToJson( this object obj, Formatting fmt = Formatting.Indented )
        {
            string s = String.Empty;
            try
            {
                s = JsonConvert.SerializeObject( obj );
            }
            catch ( Exception e )
            {
                s = e.Message;
                EH.StdLogException( log, e );
            }

            return s;
        }

        #endregion ToJson

        #region DeepClone

        /// <summary>
        /// The copy goes through BinaryFormatter, so source and every object it references must be
        /// marked serializable or Serialize throws. The clone comes back typed as object, and the
        /// caller must cast it.
        /// </summary>
        public static object DeepClone( this object source )
        {
            object clone = null;
            using (MemoryStream m = new MemoryStream())
            {
                BinaryFormatter b = new BinaryFormatter();
                b.Serialize(m, source); // Serialize org
                // Rewinds the stream so Deserialize reads from the start; left at the end, it
                // would find no data and throw.
                m.Position = 0;
                clone = b.Deserialize(m);
            }

            return clone;
        }

        #endregion
    }
}
