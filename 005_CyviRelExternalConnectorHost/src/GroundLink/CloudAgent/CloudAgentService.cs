using System;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.RemotingServices;
using CyviRel.VAF.Configuration;
using Newtonsoft.Json;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// The cloud agent's service: holds its settings, read from the cloud vault's named-value
	/// storage, and tells when they change.
	/// </summary>
	public class CloudAgentService : IService
	{
		private readonly SettingsHelper<CloudAgentSettings> settingsHelper;
		private GroundLinkLogger logger;
		private CloudAgentSettings settings = new CloudAgentSettings();
		private bool settingsValid;

		/// <param name="settingsHelper">Where the settings are held; by default <see cref="CloudAgentSettingsHelper"/>.</param>
		public CloudAgentService( SettingsHelper<CloudAgentSettings> settingsHelper = null )
		{
			this.settingsHelper = settingsHelper ?? new CloudAgentSettingsHelper();
		}

		/// <summary>
		/// Raised by <see cref="Reinitialize"/> when the settings changed.
		/// </summary>
		public event EventHandler SettingsChanged;

		public Guid Guid => CloudAgentApplication.AppGuid;

		public string Name => "Cloud Agent";

		/// <summary>
		/// True when the settings enable the agent and are valid.
		/// </summary>
		public bool CanRun => this.settings.Enabled && this.settingsValid;

		public bool Debug => this.settings.Debug;

		public int KeepAliveIntervalSeconds => this.settings.KeepAliveIntervalSeconds;

		public int ReinitializationDelaySeconds => this.settings.ReinitializationDelaySeconds;

		/// <summary>
		/// A copy of the settings the ground link server listens with.
		/// </summary>
		public GrpcRemotingServiceSettings GetSettings()
			=> JsonConvert.DeserializeObject<GrpcRemotingServiceSettings>( JsonConvert.SerializeObject( this.settings.RemotingService ) );

		public void Initialize( CyviRelAPI.Vault vault, GroundLinkLogger logger )
		{
			this.logger = logger;
			this.Load( vault );
		}

		/// <summary>
		/// Reads the settings again; raises <see cref="SettingsChanged"/> when they differ.
		/// </summary>
		public void Reinitialize( CyviRelAPI.Vault vault )
		{
			var before = JsonConvert.SerializeObject( this.settings );
			this.Load( vault );
			if ( JsonConvert.SerializeObject( this.settings ) != before )
			{
				this.logger?.Info( Strings.GroundLink_CloudAgentSettingsChanged );
				this.SettingsChanged?.Invoke( this, EventArgs.Empty );
			}
		}

		public void Uninitialize()
		{
			this.SettingsChanged = null;
		}

		private void Load( CyviRelAPI.Vault vault )
		{
			this.settings = this.settingsHelper.Load( vault );
			this.settingsValid = this.settingsHelper.IsValid( vault, this.settings );
			if ( this.settings.Enabled && !this.settingsValid )
				this.logger?.Warn( Strings.GroundLink_CloudAgentSettingsInvalid );
		}
	}

	/// <summary>
	/// Holds the cloud agent's settings in the named value "CloudAgent" of the namespace
	/// "CyviRel.Settings", as GroundAgentSettingsHelper holds the ground agent's.
	/// </summary>
	public class CloudAgentSettingsHelper : SettingsHelper<CloudAgentSettings>
	{
		public CloudAgentSettingsHelper()
			: base( "CyviRel.Settings", "CloudAgent", "Ground Link Cloud Agent", SecurityAttribute.UserLevel.SystemAdministrator )
		{
		}
	}

	/// <summary>
	/// Creates the cloud agent's service.
	/// </summary>
	public class CloudAgentServiceFactory
	{
		/// <summary>
		/// Creates the service of the application. It is created in the application's constructor,
		/// before the application has its log: the service gets the log at initialization.
		/// </summary>
		public virtual CloudAgentService Create( CloudAgentApplication application )
			=> new CloudAgentService();
	}
}
