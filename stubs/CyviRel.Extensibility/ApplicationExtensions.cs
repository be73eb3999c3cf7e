// Stand-in for the vault server's extensibility API (CyviRel.Extensibility): application
// extensions (objects a vault application publishes for others in the same host to read),
// application licensing, and the service kinds and traits a connector host asks about. Types and
// the members the project calls.
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Applications
{
	/// <summary>An object a vault application publishes for others to read through the host.</summary>
	[Serializable]
	public abstract class ApplicationExtension
	{
	}

	/// <summary>Describes one extension an application offers.</summary>
	[Serializable]
	public class ExtensionInfo
	{
		public ExtensionInfo( string extensionType, string instanceId, string name, string description, string id )
		{
			this.ExtensionType = extensionType;
			this.InstanceId = instanceId;
			this.Name = name;
			this.Description = description;
			this.Id = id;
		}

		public string ExtensionType { get; }

		public string InstanceId { get; }

		public string Name { get; }

		public string Description { get; }

		public string Id { get; }
	}

	/// <summary>A vault application that publishes extensions.</summary>
	public interface IApplicationExtensionService
	{
		IEnumerable<ExtensionInfo> GetExtensionInfos( string extensionType );

		ApplicationExtension GetExtension( string extensionType, string instanceId, object configuration );
	}

	/// <summary>A service whose configuration domain has commands of its own.</summary>
	public interface IServiceCustomCommands
	{
		/// <summary>The commands of the given instance's domain, as command objects.</summary>
		List<object> GetServiceSubDomainCommandsAsObjects( string instance );
	}
}

namespace CyviRel.Extensibility.ExternalObjectTypes
{
	/// <summary>A service that serves external object types.</summary>
	public interface IExternalObjectTypeService
	{
	}

	/// <summary>How a service's configuration is edited.</summary>
	public enum ConfigurationMode
	{
		NotConfigurable = 0,
		Configurable = 1
	}
}
