using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.GroundLink
{
	/// <summary>
	/// Runs one pending action after a delay: scheduling another replaces the pending one, so of
	/// requests that come in quick succession only the last runs.
	/// </summary>
	public class Debouncer
	{
		private readonly object syncLock = new object();

		/// <summary>
		/// Cancels the pending action; null when none is pending.
		/// </summary>
		private CancellationTokenSource pending;

		private bool enabled = true;

		/// <summary>
		/// Runs the action after the delay in milliseconds, in place of any pending action. While
		/// the debouncer is disabled, nothing is scheduled.
		/// </summary>
		public virtual void Schedule( Action action, int delayMilliseconds )
		{
			lock ( this.syncLock )
			{
				this.CancelPending();
				if ( !this.enabled )
					return;

				var cancellation = new CancellationTokenSource();
				this.pending = cancellation;
				Task.Delay( Math.Max( 0, delayMilliseconds ), cancellation.Token ).ContinueWith( t =>
				{
					lock ( this.syncLock )
					{
						// Replaced or canceled meanwhile.
						if ( this.pending != cancellation )
							return;
						this.pending = null;
					}
					action();
				}, TaskContinuationOptions.OnlyOnRanToCompletion );
			}
		}

		/// <summary>
		/// Cancels the pending action.
		/// </summary>
		public virtual void Cancel()
		{
			lock ( this.syncLock )
				this.CancelPending();
		}

		/// <summary>
		/// Lets actions be scheduled again.
		/// </summary>
		public virtual void Enable()
		{
			lock ( this.syncLock )
				this.enabled = true;
		}

		/// <summary>
		/// Cancels the pending action and ignores scheduling until enabled again.
		/// </summary>
		public virtual void Disable()
		{
			lock ( this.syncLock )
			{
				this.enabled = false;
				this.CancelPending();
			}
		}

		private void CancelPending()
		{
			this.pending?.Cancel();
			this.pending = null;
		}
	}
}
