// Stand-in for the vault server's extensibility API (CyviRel.Extensibility): the base of a vault
// application, the context the host runs it in, its services, and the host's operations on
// repository connectors. Types and the members the project calls.
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Applications
{
	/// <summary>
	/// A vault application as the host runs it: initialized at start, reinitialized when the
	/// vault's structure or configuration changes, told before the host stops and uninitialized.
	/// </summary>
	public abstract class ApplicationBase : MarshalByRefObject
	{
		public virtual void Initialize( IOperationContext operationContext, IApplicationContext applicationContext )
		{
		}

		public virtual void Reinitialize( IOperationContext operationContext, IApplicationContext applicationContext )
		{
		}

		public virtual void Uninitialize( IOperationContext operationContext, IApplicationContext applicationContext )
		{
		}

		public virtual void PrepareToStop( IOperationContext operationContext, IApplicationContext applicationContext )
		{
		}

		/// <summary>The services the application offers the host.</summary>
		public abstract IEnumerable<IService> Services { get; }

		/// <summary>
		/// The host holds its applications for as long as they run, also where they are reached
		/// from another process.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>What the host tells an application about itself and its vault.</summary>
	public partial interface IApplicationContext
	{
		Guid Guid { get; }

		string Name { get; }

		/// <summary>The vault the application runs in, open for the application's lifetime.</summary>
		CyviRelAPI.Vault PermanentVault { get; }

		IServerAccess ServerAccess { get; }
	}

	/// <summary>A service of a vault application.</summary>
	public interface IService
	{
		Guid Guid { get; }

		string Name { get; }
	}
}

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>The host's operations on the repository connectors of a vault.</summary>
	public interface IRepositoryConnectorOperations
	{
		/// <summary>Tells the host that the vault's structure changed: it reinitializes its applications.</summary>
		void NotifyVaultStructureChange( Applications.IOperationContext operationContext = null );

		/// <summary>Tells the host that a repository connection of the service is no longer valid.</summary>
		void InvalidateRepositoryConnection( Applications.IOperationContext operationContext, IRepositoryConnectorService service, string connectionId, bool recreate );
	}

	/// <summary>The declaration of a repository connector.</summary>
	public interface IRepositoryConnectorDeclaration
	{
		/// <summary>The name shown for the connector.</summary>
		string DisplayName { get; }
	}
}
