using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.GroundLink.CloudAgent;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.ExternalConnectorHost.RemotingServices;
using CyviRel.GroundLink;
using CyviRel.Host;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.Domain;
using CyviRelAPI;
using Newtonsoft.Json;
using Xunit;
using static CyviRel.Tests.LinkTestHelpers;

namespace CyviRel.Tests
{
	/// <summary>
	/// The cloud agent as the cloud's connector host runs it (the host and the vault are the
	/// stand-ins): it listens for ground agents, answers them, and serves the repository services of
	/// the ground applications that register. A ground application here is a test double in this
	/// process, linked through a client channel connected under its remoting id.
	/// </summary>
	[Collection( "GroundLink channels" )]
	public class CloudAgentTests
	{
		const string Secret = "cloud-secret";
		const MFNamedValueType ConfigurationType = MFNamedValueType.MFConfigurationValue;
		const string DomainsNamespace = ConfigurationDomain.DefaultNamespaces.ConnectorDomains;

		static bool Accepts( int port )
		{
			try
			{
				using( var client = new TcpClient() )
				{
					client.Connect( IPAddress.Loopback, port );
					return true;
				}
			}
			catch( SocketException )
			{
				return false;
			}
		}

		/// <summary>
		/// The cloud's connector host: its vault, the vault server's ground link listener on a free
		/// port, the host's server access, and the cloud agent it runs.
		/// </summary>
		sealed class Cloud : IDisposable
		{
			public readonly Vault Vault = new Vault( "Cloud Vault", Guid.NewGuid() );
			public readonly int Port = FreePort();
			public readonly ServerAccess Host;
			public GroundLinkRemotingServer Server;
			public CloudAgentApplication Agent;

			public Cloud()
			{
				this.Host = new ServerAccess( new ServerVaultDataAccess( this.Port ) );
			}

			public ApplicationContext Context => new ApplicationContext( CloudAgentApplication.AppGuid, "Cloud Agent", this.Vault, this.Host );

			/// <summary>Stores the cloud agent's settings in the vault, as its admin would.</summary>
			public void WriteSettings( bool enabled, int reinitializationDelay = 0, int? dedicatedPort = null )
			{
				var settings = new CloudAgentSettings
				{
					Enabled = enabled,
					ReinitializationDelaySeconds = reinitializationDelay,
					RemotingService = new GrpcRemotingServiceSettings
					{
						UseDedicatedVaultServer = dedicatedPort != null,
						VaultServer = new GrpcServerSettings { Host = "127.0.0.1", Endpoint = dedicatedPort ?? 443 },
						SharedSecrets = new[] { Secret }
					}
				};
				var values = new NamedValues();
				values[ "CloudAgent" ] = JsonConvert.SerializeObject( settings );
				this.Vault.NamedValueStorageOperations.SetNamedValues( SettingsHelper<CloudAgentSettings>.NamedValueType, "CyviRel.Settings", values );
			}

			/// <summary>Runs a new cloud agent.</summary>
			public Cloud Start()
			{
				this.Server = new GroundLinkRemotingServer();
				this.Agent = new CloudAgentApplication( this.Server );
				this.Host.Start( this.Agent, this.Context );
				return this;
			}

			/// <summary>
			/// Stops the agent once it is idle: while a reinitialization holds its state, stopping
			/// fails at once.
			/// </summary>
			public void Stop()
			{
				if( this.Agent == null )
					return;
				WaitUntil( () =>
				{
					try
					{
						this.Host.Stop( this.Agent );
						return true;
					}
					catch( TimeoutException )
					{
						return false;
					}
				}, "the agent to stop", 20 );
				this.Agent = null;
			}

			public RemoteServiceStatusInfo[] Status() => this.Agent.GetStatusInfoForRemoteServices().ToArray();

			public GroundLinkRepositoryService Service( Guid remoteGuid )
				=> this.Agent.Services.OfType<GroundLinkRepositoryService>().Single( s => s.Guid == remoteGuid );

			/// <summary>The services the cloud agent has cached in its vault; it caches after each reinitialization.</summary>
			public int Cached() => new GroundLinkCache().LoadServices( this.Vault ).Count();

			public void Dispose() => this.Stop();
		}

		/// <summary>
		/// A repository connector service of the ground application.
		/// </summary>
		class ServiceDouble : IRepositoryConnectorService, IExtensionMethodTarget
		{
			readonly Guid applicationGuid;
			readonly string[] connectionIds;

			public ServiceDouble( Guid applicationGuid, string name, string[] connectionIds )
			{
				this.applicationGuid = applicationGuid;
				this.Name = name;
				this.connectionIds = connectionIds;
			}

