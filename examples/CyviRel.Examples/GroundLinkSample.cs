/*
 * Defines a minimal connector application with one service and one connection "sample" whose
 * "Hello" extension method reports the process and vaults it runs in. When a call crosses the
 * ground link, this shows where the call was actually executed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.GroundLink;
using Newtonsoft.Json.Linq;

namespace CyviRel.Examples
{
	/// <summary>
	/// The small connector application that the ground's connector host of the `groundlink`
	/// command runs inside a GroundApplicationWrapper: one repository connector service with one
	/// connection, answering the extension method "Hello".
	/// </summary>
	public class GroundLinkSampleApplication : ApplicationBase, IAlternateVaultConfigurable
	{
		/// <summary>
		/// This GUID is used as the application's identity both when the ground host starts the
		/// wrapper and when its status is looked up.
		/// </summary>
		public static readonly Guid AppGuid = Guid.Parse( "{6F1D2A4B-3C5E-4B7A-9D1F-2E3C4B5A6D7E}" );

		private GroundLinkSampleService service;
		private CyviRelAPI.Vault configurationVault;

		public bool IsAlternateVaultConfigurable => true;

		public void SetConfigurationVault( CyviRelAPI.Vault vault )
		{
			this.configurationVault = vault;
		}

		public override void Initialize( IOperationContext operationContext, IApplicationContext applicationContext )
		{
			// SetConfigurationVault must run before Initialize for its vault to be used. Otherwise
			// the service reads the permanent vault.
			this.service = new GroundLinkSampleService( this.configurationVault ?? applicationContext.PermanentVault );
		}

		/// <summary>
		/// Until Initialize has run, this array holds a single null.
		/// </summary>
		public override IEnumerable<IService> Services => new IService[] { this.service };
	}

	/// <summary>
	/// The sample's repository connector service.
	/// </summary>
	public class GroundLinkSampleService : MarshalByRefObject, IRepositoryConnectorService, IService, IExtensionMethodTarget, IServiceCustomCommands
	{
		public const string ConnectionId = "sample";

		private readonly CyviRelAPI.Vault configurationVault;

		public GroundLinkSampleService( CyviRelAPI.Vault configurationVault )
		{
			this.configurationVault = configurationVault;
		}

		public Guid Guid { get; } = Guid.Parse( "{0B8C7D6E-5F4A-4B3C-8D2E-1F0A9B8C7D6E}" );

		public string Name => "Sample repository connector";

		public IEnumerable<string> GetRepositoryConnectionIds( IOperationContext operationContext, bool refresh )
			=> new[] { ConnectionId };

		/// <summary>
		/// Only the id "sample" is accepted, and each call builds a new connection object.
		/// </summary>
		public IRepositoryConnection CreateRepositoryConnection( IOperationContext operationContext, string connectionId )
		{
			if( connectionId != ConnectionId )
				throw new ArgumentException( "No connection " + connectionId + "." );
			return new GroundLinkSampleConnection();
		}

		/// <summary>
		/// Access is granted for every instance and method; ExecuteExtensionMethod itself rejects
		/// every method except "Hello".
		/// </summary>
		public bool CheckExtensionMethodAccess( IOperationContext operationContext, string instance, string method ) => true;

		/// <summary>
		/// "Hello" (input {"name": ...}) answers who answers: this process, the vault whose
		/// configuration the service reads and the vault of the call.
		/// </summary>
		public string ExecuteExtensionMethod( IOperationContext operationContext, string instance, string method, string input )
		{
			if( method != "Hello" )
				throw new NotSupportedException( "The sample has no extension method " + method + "." );
			// If input has no "name", the cast yields null and the greeting just omits the name.
			// If input is not JSON, JObject.Parse throws.
			return "Hello " + (string) JObject.Parse( input )[ "name" ] + ", from the sample connector in process " + Process.GetCurrentProcess().Id +
				" (configured in \"" + this.configurationVault.Name + "\"), connection \"" + instance +
				"\", called in \"" + operationContext.TransactionVault.Name + "\"";
		}

		public List<object> GetServiceSubDomainCommandsAsObjects( string instance ) => new List<object>();

		/// <summary>
		/// A null lease makes the marshaled object live until its AppDomain ends, so proxies held
		/// across the link do not expire after idle time.
		/// </summary>
		public override object InitializeLifetimeService() => null;
	}

	/// <summary>
	/// The sample's one repository connection.
	/// </summary>
	public class GroundLinkSampleConnection : MarshalByRefObject, IRepositoryConnection
	{
		public IRepositoryConnectorDeclaration Declaration { get; } = new SerializableRepositoryConnectorDeclaration { DisplayName = "Sample repository" };

		public bool CanOpenSessions => true;

		public ConnectionInfo GetConnectionInfo() => new ConnectionInfo( GroundLinkSampleService.ConnectionId, "Sample repository" );

		/// <summary>
		/// Same reason as for the service: connections handed to the other side keep no expiring
		/// lease.
		/// </summary>
		public override object InitializeLifetimeService() => null;
	}
}
