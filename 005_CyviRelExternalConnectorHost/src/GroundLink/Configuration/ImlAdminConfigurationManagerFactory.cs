using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRelAPI;

namespace CyviRel.ExternalConnectorHost.GroundLink.Configuration
{
	/// <summary>
	/// Factory for creating new <see cref="ImlAdminConfigurationManager"/>.
	/// </summary>
	public class ImlAdminConfigurationManagerFactory
	{
		/// <summary>
		/// Creates a new manager.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="registrationNamespace">The registration namespace.</param>
		/// <param name="applicationGuid">The application guid.</param>
		/// <returns>The manager.</returns>
		public virtual ImlAdminConfigurationManager Create(
			Vault vault,
			string registrationNamespace,
			System.Guid applicationGuid)
			=> new ImlAdminConfigurationManager(
				vault, 
				registrationNamespace, 
				applicationGuid);
	}

	/// <summary>
	/// Configuration request context for our ground link.
	/// </summary>
	/// <remarks>
	/// Unlike our other app classes, this one is for every inbound request from IML. 
	/// This doesn't directly match the interface constructor arguments, so we can't just reuse from elsewhere.
	/// </remarks>
	public class ImlConfigurationRequestContext : CyviRel.VAF.Configuration.AdminConfigurations.IConfigurationRequestContext
	{
		/// <summary>
		/// Constructs an instance.
		/// </summary>
		/// <param name="vault">The vault.</param>
		public ImlConfigurationRequestContext(Vault vault)
		{
			// Held for the life of this context; CurrentUserID reads from it on every access.
			this.Vault = vault;
		}

		/// <summary>
		/// The vault connection.
		/// </summary>
		public Vault Vault { get; private set; }

#pragma warning disable CA1720 // Identifier contains type name
		/// <summary>
		/// The name is fixed by IConfigurationRequestContext, so the naming rules are suppressed
		/// here.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "Jubjubnest_NamePropertiesWithPascalCase", Justification = "Interface property, we can't choose the name.")]
		public int CurrentUserID => this.Vault.CurrentLoggedInUserID;
#pragma warning restore CA1720 // Identifier contains type name

		/// <summary>
		/// The user session info.
		/// </summary>
		public SessionInfo CurrentUserSessionInfo => null;
	}
}
