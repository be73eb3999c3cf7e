using System;
using CyviRel.GroundLink;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// The status of a remote repository service as the cloud agent knows it.
	/// </summary>
	[Serializable]
	public class RemoteServiceStatusInfo
	{
		public string ApplicationName { get; set; }

		public string Version { get; set; }

		public string Publisher { get; set; }

		public string Description { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// The service's GUID in its ground vault.
		/// </summary>
		public Guid Guid { get; set; }

		/// <summary>
		/// The service's GUID in the cloud vault.
		/// </summary>
		public Guid RemoteGuid { get; set; }

		public Guid VaultGuid { get; set; }

		public string VaultName { get; set; }

		public bool IsConnected { get; set; }

		public int ConnectionCount { get; set; }

		/// <summary>
		/// True when the service may be forgotten: it is not connected.
		/// </summary>
		public bool IsForgettable { get; set; }

		public string DomainDefinition { get; set; }

		/// <summary>
		/// The ground vault of the service.
		/// </summary>
		public RemoteVaultInfo GetVaultInfo()
			=> new RemoteVaultInfo( this.VaultGuid, this.VaultName );
	}
}
