using System;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Strongly typed ground link connection failed related event argument.
	/// </summary>
#pragma warning disable CA1032 // Implement standard exception constructors
	public class ConnectionFailedEventArgs
		: EventArgs
#pragma warning restore CA1032 // Implement standard exception constructors
	{
		/// <summary>
		/// The exception in case the failure was a result of an exception.
		/// </summary>
		public Exception Exception { get; private set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="exception">The exception.</param>
		public ConnectionFailedEventArgs( Exception exception )
		{
			// The exception may be null when the failure was not caused by one.
			Exception = exception;
		}
	}
}
