using CyviRel.ExternalConnectorHost.RemotingServices;
using System;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// A remoting channel that listens for GrpcRemoting connections.
	/// </summary>
	public class GrpcServerChannel : GrpcChannelBase
	{
		#region private fields
		/// <summary>
		/// Settings of the active service, null when not listening; OnAuthenticateClient reads the
		/// shared secrets from here.
		/// </summary>
		private GrpcRemotingServiceSettings settings;

		/// <summary>
		/// An object used to synchronize access to the service.
		/// </summary>
		private readonly object serviceLock = new object();
		#endregion private fields

		#region properties
		/// <summary>
		/// The name of the channel.
		/// </summary>
		public override string ChannelName => "grpc-server";

		/// <summary>
		/// The service for listening to vault application connections.
		/// </summary>
		public MFServerRemotingService MFServerRemotingService { get; private set; }

		/// <summary>
		/// The service for listening to vault connections.
		/// </summary>
		public GrpcRemotingServiceImpl VaultRemotingService { get; private set; }

		/// <summary>
		/// The currently active service.
		/// </summary>
		public IGrpcRemotingService ActiveService { get; private set; }

		/// <summary>
		/// This is true if we are currently listening for connections, false if not.
		/// </summary>
		public bool IsListening => this.ActiveService != null;
		#endregion properties

		#region constructors
		/// <summary>
		/// Constructs the channel.
		/// </summary>
		public GrpcServerChannel(MFServerRemotingService mfServerService, GrpcRemotingServiceImpl vaultService = null)
		{
			if (mfServerService == null)
				throw new ArgumentNullException(nameof(mfServerService));

			this.MFServerRemotingService = mfServerService;
			this.VaultRemotingService = vaultService ?? new GrpcRemotingServiceImpl();
		}
		#endregion constructors

		#region methods
		/// <summary>
		/// Starts listening
		/// </summary>
		public override void StartListening(object data)
			=> this.StartListening((GrpcRemotingServiceSettings)data);

		/// <summary>
		/// Starts listening for connections.
		/// </summary>
		public virtual void StartListening(GrpcRemotingServiceSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			lock (this.serviceLock)
			{
				if (this.ActiveService != null)
					throw new System.InvalidOperationException("Already listening.");


				try
				{
					// UseDedicatedVaultServer decides which service listens; both get the same
					// handlers.
					this.ActiveService = 
						settings.UseDedicatedVaultServer 
						? (IGrpcRemotingService)this.VaultRemotingService 
						: this.MFServerRemotingService;
					this.ActiveService.Authenticate += this.OnAuthenticateClient;
					this.ActiveService.ClientConnected += this.OnClientConnected;
					// Settings and handlers are in place before Start, so the first incoming
					// client can be authenticated.
					this.settings = settings;
					this.ActiveService.Start(settings);
				}
				catch (Exception)
				{
					// Undo subscriptions and state on failure so a later StartListening can try
					// again.
					if (this.ActiveService != null)
					{
						this.ActiveService.Authenticate -= OnAuthenticateClient;
						this.ActiveService.ClientConnected -= OnClientConnected;
					}
					this.ActiveService = null;
					this.settings = null;
					throw;
				}
			}
		}

		/// <summary>
		/// Stops listening
		/// </summary>
		public override void StopListening(object data)
		{
			lock (this.serviceLock)
			{
				if (this.ActiveService == null)
					return;

				// State is cleared and handlers removed before connections are destroyed and the
				// service stopped, so no new client registers during shutdown.
				var service = this.ActiveService;
				this.ActiveService = null;
				this.settings = null;
				service.Authenticate -= this.OnAuthenticateClient;
				service.ClientConnected -= this.OnClientConnected;
				this.DestroyAllConnections();
				service.Stop();
			}
		}

		/// <summary>
		/// Called when a client has connected.
		/// </summary>
		private void OnClientConnected(object sender, GrpcConnectionEventArgs e)
			=> this.RegisterConnection(e.Connection);

		/// <summary>
		/// Called when a client has connected but isn't verified.
		/// </summary>
		private void OnAuthenticateClient(object sender, GrpcAuthenticationEventArgs e)
		{
			// A client is accepted only if its shared-key header matches one of the configured
			// secrets; with no secrets configured, every client is denied.
			if (
				this.settings?.SharedSecrets != null
				&& e.Headers.TryGetValue(CustomHeaders.SharedKey, out var key)
				&& this.settings.SharedSecrets.Contains(key))
				return;

			// When raised through GrpcRemotingServiceImpl, this propagates out of
			// OpenGroundLinkChannel and ends the call with PermissionDenied.
			throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, ErrorStrings.GroundLink_AccessDenied));
		}
		#endregion methods
	}
}
