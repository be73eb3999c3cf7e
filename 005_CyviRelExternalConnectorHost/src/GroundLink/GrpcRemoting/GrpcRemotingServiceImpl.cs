/*
 * Hosts a gRPC server for ground link channels. Start binds a server to the vault server host and
 * endpoint. Each incoming OpenGroundLinkChannel call raises Authenticate, wraps the streams in a
 * client connection, raises ClientConnected, and then holds the call open until that connection
 * closes.
 */
using Grpc.Core;
using System;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	public class GrpcRemotingServiceImpl : IRPCGroundLink.IRPCGroundLinkBase, IGrpcRemotingService
	{
		#region properties
		/// <summary>
		/// The underlying server.
		/// </summary>
		public Server GrpcServer { get; private set; }
		#endregion properties

		#region methods
		public override async Task OpenGroundLinkChannel(
			IAsyncStreamReader<GroundLinkMessage> requestStream, 
			IServerStreamWriter<GroundLinkMessage> responseStream, 
			ServerCallContext context)
		{
			// A handler that throws ends the call here, before any connection is created or
			// announced.
			this.Authenticate?.Invoke(this, new GrpcAuthenticationEventArgs(context));
			var openClientConnection = new GrpcOpenClientConnection(requestStream, responseStream, context);
			this.ClientConnected?.Invoke(this, new GrpcConnectionEventArgs(openClientConnection, null));
			// Returning from this method ends the gRPC call, so waiting here keeps both streams
			// usable.
			await openClientConnection.ClosedAsync();
		}

		public virtual event EventHandler<GrpcConnectionEventArgs> ClientConnected;
		public virtual event EventHandler<GrpcAuthenticationEventArgs> Authenticate;

		/// <summary>
		/// Starts the service.
		/// </summary>
		public virtual void Start(ExternalConnectorHost.RemotingServices.GrpcRemotingServiceSettings settings)
		{
			if (this.GrpcServer != null)
				throw new Exception("Already started.");

			var vaultSettings = settings.VaultServer;
			var server = new Server();
			server.Services.Add(IRPCGroundLink.BindService(this));
			server.Ports.Add(new ServerPort(
				vaultSettings.Host, 
				vaultSettings.Endpoint, 
				ServerCredentials.Insecure));
			server.Start();
			// This is set only after server.Start succeeds, so a failed start still lets Start be
			// called again.
			this.GrpcServer = server;
		}

		/// <summary>
		/// Stops the service.
		/// </summary>
		public virtual void Stop()
		{
			var server = this.GrpcServer;
			this.GrpcServer = null;
			server.KillAsync().Wait();
		}
		#endregion methods
	}
}
