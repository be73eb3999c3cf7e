using Grpc.Core;
using CyviRel.VAF.Configuration;
using CyviRel.ExternalConnectorHost.RemotingServices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// A remoting service that uses CyviRel ground link protocol.
	/// </summary>
	public class MFServerRemotingService
        : IGrpcRemotingService
	{
		/// <summary>
		/// The connection factory.
		/// </summary>
		private readonly MFServerRemotingConnectionFactory connectionFactory;

		/// <summary>
		/// The data access.
		/// </summary>
		private readonly IServerVaultDataAccess serverVaultDataAccess;

		/// <summary>
		/// All connections done to this service.
		/// </summary>
		private readonly ConcurrentDictionary<uint, MFServerRemotingConnection> connections
			= new ConcurrentDictionary<uint, MFServerRemotingConnection>();

		/// <summary>
		/// Initializes a new instance of the service.
		/// </summary>
		public MFServerRemotingService( IServerVaultDataAccess serverVaultDataAccess, MFServerRemotingConnectionFactory connectionFactory = null )
		{
			// The data access is required because every listener, send and close call is routed
			// through it.
			if ( serverVaultDataAccess == null )
				throw new ArgumentNullException( nameof( serverVaultDataAccess ) );

			// Save the data access.
			this.serverVaultDataAccess = serverVaultDataAccess;
			// Without an injected factory a default one is used, so callers only pass a factory to
			// customise connection creation.
			this.connectionFactory = connectionFactory ?? new MFServerRemotingConnectionFactory();
		}

		#region IGrpcRemotingService

		/// <summary>
		/// Fires when client has connected.
		/// </summary>
		public virtual event EventHandler<GrpcConnectionEventArgs> ClientConnected;

		/// <summary>
		/// Fires when new authentication is being made.
		/// </summary>
		public virtual event EventHandler<GrpcAuthenticationEventArgs> Authenticate;

		/// <summary>
		/// Activates the service.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public void Start( GrpcRemotingServiceSettings settings )
		{
			// Start listening.
			this.ActivateListener();
		}

		/// <summary>
		/// Deactivates the service.
		/// </summary>
		public virtual void Stop()
		{
			// Stop listening.
			this.DeactivateListener();
		}

		/// <inheritDoc />
		public virtual void ActivateListener()
		{
			// Start listening.
			this.serverVaultDataAccess.ActivateGroundLinkListener();
		}

		/// <inheritDoc />
		public virtual void DeactivateListener()
		{
			// Stop listening.
			this.serverVaultDataAccess.DeactivateGroundLinkListener();
		}

		/// <inheritDoc />
		public virtual void SendMessage( UInt32 connectionId, GroundLinkMessage message )
		{
			// The message is serialized here, so the data access only ever sees raw bytes.
			this.serverVaultDataAccess.SendGroundLinkMessage( connectionId, message.Serialize() );
		}

		/// <inheritDoc />
		public void CloseConnection( UInt32 connectionId )
		{
			// Close the connection.
			this.serverVaultDataAccess.CloseGroundLinkConnection( connectionId );
		}

		/// <inheritDoc />
		public void NotifyConnectionOpen( UInt32 connectionId, Dictionary<string, string> headers )
		{
			// Unescape headers.
			foreach ( string key in headers.Keys.ToArray() )
				if ( key.ToLower().EndsWith( "-pct" ) )
				{
					// A key ending in "-pct" carries a percent-escaped value; it is copied to the
					// key without the four-character suffix. For example "x-name-pct" with "a%20b"
					// adds "x-name" with "a b". The escaped entry stays in the dictionary.
					var unescapedKey = key.Substring( 0, key.Length - 4 );
					headers[ unescapedKey ] = Uri.UnescapeDataString( headers[ key ] );
				}

			// Authentication runs before the connection is created, so a handler that throws stops
			// the connection from being added.
			this.Authenticate?.Invoke( this, new GrpcAuthenticationEventArgs( headers ) );

			// Create the connection.
			var connection = this.connectionFactory.Create( this, connectionId, headers );

			// Add the completion handler.
			connection.Closed += this.OnConnectionDisposed;

			// Append to our internal table.
			if ( !this.connections.TryAdd( connectionId, connection ) )
				throw new Exception( "Connection already exists." );

			// Raise the event.
			this.ClientConnected?.Invoke( this, new GrpcConnectionEventArgs( connection, null ) );
		}

		/// <summary>
		/// Called when the link reports a closed connection. Unknown or already removed ids are
		/// ignored, and the handler is detached before closing so OnConnectionDisposed does not run
		/// for it again.
		/// </summary>
		public void NotifyConnectionClosed( uint connectionId )
		{
			// Find the connection.
			if ( !this.connections.TryRemove( connectionId, out var connection ) )
				return;

			// Detach the fault handler.
			connection.Closed -= this.OnConnectionDisposed;

			// Close the connection (if need be).
			connection.Close();
		}

		/// <summary>
		/// Messages for ids not in the table are dropped without error.
		/// </summary>
		public void NotifyMessageReceived( uint connectionId, GroundLinkMessage message )
		{
			if ( !this.connections.TryGetValue( connectionId, out MFServerRemotingConnection connection ) )
				return;

			// Let the target service know.
			connection.NotifyMessageReceived( message );
		}

		/// <summary>
		/// Overload for raw bytes from the link; deserializes and then routes like the message
		/// overload.
		/// </summary>
		public void NotifyMessageReceived( uint connectionId, byte[] messageData )
		{
			// Unpack the message.
			var message = GroundLinkMessage.Deserialize( messageData );

			// Notify the service.
			this.NotifyMessageReceived( connectionId, message );
		}
		#endregion IGrpcRemotingService

		#region Internal methods

		/// <summary>
		/// A connection has disposed itself.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="args">The event args.</param>
		protected virtual void OnConnectionDisposed( object sender, GrpcConnectionEventArgs args )
		{
			// Get a type-safe version of the connection.
			var connection = ( MFServerRemotingConnection ) args.Connection;

			// Unsubscribe the event.
			connection.Closed -= this.OnConnectionDisposed;

			// Try to remove the connection from the internal table.
			this.connections.TryRemove( connection.ConnectionId, out _ );

			// Close the connection Id.
			this.CloseConnection( connection.ConnectionId );
		}
		#endregion Internal methods
	}
}
