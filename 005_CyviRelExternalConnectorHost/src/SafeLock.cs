using System;
using System.Threading;

namespace CyviRel.ExternalConnectorHost
{
	
	public static class SafeLock
	{

		/// <summary>
		/// Helper function to safely lock and automatically release using a timeout.
		/// </summary>
		/// <param name="lockObj">The lock to enter.</param>
		/// <param name="timeout">How long to wait for the lock.</param>
		/// <param name="action">The action to execute.</param>
		public static void Lock(object lockObj, int timeout, Action action)
		{
			// The timeout is in milliseconds: -1 waits forever and 0 tries once. The lock is
			// released even if the action throws.
			if (Monitor.TryEnter(lockObj, timeout))
			{
				try
				{
					action();
				}
				finally
				{
					Monitor.Exit(lockObj);
				}
			}
			else
			{
				// On timeout the action is not run.
				throw new TimeoutException("Failed to enter lock within the timeout period.");
			}
		}
	}
}
