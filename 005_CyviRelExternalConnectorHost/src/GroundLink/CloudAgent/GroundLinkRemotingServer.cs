using System;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.ExternalConnectorHost.RemotingServices;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// The cloud's end of the ground link: serves the cloud agent to the ground agents that connect
	/// through the <see cref="GrpcServerChannel"/>.
	/// </summary>
	public class GroundLinkRemotingServer
	{
		/// <summary>
		/// The URI the ground agents reach the cloud agent at.
		/// </summary>
		public const string CloudAgentUri = "CloudAgent.rem";

		private readonly object serverLock = new object();
		private readonly RemotingServicesOperations remotingOps;
		private GrpcServerChannel channel;
		private MarshalByRefObject agent;
		private GroundLinkLogger logger;

		/// <summary>
		/// The settings the server listens with; the channel holds the same instance.
		/// </summary>
		private GrpcRemotingServiceSettings settings;

		/// <param name="channel">The channel; by default one over the remoting service given to <see cref="Initialize"/>.</param>
		/// <param name="remotingOps">The remoting operations; by default the real ones.</param>
		public GroundLinkRemotingServer( GrpcServerChannel channel = null, RemotingServicesOperations remotingOps = null )
		{
			this.channel = channel;
			this.remotingOps = remotingOps ?? new RemotingServicesOperations();
		}

		/// <summary>
		/// Raised when a ground agent's connection closes.
		/// </summary>
		public virtual event EventHandler<GrpcConnectionEventArgs> Disconnected;

		/// <summary>
		/// True while the server listens.
		/// </summary>
		public virtual bool IsRunning { get; private set; }

		/// <summary>
		/// Why the last start failed; null after a successful start.
		/// </summary>
		public virtual Exception LastError { get; private set; }

		/// <summary>
		/// Sets the agent to serve, the vault server's remoting service to listen through (when not
		/// listening through a dedicated server) and the log.
		/// </summary>
		public virtual void Initialize( MarshalByRefObject agent, MFServerRemotingService mfServerRemotingService, GroundLinkLogger logger )
		{
			lock ( this.serverLock )
			{
				this.agent = agent;
				this.logger = logger;
				if ( this.channel == null )
				{
					this.channel = new GrpcServerChannel( mfServerRemotingService );
					this.channel.Disconnected += ( sender, e ) => this.Disconnected?.Invoke( this, e );
				}
			}
		}

		/// <summary>
		/// Registers the channel, serves the agent at <see cref="CloudAgentUri"/> and listens. A
		/// failure leaves the server stopped and is kept in <see cref="LastError"/>.
		/// </summary>
		public virtual void Start( GrpcRemotingServiceSettings settings )
		{
			lock ( this.serverLock )
			{
				if ( this.IsRunning )
					throw new InvalidOperationException( "The ground link server is already running." );

				this.logger?.Info( Strings.GroundLink_ServerStarting );
				this.LastError = null;
				try
				{
					this.remotingOps.RegisterChannel( this.channel, false );
					System.Runtime.Remoting.RemotingServices.Marshal( this.agent, CloudAgentUri );
					this.channel.StartListening( settings );
					this.settings = settings;
					this.IsRunning = true;
				}
				catch ( Exception e )
				{
					this.LastError = e;
					this.logger?.Error( Strings.GroundLink_ServerStartFailed, e );
					System.Runtime.Remoting.RemotingServices.Disconnect( this.agent );
					this.remotingOps.UnregisterChannel( this.channel );
				}
			}
		}

		/// <summary>
		/// Stops listening, closes the connections and stops serving the agent.
		/// </summary>
		public virtual void Stop()
		{
			lock ( this.serverLock )
			{
				if ( !this.IsRunning )
					return;

				this.logger?.Info( Strings.GroundLink_ServerStopping );
				this.IsRunning = false;
				this.settings = null;
				this.channel.StopListening( null );
				System.Runtime.Remoting.RemotingServices.Disconnect( this.agent );
				this.remotingOps.UnregisterChannel( this.channel );
			}
		}

		/// <summary>
		/// True when the server runs and would listen the same way with these settings: through the
		/// same listener, and for a dedicated server at the same host and port.
		/// </summary>
		public virtual bool RunningWithSettings( GrpcRemotingServiceSettings settings )
		{
			lock ( this.serverLock )
			{
				return this.IsRunning
					&& settings != null
					&& settings.UseDedicatedVaultServer == this.settings.UseDedicatedVaultServer
					&& ( !settings.UseDedicatedVaultServer || this.settings.VaultServer.SignificantPropertiesEqual( settings.VaultServer ) );
			}
		}

		/// <summary>
		/// Applies what changes without listening anew: the shared secrets that new connections
		/// are checked against.
		/// </summary>
		public virtual void UpdateSafeSettings( GrpcRemotingServiceSettings settings )
		{
			lock ( this.serverLock )
			{
				if ( this.IsRunning && settings != null )
					this.settings.SharedSecrets = settings.SharedSecrets;
			}
		}

		/// <summary>
		/// The open connection of the ground agent with the remoting id; null when there is none.
		/// </summary>
		public virtual IGrpcRemotingConnection GetActiveConnection( string remotingId )
		{
			if ( string.IsNullOrEmpty( remotingId ) )
				return null;
			return this.channel?.GetConnection( remotingId );
		}

		/// <summary>
		/// True when the ground agent with the remoting id is connected.
		/// </summary>
		public virtual bool ConnectionActive( string remotingId )
			=> this.GetActiveConnection( remotingId ) != null;

		/// <summary>
		/// Closes the connection of the ground agent with the remoting id, if it is open.
		/// </summary>
		public virtual void CloseConnection( string remotingId )
			=> this.GetActiveConnection( remotingId )?.Close();
	}
}
