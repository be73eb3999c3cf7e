// Stand-in for the vault server's extensibility API (CyviRel.Extensibility), which vault
// applications are written against and the host hands in. Only the types and members that this
// project calls are here; they carry no logic of the real host.
using System;

namespace CyviRel.Extensibility.Applications
{
    /// <summary>The context of one operation the host runs a vault application in.</summary>
    public interface IOperationContext
    {
    }

    /// <summary>The host's services for a vault application.</summary>
    public interface IServerAccess
    {
    }

    /// <summary>A target of vault extension methods.</summary>
    public interface IExtensionMethodTarget
    {
    }
}

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>A service that connects a vault to external repositories.</summary>
    public interface IRepositoryConnectorService
    {
    }

    /// <summary>One connection of a repository connector service.</summary>
    public interface IRepositoryConnection
    {
    }

    /// <summary>The serializable declaration of a repository connector.</summary>
    [Serializable]
    public class SerializableRepositoryConnectorDeclaration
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
