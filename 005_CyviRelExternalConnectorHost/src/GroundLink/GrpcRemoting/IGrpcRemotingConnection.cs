using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// One open ground link connection: the messages of both directions travel through it.
	/// </summary>
	public interface IGrpcRemotingConnection
	{
		/// <summary>
		/// The remoting server id of the other end (its cyvirel-remoting-server-id header).
		/// </summary>
		string Id { get; }

		/// <summary>
		/// True once either side has closed the connection.
		/// </summary>
		bool IsClosed { get; }

		/// <summary>
		/// The time the last message was received.
		/// </summary>
		DateTime LastMessageReceived { get; }

		/// <summary>
		/// The headers of the connection.
		/// </summary>
		IReadOnlyDictionary<string, string> Headers { get; }

		/// <summary>
		/// The largest message the connection carries in bytes, or -1 when there is no limit.
		/// </summary>
		int MaxMessageSize { get; }

		/// <summary>
		/// Raised for each message received.
		/// </summary>
		event EventHandler<RemoteMessageReceivedEventArgs> MessageReceived;

		/// <summary>
		/// Raised once when the connection closes.
		/// </summary>
		event EventHandler<GrpcConnectionEventArgs> Closed;

		/// <summary>
		/// Sends a message to the other end.
		/// </summary>
		void SendMessage( GroundLinkMessage message );

		/// <summary>
		/// Closes the connection; the exception, if any, tells why.
		/// </summary>
		void Close( Exception ex = null );
	}

	/// <summary>
	/// Helpers for <see cref="IGrpcRemotingConnection"/>.
	/// </summary>
	public static class GrpcRemotingConnectionExtensions
	{
		/// <summary>
		/// True when the connection limits the size of its messages.
		/// </summary>
		public static bool HasMessageSizeLimit( this IGrpcRemotingConnection connection )
			=> connection.MaxMessageSize >= 0;
	}
}
