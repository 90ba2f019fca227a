/*
 * Extension methods that run an action on the thread that owns a control: a call from another
 * thread is marshalled to that thread, and otherwise the action runs right away on the caller's
 * thread.
 */
using System;

namespace PAClientShared
{
	public static class ControlHelpers
	{
		#region Logging

		static IPALog m_log;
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

		#endregion

		#region Form Control Helpers

		//https://stackoverflow.com/questions/32073617/cross-thread-operation-not-valid-control-listbox1-accessed-from-a-thread-othe
		public static void InvokeIfRequired<T>(this T control, Action<T> action) where T : System.ComponentModel.ISynchronizeInvoke
		{
			// Invoke blocks the caller until the action has finished on the control's thread.
			if (control.InvokeRequired)
			{
				control.Invoke(new Action(() => action(control)), null);
			}
			else
			{
				action(control);
			}
		}

		public static void BeginInvokeIfRequired<T>(this T control, Action<T> action) where T : System.ComponentModel.ISynchronizeInvoke
		{
			if (control.InvokeRequired)
			{
				// BeginInvoke queues the action and returns at once, so the caller does not wait
				// for it.
				control.BeginInvoke(new Action(() => action(control)), null);
			}
			else
			{
				action(control);
			}
		}

		#endregion
	}
}
