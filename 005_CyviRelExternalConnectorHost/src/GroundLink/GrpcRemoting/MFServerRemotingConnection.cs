using System;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// A connection that the vault server's ground link listener holds, known by its connection id.
	/// Messages go out through the <see cref="MFServerRemotingService"/>; the service tells the
	/// connection of messages that arrive.
	/// </summary>
	public class MFServerRemotingConnection : MarshalByRefObject, IGrpcRemotingConnection
	{
		/// <summary>
		/// The service that sends our messages.
		/// </summary>
		private readonly MFServerRemotingService service;

		/// <summary>
		/// The vault server's id of the connection.
		/// </summary>
		public uint ConnectionId { get; private set; }

		/// <summary>
		/// The remoting server id of the client, from its headers.
		/// </summary>
		public string Id { get; private set; }

		/// <summary>
		/// The headers of the connection.
		/// </summary>
		public IReadOnlyDictionary<string, string> Headers { get; private set; }

		/// <summary>
		/// The size limit from the headers, or -1.
		/// </summary>
		public int MaxMessageSize { get; private set; }

		/// <summary>
		/// True once the connection is closed.
		/// </summary>
		public bool IsClosed { get; private set; }

		/// <summary>
		/// The time the last message was received.
		/// </summary>
		public DateTime LastMessageReceived { get; private set; }

		/// <summary>
		/// Raised for each message received.
		/// </summary>
		public event EventHandler<RemoteMessageReceivedEventArgs> MessageReceived;

		/// <summary>
		/// Raised once when the connection closes.
		/// </summary>
		public event EventHandler<GrpcConnectionEventArgs> Closed;

		/// <summary>
		/// Creates the connection.
		/// </summary>
		public MFServerRemotingConnection( MFServerRemotingService service, uint connectionId, Dictionary<string, string> headers )
		{
			this.service = service ?? throw new ArgumentNullException( nameof( service ) );
			this.ConnectionId = connectionId;
			this.Headers = headers ?? new Dictionary<string, string>();
			this.Id = CustomHeaders.GetRemotingServerId( this.Headers );
			this.MaxMessageSize = CustomHeaders.GetMaxMessageSize( this.Headers );
		}

		/// <summary>
		/// Sends a message through the service.
		/// </summary>
		public void SendMessage( GroundLinkMessage message )
		{
			if ( this.IsClosed )
				throw new InvalidOperationException( ErrorStrings.GroundLink_ConnectionClosed );

			this.service.SendMessage( this.ConnectionId, message );
		}

		/// <summary>
		/// Closes the connection once; later calls do nothing.
		/// </summary>
		public void Close( Exception ex = null )
		{
			lock ( this )
			{
				if ( this.IsClosed )
					return;
				this.IsClosed = true;
			}

			this.Closed?.Invoke( this, new GrpcConnectionEventArgs( this, ex ) );
		}

		/// <summary>
		/// Called by the service when a message for this connection arrives.
		/// </summary>
		public void NotifyMessageReceived( GroundLinkMessage message )
		{
			this.LastMessageReceived = DateTime.Now;
			this.MessageReceived?.Invoke( this, new RemoteMessageReceivedEventArgs( message ) );
		}
	}
}
