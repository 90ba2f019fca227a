/*
 * Conversion helpers that catch exceptions and report failure through a default value or a false
 * return. The reason for a failure is logged only for Guid, string and file-time conversion.
 */
using System;

namespace PAClientShared
{
	/// <summary>
	///     Safe convertors.  These wont throw exceptions
	/// </summary>
	public class ConvertSafe
	{
		static IPALog m_log = null;
		static IPALog log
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

		public static bool ToGuid(object o, out Guid guid)
		{
			
			guid = Guid.Empty;

			try
			{
				// A null o throws NullReferenceException here. That exception is caught below, so
				// the method returns false with guid left as Guid.Empty.
				guid = new Guid(o.ToString());
				return true;
			}
			catch (Exception ex)
			{
				log.WarnFormat("Guid conversion failed {0}   {1}", o, ex);
				return false;
			}
		}


		public static decimal ToDecimal(object o, decimal nDefault)
		{
			decimal val = nDefault;

			try
			{
				// Convert.ToDecimal(null) returns 0 rather than throwing, so a null input gives 0,
				// not nDefault. ToInt32 and ToInt64 below behave the same way.
				val = Convert.ToDecimal(o);
			}
			catch
			{
			}

			return val;
		}

		public static int ToInt32(object o, int nDefault = 0)
		{
			int val = nDefault;

			try
			{
				val = Convert.ToInt32(o);
			}
			catch
			{
			}


			return val;
		}



		public static long ToInt64(object o, long nDefault = 0)
		{
			long val = nDefault;

			try
			{
				val = Convert.ToInt64(o);
			}
			catch
			{
			}


			return val;
		}

		public static double ToDouble(object o, double nDefault = (double)0)
		{
			double val = nDefault;

			try
			{
				double parsed;
				// TryParse uses the current culture, so "1,5" can parse differently on different
				// machines. A null o throws on ToString and falls back to nDefault.
				if (Double.TryParse(o.ToString(), out parsed))
				{
					val = parsed;
				}
			}
			catch
			{
			}

			return val;
		}

		public static bool ToBool(object o, bool def)
		{
			bool b = def;

			try
			{
				// Trimmed "1" and "0" are checked first because Boolean.TryParse accepts only
				// "true" or "false". If o is null, the else branch throws, and the catch returns
				// def.
				if ((o != null) && (o.ToString().Trim() == "1"))
				{
					b = true;
				}
				else if ((o != null) && (o.ToString().Trim() == "0"))
				{
					b = false;
				}
				else
				{
					bool parsed;
					if (Boolean.TryParse(o.ToString(), out parsed))
					{
						b = parsed;
					}
				}
			}
			catch (Exception)
			{
			}

			return b;
		}

		public static bool ToInt32(object o, out int nInt)
		{
			nInt = 0;

			try
			{
				int nIntTmp = Convert.ToInt32(o);
				nInt = nIntTmp;
				return true;
			}
			catch 
			{
				return false;
			}
		}

		
		public static bool ToInt64(object o, out long nInt)
		{
			nInt = 0;

			try
			{
				long nIntTmp = Convert.ToInt64(o);
				nInt = nIntTmp;
				return true;
			}
			catch
			{
				return false;
			}
		}

		
		public static bool ToString(object o, out string sOut)
		{
			sOut = string.Empty;

			try
			{
				sOut = o.ToString();
				return true;
			}
			catch(Exception ex)
			{
				log.WarnFormat("Failed converting object to string - isnull {0}   {1}",o == null, ex);
				return false;
			}
		}

		public static bool ToInt64FromHex(string p, out long nInt)
		{
			nInt = 0;

			try
			{
				// Base 16 parsing: "ff" gives 255. Bad hex digits or overflow are caught, and the
				// method returns false with nInt left at 0.
				long nIntTmp = Convert.ToInt64(p,16);
				nInt = nIntTmp;
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static DateTime ToDateTimeUtcFromFileTimeUtc(object p)
		{
			DateTime dt = G.TimeFix.UtcNow;
			try
			{

				// The unbox only works when p is a boxed ulong. A boxed long or int throws
				// InvalidCastException, and the method then returns the current UTC time captured
				// above.
				dt = DateTime.FromFileTimeUtc((long)(ulong)p);
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => p));				
			}
			
			return dt;
		}
	}
}
