// Stand-in for the vault server's extensibility API (CyviRel.Extensibility): what else the host
// tells an application about itself (its descriptive info, folders and licence code), the host's
// operations on the application extensions of the vault, application licensing, the repository
// connector declaration copied for serialization, and applications that can be configured from
// another vault. Types and the members the project calls.
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Applications
{
	public partial interface IApplicationContext
	{
		/// <summary>The application's descriptive info.</summary>
		ApplicationInfo ApplicationInfo { get; }

		/// <summary>The folder the application's files are in.</summary>
		string Path { get; }

		/// <summary>A folder for the application's temporary files.</summary>
		string TempPath { get; }

		/// <summary>The licence code installed for the application.</summary>
		string LicenseCode { get; }
	}

	/// <summary>The descriptive info of a vault application.</summary>
	[Serializable]
	public class ApplicationInfo
	{
		public Guid Guid { get; set; }

		public string Version { get; set; }

		public string Description { get; set; }

		public string Publisher { get; set; }
	}

	public partial interface IServerAccess
	{
		/// <summary>The host's operations on the application extensions of the vault.</summary>
		IApplicationExtensionOperations ApplicationExtensions { get; }
	}

	/// <summary>The host's operations on the extensions the vault's applications publish.</summary>
	public interface IApplicationExtensionOperations
	{
		/// <summary>The extensions of the type that the vault's applications offer.</summary>
		IEnumerable<ApplicationExtensionInfo> GetApplicationExtensionInfos( string extensionType );

		/// <summary>The extension of the type that the application publishes; null where it publishes none.</summary>
		ApplicationExtension GetApplicationExtension( Guid applicationGuid, string extensionType, string instanceId, object configuration );
	}

	/// <summary>An extension one application offers.</summary>
	[Serializable]
	public class ApplicationExtensionInfo
	{
		public ApplicationExtensionInfo( ApplicationInfo applicationInfo, ExtensionInfo extensionInfo )
		{
			this.ApplicationInfo = applicationInfo;
			this.ExtensionInfo = extensionInfo;
		}

		public ApplicationInfo ApplicationInfo { get; }

		public ExtensionInfo ExtensionInfo { get; }
	}

	/// <summary>A vault application that checks its own licence.</summary>
	public interface ILicensedApplication
	{
		void SetApplicationLicense( string license );

		CyviRelAPI.MFApplicationLicenseStatus GetApplicationLicenseStatus( string license = null );

		string GetApplicationLicenseDetails( string license = null );
	}
}

namespace CyviRel.Extensibility.ExternalRepositories
{
	public partial class SerializableRepositoryConnectorDeclaration
	{
		public SerializableRepositoryConnectorDeclaration()
		{
		}

		/// <summary>A serializable copy of the declaration.</summary>
		public SerializableRepositoryConnectorDeclaration( IRepositoryConnectorDeclaration declaration )
		{
			this.DisplayName = declaration.DisplayName;
		}
	}
}

namespace CyviRel.Extensibility.GroundLink
{
	/// <summary>An application that can read its configuration from a vault other than its own.</summary>
	public interface IAlternateVaultConfigurable
	{
		/// <summary>True when the application supports it.</summary>
		bool IsAlternateVaultConfigurable { get; }

		/// <summary>The vault the application reads its configuration from.</summary>
		void SetConfigurationVault( CyviRelAPI.Vault vault );
	}
}
