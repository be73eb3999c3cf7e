using System;
using CyviRel.Extensibility.Applications;
using CyviRel.GroundLink;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// The context of an operation that the cloud agent has a ground application run: it travels
	/// to the ground with the call, and there gives the cloud vault, opened again from its login
	/// session at the cloud vault server the connection settings name, or the vault itself where
	/// it is bound to the caller's transaction.
	/// </summary>
	[Serializable]
	public class RemoteOperationContext : IOperationContext
	{
		/// <summary>
		/// The vault that travels with the context; null when the other end opens it again.
		/// </summary>
		private readonly CyviRelAPI.Vault vault;

		/// <summary>
		/// The vault as opened again at this end.
		/// </summary>
		[NonSerialized]
		private CyviRelAPI.Vault reopenedVault;

		/// <summary>
		/// A context whose vault the other end opens again from the login session.
		/// </summary>
		public RemoteOperationContext( string loginSessionID, CyviRelConnectionSettings connectionSettings, CyviRelAPI.LicenseStatus licenseStatus )
		{
			this.LoginSessionID = loginSessionID;
			this.ConnectionSettings = connectionSettings;
			this.LicenseStatus = licenseStatus;
		}

		/// <summary>
		/// A context of the vault.
		/// </summary>
		/// <param name="transactional">True when the vault is bound to the caller's transaction:
		/// it travels with the context and the other end calls it through the link. False: the
		/// other end opens it again from its login session.</param>
		public RemoteOperationContext( CyviRelAPI.Vault vault, CyviRelConnectionSettings connectionSettings, bool transactional )
			: this( vault.LoginSessionID, connectionSettings, vault.GetServerLicenseStatus() )
		{
			if ( transactional )
				this.vault = vault;
		}

		/// <summary>
		/// The login session of the cloud vault.
		/// </summary>
		public string LoginSessionID { get; }

		/// <summary>
		/// Where the cloud vault server is reached.
		/// </summary>
		public CyviRelConnectionSettings ConnectionSettings { get; }

		/// <summary>
		/// The licence status of the cloud vault server.
		/// </summary>
		public CyviRelAPI.LicenseStatus LicenseStatus { get; }

		public CyviRelAPI.Vault TransactionVault
		{
			get
			{
				if ( this.vault != null )
					return this.vault;
				if ( this.reopenedVault == null )
					this.reopenedVault = CyviRelAPI.Vault.Reopen( this.ConnectionSettings?.NetworkAddress, this.ConnectionSettings?.Endpoint ?? 0, this.LoginSessionID );
				return this.reopenedVault;
			}
		}
	}
}
