using CyviRel.ExternalConnectorHost.GroundLink;
using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{

	/// <summary>
	/// Represents a remote call.
	/// </summary>
	public class RemoteCall
    {
        /// <summary>
        /// Marshalled request object.
        /// </summary>
        public GroundLinkMessage Request { get; private set; }

        /// <summary>
        /// Null until the task has a result; a faulted or canceled call never gives a response.
        /// </summary>
        public GroundLinkMessage Response
        {
            get
            {
                if ( this.Task.Status != TaskStatus.RanToCompletion )
                    return null;

                return Task.Result;
            }
        }

		public IMethodCallMessage MethodCall { get; private set; }

		/// <summary>
		/// A call counts as invoked once Sent is set, which InvokeAsync does before sending.
		/// </summary>
		public bool IsInvoked => this.Sent != default( DateTime );
        public bool IsFinished => this.Task.IsCompleted;
		public bool CompletedSuccessfully => this.Task.Status == TaskStatus.RanToCompletion;
        public bool IsFaulted => this.Task.IsFaulted;
		/// <summary>
		/// Cancel and OnTimeout both fault the task with an exception, so canceled and timed out
		/// calls also report IsFaulted.
		/// </summary>
		public bool IsCanceled => this.IsFaulted && this.Exception is OperationCanceledException;
		public bool IsTimedOut => this.IsFaulted && this.Exception is TimeoutException;
		public Exception Exception
		{
			get
			{
				if ( !this.IsFaulted )
					return null;
				// Only the first inner exception is exposed, which is the one set through the
				// completion source.
				return this.Task.Exception.InnerExceptions[ 0 ];
			}
		}

        /// <summary>
        /// Date and time when the call was sent out.
        /// </summary>
        public DateTime Sent { get; private set; }

		/// <summary>
		/// Date and time when the call was finished.
		/// </summary>
		public DateTime Finished { get; private set; }
		/// <summary>
		/// While the call is still running the duration is measured up to now.
		/// </summary>
		public TimeSpan Duration => this.Finished != default( DateTime ) ? this.Finished - this.Sent : DateTime.Now - this.Sent;

		/// <summary>
		/// Timeout scheduler.
		/// </summary>
		private Timer timeoutTimer;


		/// <summary>
		/// Timeout specified in construction time in ms.
		/// </summary>
		public int TimeoutMs { get; private set; }

		/// <summary>
		/// Completion goes through Try* methods so the first of response, cancel, timeout or fault
		/// wins and the rest are ignored.
		/// </summary>
		private TaskCompletionSource<GroundLinkMessage> completionSource
			= new TaskCompletionSource<GroundLinkMessage>();

		/// <summary>
		/// Task containing the response or exception.
		/// </summary>
		public Task<GroundLinkMessage> Task => this.completionSource.Task;

        /// <summary>
        /// The connection we're making the call on.
        /// </summary>
		public IGrpcRemotingConnection Connection { get; private set; }

		/// <summary>
		/// True if the call has been issued from a different thread.
		/// </summary>
		public bool IsAsync { get; private set; }

		/// <summary>
		/// The call id is the request message id, so responses can be matched to calls by it.
		/// </summary>
		public string Id => this.Request.Id;

		/// <summary>
		/// Short hand that describes type and method name.
		/// </summary>
		public string MethodName { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="RemoteCall"/> class.
		/// </summary>
		/// <param name="request">Request message.</param>
		/// <param name="methodCall">Method call message.</param>
		/// <param name="connection">Connection the call is to be made over.</param>
		public RemoteCall( GroundLinkMessage request, IMethodCallMessage methodCall, IGrpcRemotingConnection connection )
        {
            if ( request == null )
                throw new ArgumentNullException( nameof( request ) );

			if ( methodCall == null )
				throw new ArgumentNullException( nameof( methodCall ) );

			if ( connection == null )
                throw new ArgumentNullException( nameof( connection ) );

            this.Request = request;
			this.MethodCall = methodCall;
			this.Connection = connection;

			// For example "A.B.Service, Asm" with method "Get" gives "Service.Get()".
			var typeName = methodCall.TypeName
				.Split( new char[] { ',' } )[ 0 ] // Drop type assembly.
				.Split( '.' ) // Split into namespaces.
				.Last(); // Grab the last (that should be the type).
			this.MethodName = typeName + "." + methodCall.MethodName + "()";
		}

		/// <summary>
		/// Sends the request and returns an awaitable task for the response.
		/// </summary>
		/// <param name="timeout">Time in milliseconds.</param>
		/// <param name="isAsync">True if the call type is asynchronous.</param>
		/// <returns>The task containing the response.</returns>
		public Task<GroundLinkMessage> InvokeAsync( int timeout = -1, bool isAsync = false )
		{
			// Check that the call hasn't already been made....
			if ( this.IsInvoked )
				throw new InvalidOperationException( "Call already made." );

			// We're starting now. The timeout count is started from here to that
			// remote await points cannot timeout too early.
			this.Sent = DateTime.Now;
			// Stored for diagnostics only; nothing here reads it.
			this.callingThread = Thread.CurrentThread.ManagedThreadId;
			this.IsAsync = isAsync;

			// Generate and cache the timeout.
			this.TimeoutMs = timeout;

			// If scheduling or sending fails the call is faulted and the connection closed before
			// the exception is rethrown.
			try
			{
				// Were we given a timeout?
				this.ScheduleTimeout();

				// Make the call.
				this.Connection.SendMessage( this.Request );
			}
			catch ( Exception ex )
			{
				// Tag the call faulted.
				this.FaultConnection( ex );

				// Rethrow.
				throw;
			}

			// Return a task that will tell the invoker how to proceed.
			return this.Task;
		}

		/// <summary>
		/// Cancels the call.
		/// </summary>
		public void Cancel()
		{
			// Create an exception about the cancellation.
			var ex = new OperationCanceledException( ErrorStrings.GroundLink_RemoteCallCanceled );

			// Save the exception in task. That will mark the task complete.
			if ( completionSource.TrySetException( ex ) )
				SetFinished();
		}

		/// <summary>
		/// Completes the call.
		/// </summary>
		/// <param name="response">The response to save.</param>
		public void Complete( GroundLinkMessage response )
		{
			// Save the result. This will tell the caller.
			if ( completionSource.TrySetResult( response ) )
				this.SetFinished();
		}

		/// <summary>
		/// Builds the timeout timer and starts it ticking.
		/// </summary>
		private void ScheduleTimeout()
		{
            // No timeout?
            if ( TimeoutMs < 0 )
                return;

            // Is this an immediate timeout?
            if ( TimeoutMs == 0 )
            {
                // Now.
                OnTimeout();
                // A zero timeout faults the call before the message is sent; the send still goes
                // out.
                return;
            }

			// The timer callback starts a new thread that times out the call in milliseconds.
			this.timeoutTimer = new Timer( s => OnTimeout(), null, this.TimeoutMs, Timeout.Infinite );
		}

		/// <summary>
		/// Only the call that first faults the task closes the connection, so an already completed
		/// call never closes it.
		/// </summary>
		private void FaultConnection( Exception ex )
		{
			// Inform the caller about the problem.
			if ( this.completionSource.TrySetException( ex ) )
			{
				// This call has finished.
				this.SetFinished();

				// We are very suspicious of this connection and all other calls. Abort it in the background.
				this.Connection.Close( ex );
			}
		}

		/// <summary>
		/// Callback for timer timeouts.
		/// </summary>
		private void OnTimeout()
		{
			// Create an exception about the timeout.
			var ex = new TimeoutException( string.Format( ErrorStrings.GroundLink_RemoteCallTimedOut, this.MethodName, this.TimeoutMs ) );

			// Save the exception in task. That will mark the task complete.
			if ( this.completionSource.TrySetException( ex ) )
				this.SetFinished();

		}

		/// <summary>
		/// Stops and disposes the timer so a pending timeout cannot fire after the call has
		/// finished.
		/// </summary>
		private void SetFinished()
		{
			// Tag task completion time and register ourselves as being complete.
			this.Finished = DateTime.Now;

			// Release the timer.
			this.timeoutTimer?.Change( Timeout.Infinite, Timeout.Infinite );
			// The timer may be null when no timeout or an immediate one was used.
			this.timeoutTimer?.Dispose();
		}

		/// <summary>
		/// Rethrows the exception if it has been received.
		/// </summary>
		public void ThrowIfFaulted()
		{
			// Anything to do?
			if ( !this.IsFaulted )
				return;

			// Rethrow the original exception types...
			if ( this.IsTimedOut || this.IsCanceled )
				throw this.Exception;

			// ...for other error cases (a bit odd) just bundle the exception into a general Exception.
			throw new Exception( ErrorStrings.GroundLink_RemoteCallFailed, this.Exception );
		}

		/// <summary>
		/// Managed thread id of the thread that called InvokeAsync.
		/// </summary>
		private int callingThread;
	}
}
