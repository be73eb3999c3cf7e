using System;
using CyviRel.ExternalConnectorHost.RemotingServices;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// A service that accepts ground link connections for a <see cref="GrpcServerChannel"/>.
	/// </summary>
	public interface IGrpcRemotingService
	{
		/// <summary>
		/// Raised for each new connection before it is accepted; a handler refuses it by throwing.
		/// </summary>
		event EventHandler<GrpcAuthenticationEventArgs> Authenticate;

		/// <summary>
		/// Raised for each accepted connection.
		/// </summary>
		event EventHandler<GrpcConnectionEventArgs> ClientConnected;

		/// <summary>
		/// Starts accepting connections.
		/// </summary>
		void Start( GrpcRemotingServiceSettings settings );

		/// <summary>
		/// Stops accepting connections.
		/// </summary>
		void Stop();
	}
}
