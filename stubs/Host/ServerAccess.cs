// Stand-in for the connector host's running of vault applications and the server access it gives
// them: it starts and stops the applications of a vault, reinitializes them when told that the
// vault's structure changed, records the repository connections it is told are invalid and the
// restarts it is asked for, and gives the remoting service of the vault server's ground link
// listener.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;

namespace CyviRel.Host
{
	/// <summary>
	/// The server access the host gives its vault applications.
	/// </summary>
	public partial class ServerAccess : MarshalByRefObject, IServerAccess, IMFServerRemotingServiceProvider
	{
		private readonly IMFServerRemotingServiceProvider remotingServiceProvider;
		private readonly RepositoryConnectorOperations repositoryConnectors;
		private readonly List<Tuple<ApplicationBase, IApplicationContext>> applications = new List<Tuple<ApplicationBase, IApplicationContext>>();
		private int restartRequests;

		/// <param name="remotingServiceProvider">Gives the remoting service of the vault server's ground link listener.</param>
		public ServerAccess( IMFServerRemotingServiceProvider remotingServiceProvider )
		{
			this.remotingServiceProvider = remotingServiceProvider;
			this.repositoryConnectors = new RepositoryConnectorOperations( this );
		}

		public IRepositoryConnectorOperations RepositoryConnectors => this.repositoryConnectors;

		/// <summary>
		/// The repository connections the applications said were invalid, in order.
		/// </summary>
		public IReadOnlyList<InvalidatedConnection> InvalidatedConnections => this.repositoryConnectors.Invalidated;

		/// <summary>
		/// How many times a restart of the vault's applications was asked for.
		/// </summary>
		public int RestartRequests => this.restartRequests;

		public void RequestVaultApplicationRestart()
		{
			System.Threading.Interlocked.Increment( ref this.restartRequests );
		}

		public MFServerRemotingService GetRemotingService()
			=> this.remotingServiceProvider.GetRemotingService();

		/// <summary>
		/// Starts an application of the vault: initializes it in an operation of its vault.
		/// </summary>
		public void Start( ApplicationBase application, IApplicationContext context )
		{
			lock ( this.applications )
				this.applications.Add( Tuple.Create( application, context ) );
			application.Initialize( new HostOperationContext( context.PermanentVault ), context );
		}

		/// <summary>
		/// Stops an application: tells it the host stops, then uninitializes it. An application
		/// that fails to stop stays started.
		/// </summary>
		public void Stop( ApplicationBase application )
		{
			Tuple<ApplicationBase, IApplicationContext> entry;
			lock ( this.applications )
				entry = this.applications.First( a => a.Item1 == application );
			var operationContext = new HostOperationContext( entry.Item2.PermanentVault );
			application.PrepareToStop( operationContext, entry.Item2 );
			application.Uninitialize( operationContext, entry.Item2 );
			lock ( this.applications )
				this.applications.Remove( entry );
		}

		/// <summary>
		/// Reinitializes the started applications, one after the other.
		/// </summary>
		internal void ReinitializeApplications()
		{
			Tuple<ApplicationBase, IApplicationContext>[] started;
			lock ( this.applications )
				started = this.applications.ToArray();
			foreach ( var entry in started )
				entry.Item1.Reinitialize( new HostOperationContext( entry.Item2.PermanentVault ), entry.Item2 );
		}

		public override object InitializeLifetimeService() => null;
	}

	/// <summary>
	/// The host's operations on the repository connectors of the vault.
	/// </summary>
	public class RepositoryConnectorOperations : MarshalByRefObject, IRepositoryConnectorOperations
	{
		private readonly ServerAccess serverAccess;
		private readonly List<InvalidatedConnection> invalidated = new List<InvalidatedConnection>();

		public RepositoryConnectorOperations( ServerAccess serverAccess )
		{
			this.serverAccess = serverAccess;
		}

		internal IReadOnlyList<InvalidatedConnection> Invalidated
		{
			get
			{
				lock ( this.invalidated )
					return this.invalidated.ToArray();
			}
		}

		/// <summary>
		/// The vault's structure changed: the host reinitializes its applications.
		/// </summary>
		public void NotifyVaultStructureChange( IOperationContext operationContext = null )
			=> this.serverAccess.ReinitializeApplications();

		public void InvalidateRepositoryConnection( IOperationContext operationContext, IRepositoryConnectorService service, string connectionId, bool recreate )
		{
			lock ( this.invalidated )
				this.invalidated.Add( new InvalidatedConnection( service.Guid, connectionId, recreate ) );
		}

		public override object InitializeLifetimeService() => null;
	}

	/// <summary>
	/// A repository connection an application said was invalid.
	/// </summary>
	public class InvalidatedConnection
	{
		public InvalidatedConnection( Guid serviceGuid, string connectionId, bool recreate )
		{
			this.ServiceGuid = serviceGuid;
			this.ConnectionId = connectionId;
			this.Recreate = recreate;
		}

		public Guid ServiceGuid { get; }

		public string ConnectionId { get; }

		public bool Recreate { get; }
	}

	/// <summary>
	/// What the host tells an application about itself.
	/// </summary>
	public partial class ApplicationContext : IApplicationContext
	{
		public ApplicationContext( Guid guid, string name, CyviRelAPI.Vault permanentVault, IServerAccess serverAccess )
		{
			this.Guid = guid;
			this.Name = name;
			this.PermanentVault = permanentVault;
			this.ServerAccess = serverAccess;
		}

		public Guid Guid { get; }

		public string Name { get; }

		public CyviRelAPI.Vault PermanentVault { get; }

		public IServerAccess ServerAccess { get; }
	}

	/// <summary>
	/// An operation the host runs in a vault.
	/// </summary>
	[Serializable]
	public class HostOperationContext : IOperationContext
	{
		public HostOperationContext( CyviRelAPI.Vault transactionVault )
		{
			this.TransactionVault = transactionVault;
		}

		public CyviRelAPI.Vault TransactionVault { get; }
	}
}
