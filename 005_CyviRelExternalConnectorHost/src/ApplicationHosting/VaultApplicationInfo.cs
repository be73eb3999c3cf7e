using System;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
	/// <summary>
	/// The context of a vault application that the connector host builds itself: the
	/// application's identity, descriptive info, where it is loaded from, its folders and licence
	/// code, with the vault and server access it runs against set afterwards.
	/// </summary>
	public class VaultApplicationInfo : IApplicationContext
	{
		public VaultApplicationInfo(
			Guid guid,
			string name,
			string version,
			string description,
			string publisher,
			string assemblyPath,
			string className,
			string path,
			string tempPath,
			string licenseCode )
		{
			this.Guid = guid;
			this.Name = name;
			this.ApplicationInfo = new ApplicationInfo
			{
				Guid = guid,
				Version = version,
				Description = description,
				Publisher = publisher
			};
			this.AssemblyPath = assemblyPath;
			this.ClassName = className;
			this.Path = path;
			this.TempPath = tempPath;
			this.LicenseCode = licenseCode;
		}

		public Guid Guid { get; }

		public string Name { get; }

		public ApplicationInfo ApplicationInfo { get; }

		/// <summary>
		/// The assembly the application is loaded from.
		/// </summary>
		public string AssemblyPath { get; }

		/// <summary>
		/// The application's class in that assembly.
		/// </summary>
		public string ClassName { get; }

		public string Path { get; }

		public string TempPath { get; }

		public string LicenseCode { get; }

		public CyviRelAPI.Vault PermanentVault { get; set; }

		public IServerAccess ServerAccess { get; set; }
	}
}
