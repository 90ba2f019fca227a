/*
 * Number helpers for clamping, grouping digits, byte-size text and percentages. The size
 * formatters log any exception and return the plain number text instead.
 */
using System;

namespace PAClientShared
{
	public static class NumberExtension
	{
		static IPALog m_log = null;
		static IPALog log
		{
			get { return m_log ?? (m_log = Logging.GetClassLogger("")); }
		}

		public static int LimitToRange(this int value, int inclusiveMinimum, int inclusiveMaximum)
		{
			// The minimum is checked first, so when the minimum is above the maximum, the minimum
			// is returned.
			if (value < inclusiveMinimum)
			{
				return inclusiveMinimum;
			}
			if (value > inclusiveMaximum)
			{
				return inclusiveMaximum;
			}

			return value;
		}


		/// <summary>
		///     Like 1,500,000,000
		/// </summary>
		/// <param name="num"></param>
		/// <returns></returns>
		public static string GetWithCommas(this long num)
		{
			string s = num.ToString();
			try
			{
				s = String.Format("{0:n0}", num);
			}
			catch(Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => num));
			}
			return s;
		}

		/// <summary>
		///     Like 1,500.0 MB
		/// </summary>
		/// <param name="num"></param>
		/// <returns></returns>
		public static string GetMb(this long num)
		{
			string s = num.ToString();
			try
			{
				// Divides by 1024 twice. 1,572,864 bytes gives 1.5, shown as "1.5 MB". The
				// "#,###0.0" format adds grouping and one decimal place.
				Decimal dx = ((Decimal)num) / 1024 / 1024;
				var dxFriendly = dx.ToString("#,###0.0");
				s = string.Format("{0} MB", dxFriendly);
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => num));
			}
			return s;
		}

		public static string GetKb(this long num)
		{
			string s = num.ToString();
			try
			{
				Decimal dx = ((Decimal)num) / 1024;
				// No decimal places, so the value is rounded. For example, 1,000 bytes is 0.977
				// and shows as "1 KB".
				var dxFriendly = dx.ToString("#,####0");
				s = string.Format("{0} KB", dxFriendly);
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => num));
			}
			return s;
		}

		public static string GetGb(this long num)
		{
			string s = num.ToString();
			try
			{
				Decimal dx = ((Decimal)num) / 1024 / 1024 / 1024;
				var dxFriendly = dx.ToString("#,###0.0");
				s = string.Format("{0} GB", dxFriendly);
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => num));
			}
			return s;
		}

		/// <summary>
		///     Auto GB, MB, KB as appropriate
		/// </summary>
		/// <param name="n"></param>
		/// <returns></returns>
		public static string GetFriendly(this int n)
		{
			return GetFriendly((long)n);
		}

		/// <summary>
		///     Auto GB, MB, KB as appropriate
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public static string GetFriendly(this long p)
		{
			string s = p.ToString();

			// The comparisons are strict. Exactly 1,073,741,824 bytes takes the MB branch and
			// shows "1,024.0 MB". Everything up to 1 MB, including zero and negative values, is
			// shown in KB.
			if (p > (1024*1024*1024)) //> 1 GB
			{
				s = String.Format("{0}", p.GetGb());
			}
			else if (p > (1024 * 1024))		//> 1MB
			{
				s = String.Format("{0}", p.GetMb());
			}
			else
			{
				s = string.Format("{0}", p.GetKb());
			}

			return s;
		}


		/// <summary>
		///     Int percent from the A and B values
		/// </summary>
		/// <param name="totalCount"></param>
		/// <param name="soFarDoneCount"></param>
		/// <returns></returns>
		public static int PercentDone(long totalCount, long soFarDoneCount)
		{
			int percentDone = 0;

			try
			{
				if (totalCount > 0)
				{
					// Computes the remaining fraction and subtracts it from 100. For total 200 and
					// done 50: 150 / 200 = 0.75, which gives 75, and the result is 100 − 75 = 25.
					// Convert.ToInt32 rounds to the nearest even number at .5.
					percentDone = 100 - Convert.ToInt32(((float)(totalCount - soFarDoneCount) / (float)totalCount) * 100);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => totalCount), ReflectionHelper.PrintNameVal(() => soFarDoneCount));				
			}

			return percentDone;
		}

		/// <summary>
		///     Int percent from the A and B values
		/// </summary>
		/// <param name="totalNeeded"></param>
		/// <param name="totalDoneSoFar"></param>
		/// <returns></returns>
		public static int GetPercentDoneInt(this long totalNeeded, long totalDoneSoFar)
		{
			int p = 0;

			try
			{
				// With a total of 0 or less, the result stays 0. Nothing limits the result, so
				// done 300 of total 200 returns 150.
				if (totalNeeded > 0)
				{
					p = Convert.ToInt32(((float)(totalDoneSoFar) / (float)totalNeeded) * 100);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => totalNeeded), ReflectionHelper.PrintNameVal(() => totalDoneSoFar));				
			}

			return p;
		}

		/// <summary>
		///     Float percent from the A and B values
		/// </summary>
		/// <param name="totalCount"></param>
		/// <param name="soFarDoneCount"></param>
		/// <returns></returns>
		public static float PercentDoneAsFloat(long totalCount, long soFarDoneCount)
		{
			float percentDone = (float)0;

			try
			{
				if (totalCount > 0)
				{
					// Returns a fraction, not a percentage: 50 of 200 gives 0.25.
					percentDone = ((float)soFarDoneCount / (float)totalCount);
				}

			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => totalCount), ReflectionHelper.PrintNameVal(() => soFarDoneCount));				
			}

			return percentDone;
		}
	}
}