			public Guid Guid { get; } = Guid.NewGuid();

			public string Name { get; }

			/// <summary>The domain definition the ground application supplies, if any.</summary>
			public string DomainDefinition;

			public IEnumerable<string> GetRepositoryConnectionIds( IOperationContext operationContext, bool refresh ) => this.connectionIds;

			public IRepositoryConnection CreateRepositoryConnection( IOperationContext operationContext, string connectionId ) => new ConnectionDouble( connectionId );

			public bool CheckExtensionMethodAccess( IOperationContext operationContext, string instance, string method ) => true;

			/// <summary>Answers with the ground's GUIDs in both forms, as configuration answers carry them.</summary>
			public string ExecuteExtensionMethod( IOperationContext operationContext, string instance, string method, string input )
				=> $"{this.Guid:N} {this.Guid} {this.applicationGuid:N} {this.applicationGuid} {instance} {method} {input} {operationContext.TransactionVault.Name}";
		}

		class ConnectionDouble : IRepositoryConnection
		{
			readonly string id;

			public ConnectionDouble( string id )
			{
				this.id = id;
			}

			public IRepositoryConnectorDeclaration Declaration => new SerializableRepositoryConnectorDeclaration { DisplayName = "live " + this.id };

			public bool CanOpenSessions => true;

			public ConnectionInfo GetConnectionInfo() => new ConnectionInfo( this.id, "live " + this.id );
		}

		/// <summary>
		/// A ground connector host as the cloud agent meets it: its link (a client channel connected
		/// under its remoting id) and its application, which builds its remote services as the
		/// ground agent's wrapper does.
		/// </summary>
		sealed class Ground : IGroundApplicationV1, IDisposable
		{
			readonly GrpcClientChannel channel = new GrpcClientChannel();
			readonly List<ServiceDouble> services = new List<ServiceDouble>();

			public readonly RemoteApplicationInfo Info = new RemoteApplicationInfo
			{
				VaultGuid = Guid.NewGuid(),
				VaultName = "Ground Vault",
				ApplicationGuid = Guid.NewGuid(),
				ApplicationName = "Sample Connector",
				RemotingId = "ground-" + Guid.NewGuid().ToString( "N" ),
				ConnectionSettings = new CyviRelConnectionSettings { ProtocolSequence = "ncacn_ip_tcp", NetworkAddress = "127.0.0.1", Endpoint = 2266 }
			};

			/// <summary>Runs when the cloud has the application build its remote services.</summary>
			public Action<IOperationContext> OnInitialize;

			/// <summary>The vault of the last operation context the cloud gave.</summary>
			public Vault LastVault;

			/// <summary>Runs when the cloud tells the application to disconnect.</summary>
			public Action OnDisconnect;

			public ServiceDouble Add( string name, params string[] connectionIds )
			{
				var service = new ServiceDouble( this.Info.ApplicationGuid, name, connectionIds );
				this.services.Add( service );
				return service;
			}

			public string Key( ServiceDouble service ) => $"{this.Info.ApplicationGuid:N}.{service.Guid:N}";

			public void Link( Cloud cloud )
			{
				this.channel.Connect(
					new GrpcClientChannelSettings { NetworkAddress = "127.0.0.1", Endpoint = cloud.Port, Secure = false, SharedSecret = Secret },
					new Dictionary<string, string> { [ CustomHeaders.RemotingServerId ] = this.Info.RemotingId } );
				WaitUntil( () => cloud.Server.ConnectionActive( this.Info.RemotingId ), "the link", 20 );
			}

			public void Unlink() => this.channel.Disconnect();

			public CallInformation[] Register( Cloud cloud ) => cloud.Agent.RegisterGroundApplication( this.Info.Clone(), new GroundApplication( this ) );

			public string Ping() => DateTime.UtcNow.ToString();

			public Dictionary<RemoteServiceInfo, IRepositoryConnectorService> InitializeRemoteRepositoryServices( IOperationContext operationContext, IServerAccess serverAccess )
			{
				this.LastVault = operationContext.TransactionVault;
				this.OnInitialize?.Invoke( operationContext );
				var result = new Dictionary<RemoteServiceInfo, IRepositoryConnectorService>();
				foreach( var service in this.services )
				{
					var info = new RemoteServiceInfo
					{
						VaultGuid = this.Info.VaultGuid,
						VaultName = this.Info.VaultName,
						ApplicationGuid = this.Info.ApplicationGuid,
						ApplicationName = this.Info.ApplicationName,
						Guid = service.Guid,
						Name = service.Name,
						DomainDefinition = service.DomainDefinition
					};
					foreach( var id in service.GetRepositoryConnectionIds( operationContext, true ) )
						info.AddConnection( new RemoteConnectionInfo
						{
							VaultGuid = this.Info.VaultGuid,
							ApplicationGuid = this.Info.ApplicationGuid,
							ServiceGuid = service.Guid,
							Id = id,
							Declaration = new SerializableRepositoryConnectorDeclaration { DisplayName = "Connection " + id },
							ConnectionInfo = new ConnectionInfo( id, "Connection " + id )
						}, service.CreateRepositoryConnection( operationContext, id ) );
					result[ info ] = service;
				}
				return result;
			}

