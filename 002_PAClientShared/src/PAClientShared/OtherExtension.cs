/*
 * Dictionary extension that returns a value's text, or an empty string when the key is missing.
 * Any exception during the lookup is logged and also gives an empty string.
 */
using System;
using System.Collections.Generic;

namespace PAClientShared
{
	public static class OtherExtension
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


		public static string GetValueToStringMissingSafe(this Dictionary<string,object>dict, string key)
		{
			string s = String.Empty;
			object ob = null;
			try
			{
				if (dict.TryGetValue(key, out ob))
				{
					// A null stored value throws on ToString. The catch logs it, and the method
					// returns the empty string. A null dict or null key is handled the same way.
					s = ob.ToString();
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => key));
			}


			return s;
		}
	}
}
