using System.Runtime.Serialization;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.GroundLink;
using CyviRel.VAF.Configuration;

namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
	/// <summary>
	/// The ground agent's settings, held in the ground vault by GroundAgentSettingsHelper.
	/// </summary>
	[DataContract]
	public class GroundAgentSettings
	{
		/// <summary>
		/// True when the wrapped connector applications link to the cloud.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$GroundAgent_Enabled__Label", HelpText = "$$GroundAgent_Enabled__HelpText", DefaultValue = false )]
		public bool Enabled { get; set; }

		/// <summary>
		/// How the ground agent reaches the cloud agent.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$GroundAgent_Channel__Label", HelpText = "$$GroundAgent_Channel__HelpText" )]
		public GrpcClientChannelSettings Channel { get; set; } = new GrpcClientChannelSettings();

		/// <summary>
		/// How the ground agent reaches the cloud vault's server, from which the connector
		/// applications may read their configuration; none when null.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$GroundAgent_CloudVault__Label", HelpText = "$$GroundAgent_CloudVault__HelpText" )]
		public CyviRelConnectionConfiguration CloudVault { get; set; }

		/// <summary>
		/// The password that applying or removing a connector's configuration asks for. It is
		/// redacted when the settings are read.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$GroundAgent_ConfigurationPassword__Label", HelpText = "$$GroundAgent_ConfigurationPassword__HelpText" ), Security( IsPassword = true )]
		public string ConfigurationPassword { get; set; }

		/// <summary>
		/// The cloud vault connection as the ground link's connection settings; null when none is set.
		/// </summary>
		public CyviRelConnectionSettings GetConnectionSettings()
		{
			if( this.CloudVault == null )
				return null;
			return new CyviRelConnectionSettings
			{
				ProtocolSequence = this.CloudVault.ProtocolSequence,
				NetworkAddress = this.CloudVault.NetworkAddress,
				Endpoint = this.CloudVault.Endpoint ?? 0,
				Encrypted = this.CloudVault.Encrypted
			};
		}
	}
}