			public void Disconnect() => this.OnDisconnect?.Invoke();

			public string ExecuteExtensionMethodWithAccessCheck( IOperationContext operationContext, IExtensionMethodTarget target, string instance, string method, string input )
			{
				if( !target.CheckExtensionMethodAccess( operationContext, instance, method ) )
					throw new UnauthorizedAccessException();
				return target.ExecuteExtensionMethod( operationContext, instance, method, input );
			}

			public void Dispose() => this.Unlink();
		}

		[Fact]
		public void ListensWhileEnabledAndKeepsTheErrorOfAFailedStart()
		{
			using( var cloud = new Cloud() )
			{
				cloud.WriteSettings( enabled: false );
				cloud.Start();
				Assert.False( cloud.Agent.IsServerListening() );
				Assert.False( Accepts( cloud.Port ) );

				// Enabled by the admin: the host reinitializes the agent, which starts listening
				// through the vault server's listener, serving itself at CloudAgent.rem.
				cloud.WriteSettings( enabled: true );
				cloud.Host.RepositoryConnectors.NotifyVaultStructureChange();
				Assert.True( cloud.Agent.IsServerListening() );
				Assert.True( Accepts( cloud.Port ) );
				Assert.Equal( "CloudAgent.rem", System.Runtime.Remoting.RemotingServices.GetObjectUri( cloud.Agent ).TrimStart( '/' ) );
				Assert.Null( cloud.Agent.GetLastServerError() );

				cloud.Stop();
				Assert.False( Accepts( cloud.Port ) );
			}

			// A dedicated server on a port that is taken: the agent runs, not listening, and keeps why.
			var taken = new TcpListener( IPAddress.Loopback, 0 );
			taken.Start();
			try
			{
				using( var cloud = new Cloud() )
				{
					cloud.WriteSettings( enabled: true, dedicatedPort: ( (IPEndPoint) taken.LocalEndpoint ).Port );
					cloud.Start();
					Assert.False( cloud.Agent.IsServerListening() );
					Assert.NotNull( cloud.Agent.GetLastServerError() );
				}
			}
			finally
			{
				taken.Stop();
			}
		}

		[Fact]
		public void PingFindsOnlyRegisteredRemotingIds()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			{
				cloud.WriteSettings( enabled: true, reinitializationDelay: 3600 );
				cloud.Start();
				Assert.False( cloud.Agent.Ping( new GroundClientPingInfo( ground.Info.RemotingId ) ).RemoteApplicationFound );

				Assert.Same( CallContext.SystemUsers, ground.Register( cloud ) );
				Assert.True( cloud.Agent.Ping( new GroundClientPingInfo( ground.Info.RemotingId ) ).RemoteApplicationFound );
				Assert.False( cloud.Agent.Ping( new GroundClientPingInfo( "ground-other" ) ).RemoteApplicationFound );
				Assert.False( cloud.Agent.Ping( null ).RemoteApplicationFound );
			}
		}

		[Fact]
		public void AnswersTheServerVersionAndTheExtensibilityLibrary()
		{
			using( var cloud = new Cloud() )
			{
				cloud.Vault.ServerVersion = new Version( 11, 3, 4200, 7 );
				cloud.WriteSettings( enabled: false );
				cloud.Start();
				Assert.Equal( "11.3.4200.7", cloud.Agent.VersionRequest() );

				var library = Path.Combine( Path.GetDirectoryName( typeof( CloudAgentApplication ).Assembly.Location ), "CyviRel.Extensibility.dll" );
				var file = cloud.Agent.FileDownload( FileDownloadInfo.Extensibility );
				Assert.Equal( File.ReadAllBytes( library ), file.Content );
				Assert.Equal( new FileInfo( library ).CreationTime.ToFileTimeUtc().ToString(), file.Created );

				// Without the file: empty content, created "0".
				File.Move( library, library + ".away" );
				try
				{
					var missing = cloud.Agent.FileDownload( FileDownloadInfo.Extensibility );
					Assert.True( missing.IsEmpty );
					Assert.Equal( "0", missing.Created );
				}
				finally
				{
					File.Move( library + ".away", library );
				}
			}
		}

