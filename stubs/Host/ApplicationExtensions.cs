// Stand-in for the connector host's application extensions: the host gathers the extensions that
// its started applications publish (those that are IApplicationExtensionService), and tells each
// application what it is (its descriptive info, folders and licence code).
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;

namespace CyviRel.Host
{
	public partial class ServerAccess
	{
		public IApplicationExtensionOperations ApplicationExtensions => new ApplicationExtensionOperations( this );

		/// <summary>
		/// The started applications with their contexts, as they are now.
		/// </summary>
		internal Tuple<ApplicationBase, IApplicationContext>[] StartedApplications()
		{
			lock ( this.applications )
				return this.applications.ToArray();
		}
	}

	/// <summary>
	/// The host's operations on the extensions its started applications publish.
	/// </summary>
	public class ApplicationExtensionOperations : MarshalByRefObject, IApplicationExtensionOperations
	{
		private readonly ServerAccess serverAccess;

		public ApplicationExtensionOperations( ServerAccess serverAccess )
		{
			this.serverAccess = serverAccess;
		}

		public IEnumerable<ApplicationExtensionInfo> GetApplicationExtensionInfos( string extensionType )
		{
			var result = new List<ApplicationExtensionInfo>();
			foreach ( var entry in this.serverAccess.StartedApplications() )
			{
				if ( entry.Item1 is IApplicationExtensionService service )
					result.AddRange( ( service.GetExtensionInfos( extensionType ) ?? Enumerable.Empty<ExtensionInfo>() )
						.Where( info => info.ExtensionType == extensionType )
						.Select( info => new ApplicationExtensionInfo( entry.Item2.ApplicationInfo, info ) ) );
			}
			return result;
		}

		public ApplicationExtension GetApplicationExtension( Guid applicationGuid, string extensionType, string instanceId, object configuration )
		{
			var entry = this.serverAccess.StartedApplications().FirstOrDefault( a => a.Item2.Guid == applicationGuid );
			return ( entry?.Item1 as IApplicationExtensionService )?.GetExtension( extensionType, instanceId, configuration );
		}

		public override object InitializeLifetimeService() => null;
	}

	public partial class ApplicationContext
	{
		private ApplicationInfo applicationInfo;

		/// <summary>
		/// The application's descriptive info; by default one that names only its GUID.
		/// </summary>
		public ApplicationInfo ApplicationInfo
		{
			get => this.applicationInfo ?? ( this.applicationInfo = new ApplicationInfo { Guid = this.Guid } );
			set => this.applicationInfo = value;
		}

		public string Path { get; set; }

		public string TempPath { get; set; }

		public string LicenseCode { get; set; }
	}
}
