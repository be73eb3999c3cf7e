using System;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Defines essential property of a connection event
    /// (connected, disconnected)
	/// </summary>
	[Serializable]
	public class GrpcConnectionEventArgs : EventArgs
	{
        /// <summary>
        /// The connection of the event.
        /// </summary>
        public IGrpcRemotingConnection Connection { get; private set; }

        /// <summary>
        /// An exception associated with the event
        /// </summary>
        public Exception Exception { get; private set; }

		public GrpcConnectionEventArgs(IGrpcRemotingConnection connection, Exception exception = null)
		{
			Connection = connection;
			Exception = exception;
		}

		/// <summary>
		/// Ignores exception since remote classes cannot de-serialize exceptions
		/// </summary>
		/// <param name="context"></param>
		[OnSerializing]
		internal void OnSerializing(StreamingContext context)
		{
			// The exception is cleared on this instance as well, so after serialization it is null
			// locally too.
			Exception = null;
		}
	}
}