		[Fact]
		public void ServesTheServicesOfARegisteredGroundApplication()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			{
				var files = ground.Add( "Files", "c1", "c2" );
				cloud.WriteSettings( enabled: true, reinitializationDelay: 2 );
				cloud.Start();
				ground.Link( cloud );

				// A new application: its services come after the reinitialization delay.
				ground.Register( cloud );
				Assert.Empty( cloud.Status() );
				WaitUntil( () => cloud.Status().Any( s => s.IsConnected ), "the remote service", 20 );
				Assert.Same( cloud.Vault, ground.LastVault );

				var status = cloud.Status().Single();
				Assert.Equal( "Files", status.Name );
				Assert.Equal( files.Guid, status.Guid );
				Assert.NotEqual( files.Guid, status.RemoteGuid );
				Assert.Equal( 2, status.ConnectionCount );
				Assert.False( status.IsForgettable );
				Assert.Equal( new RemoteVaultInfo( ground.Info.VaultGuid, "Ground Vault" ), cloud.Agent.GetRemoteVaults().Single() );
				Assert.Empty( cloud.Agent.GetStatusInfoForRemoteServices( Guid.NewGuid() ) );

				// In the cloud the service goes by its remote GUID, and so do its answers.
				var service = cloud.Service( status.RemoteGuid );
				var context = new HostOperationContext( cloud.Vault );
				var app = CloudAgentApplication.AppGuid;
				Assert.Equal( $"{status.RemoteGuid:N} {status.RemoteGuid} {app:N} {app} c1 GetConfiguration {{}} Cloud Vault",
					service.ExecuteExtensionMethod( context, "c1", "GetConfiguration", "{}" ) );
				Assert.Equal( new[] { "c1", "c2" }, service.GetRepositoryConnectionIds( context, false ) );
				Assert.True( service.CreateRepositoryConnection( context, "c2" ).CanOpenSessions );

				// Registered again (the ground agent reconnected): the same service and remote GUID,
				// and the host is told the service's connections are invalid.
				ground.Register( cloud );
				Assert.Equal( status.RemoteGuid, cloud.Status().Single().RemoteGuid );
				Assert.Same( service, cloud.Service( status.RemoteGuid ) );
				Assert.Equal( new[] { "c1", "c2" }, cloud.Host.InvalidatedConnections
					.Where( i => i.ServiceGuid == status.RemoteGuid && i.Recreate ).Select( i => i.ConnectionId ).OrderBy( i => i ) );

				// The link drops: the service is out of reach and answers from what it knew.
				ground.Unlink();
				WaitUntil( () => !cloud.Status().Single().IsConnected, "the disconnection", 20 );
				var connection = service.CreateRepositoryConnection( context, "c1" );
				Assert.False( connection.CanOpenSessions );
				Assert.Equal( "Connection c1", connection.GetConnectionInfo().Name );
				var e = Assert.Throws<Exception>( () => service.ExecuteExtensionMethod( context, "c1", "GetConfiguration", "{}" ) );
				Assert.Equal( ErrorStrings.GroundLink_ServiceUnavailable, e.Message );
			}
		}

		[Fact]
		public void ConfigurationEntriesAreReroutedAndRestored()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			{
				var adopted = ground.Add( "Adopted", "a1" );
				var kept = ground.Add( "Kept", "k1" );
				var supplied = ground.Add( "Supplied", "s1" );
				supplied.DomainDefinition = "supplied " + supplied.Guid;

				// Entries the cloud vault held before; the application registers another one while
				// it builds its services.
				var before = new NamedValues();
				before[ ground.Key( kept ) ] = "kept " + kept.Guid;
				before[ ground.Key( supplied ) ] = "local " + supplied.Guid;
				cloud.Vault.NamedValueStorageOperations.SetNamedValues( ConfigurationType, DomainsNamespace, before );
				ground.OnInitialize = context =>
				{
					var entry = new NamedValues();
					entry[ ground.Key( adopted ) ] = "adopted " + adopted.Guid;
					context.TransactionVault.NamedValueStorageOperations.SetNamedValues( ConfigurationType, DomainsNamespace, entry );
				};

				cloud.WriteSettings( enabled: true );
				cloud.Start();
				ground.Link( cloud );
				ground.Register( cloud );
				WaitUntil( () => cloud.Cached() == 3, "the reinitialization", 20 );

				// Each service's definition, in the cloud's GUIDs: the supplied one, else its entry.
				var status = cloud.Status().ToDictionary( s => s.Name );
				Assert.Equal( "adopted " + status[ "Adopted" ].RemoteGuid, status[ "Adopted" ].DomainDefinition );
				Assert.Equal( "kept " + status[ "Kept" ].RemoteGuid, status[ "Kept" ].DomainDefinition );
				Assert.Equal( "supplied " + status[ "Supplied" ].RemoteGuid, status[ "Supplied" ].DomainDefinition );

				// The entry made while registering is moved to the service; those from before stay.
				var stored = cloud.Vault.NamedValueStorageOperations.GetNamedValues( ConfigurationType, DomainsNamespace );
				Assert.False( stored.Contains( ground.Key( adopted ) ) );
				Assert.Equal( "kept " + kept.Guid, stored[ ground.Key( kept ) ] );
				Assert.Equal( "local " + supplied.Guid, stored[ ground.Key( supplied ) ] );
			}
		}

		[Fact]
		public void ForgetsOnlyDisconnectedServices()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			{
				ground.Add( "Files", "c1" );
				cloud.WriteSettings( enabled: true );
				cloud.Start();
				ground.Link( cloud );
				ground.Register( cloud );
				WaitUntil( () => cloud.Cached() == 1, "the remote service", 20 );
				var remoteGuid = cloud.Status().Single().RemoteGuid;

				Assert.False( cloud.Agent.CanServiceBeForgotten( remoteGuid ) );
				var e = Assert.Throws<Exception>( () => cloud.Agent.ForgetService( remoteGuid ) );
				Assert.Equal( ErrorStrings.GroundLink_CannotForgetConnectedApp, e.Message );

				ground.Unlink();
				WaitUntil( () => cloud.Agent.CanServiceBeForgotten( remoteGuid ), "the disconnection", 20 );
				cloud.Agent.ForgetService( remoteGuid );
				Assert.Equal( 0, cloud.Cached() );
				WaitUntil( () => !cloud.Agent.GetKnownServices().Any() && !cloud.Status().Any(), "the service to be forgotten", 20 );
			}
		}

		[Fact]
		public void TheCacheBringsServicesBackAfterARestart()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			{
				ground.Add( "Files", "c1", "c2" );
				cloud.WriteSettings( enabled: true );
				cloud.Start();
				ground.Link( cloud );
				ground.Register( cloud );
				WaitUntil( () => cloud.Cached() == 1, "the remote service", 20 );
				var remoteGuid = cloud.Status().Single().RemoteGuid;

				cloud.Stop();
				ground.Unlink();
				cloud.Start();
				var cached = cloud.Status().Single();
				Assert.Equal( remoteGuid, cached.RemoteGuid );
				Assert.False( cached.IsConnected );
				Assert.Equal( 2, cached.ConnectionCount );
				Assert.True( cached.IsForgettable );

				// The application comes back: a known one, its services refreshed at once.
				ground.Link( cloud );
				ground.Register( cloud );
				var refreshed = cloud.Status().Single();
				Assert.True( refreshed.IsConnected );
				Assert.Equal( remoteGuid, refreshed.RemoteGuid );
			}
		}

		[Fact]
		public void StoppingTellsTheRegisteredApplicationsBeforeTheServerStops()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			{
				cloud.WriteSettings( enabled: true, reinitializationDelay: 3600 );
				var agent = cloud.Start().Agent;
				ground.Register( cloud );
				bool? listening = null;
				ground.OnDisconnect = () =>
				{
					Thread.Sleep( 500 );
					listening = agent.IsServerListening();
				};

				cloud.Stop();
				Assert.True( listening );
				Assert.False( agent.IsServerListening() );
			}
		}

		[Fact]
		public void AReinitializationFailsAtOnceWhileAnotherHoldsTheState()
		{
			using( var cloud = new Cloud() )
			using( var ground = new Ground() )
			using( var building = new ManualResetEventSlim() )
			using( var release = new ManualResetEventSlim() )
			{
				ground.Add( "Files", "c1" );
				ground.OnInitialize = context =>
				{
					building.Set();
					release.Wait( 20000 );
				};
				cloud.WriteSettings( enabled: true );
				cloud.Start();
				ground.Link( cloud );
				ground.Register( cloud );
				Assert.True( building.Wait( 20000 ) );

				// The delayed reinitialization holds the state while the application builds its
				// services; the host's next one fails with a timeout.
				Assert.Throws<TimeoutException>( () => cloud.Host.RepositoryConnectors.NotifyVaultStructureChange() );
				release.Set();
				WaitUntil( () => cloud.Status().Any( s => s.IsConnected ), "the first reinitialization", 20 );
			}
		}
	}
}
