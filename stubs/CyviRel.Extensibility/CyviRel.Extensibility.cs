// Stand-in for the vault server's extensibility API (CyviRel.Extensibility), which vault
// applications are written against and the host hands in. Only the types and members that this
// project calls are here; they carry no logic of the real host.
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>The context of one operation the host runs a vault application in.</summary>
    public interface IOperationContext
    {
        /// <summary>The vault the operation runs in.</summary>
        CyviRelAPI.Vault TransactionVault { get; }
    }

    /// <summary>The host's services for a vault application.</summary>
    public partial interface IServerAccess
    {
        /// <summary>The host's operations on the repository connectors of the vault.</summary>
        ExternalRepositories.IRepositoryConnectorOperations RepositoryConnectors { get; }

        /// <summary>Asks the host to restart the vault's applications.</summary>
        void RequestVaultApplicationRestart();
    }

    /// <summary>A target of vault extension methods.</summary>
    public interface IExtensionMethodTarget
    {
        string ExecuteExtensionMethod( IOperationContext operationContext, string instance, string method, string input );

        bool CheckExtensionMethodAccess( IOperationContext operationContext, string instance, string method );
    }
}

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>A service that connects a vault to external repositories.</summary>
    public interface IRepositoryConnectorService
    {
        Guid Guid { get; }

        string Name { get; }

        IEnumerable<string> GetRepositoryConnectionIds( Applications.IOperationContext operationContext, bool refresh );

        IRepositoryConnection CreateRepositoryConnection( Applications.IOperationContext operationContext, string connectionId );
    }

    /// <summary>One connection of a repository connector service.</summary>
    public interface IRepositoryConnection
    {
        /// <summary>The declaration of the connector the connection belongs to.</summary>
        IRepositoryConnectorDeclaration Declaration { get; }

        /// <summary>True when sessions can be opened on the connection.</summary>
        bool CanOpenSessions { get; }

        ConnectionInfo GetConnectionInfo();
    }

    /// <summary>The serializable declaration of a repository connector.</summary>
    [Serializable]
    public partial class SerializableRepositoryConnectorDeclaration : IRepositoryConnectorDeclaration
    {
        /// <summary>The name shown for the connector.</summary>
        public string DisplayName { get; set; }
    }

    /// <summary>Describes a repository connection by its id and name.</summary>
    [Serializable]
    public class ConnectionInfo
    {
        public ConnectionInfo( string id, string name )
        {
            this.Id = id;
            this.Name = name;
        }

        public string Id { get; set; }

        public string Name { get; set; }
    }
}
