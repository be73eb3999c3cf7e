using System.Runtime.Serialization;
using CyviRel.ExternalConnectorHost.RemotingServices;
using CyviRel.VAF.Configuration;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
#pragma warning disable CS0618
	/// <summary>
	/// The cloud agent's settings, held in the cloud vault.
	/// </summary>
	[DataContract]
	public class CloudAgentSettings
	{
		/// <summary>
		/// True when the cloud agent listens for ground agents.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$CloudAgent_Enabled__Label", DefaultValue = false )]
		public bool Enabled { get; set; }

		/// <summary>
		/// True when the cloud agent logs its debug messages.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$CloudAgent_Debug__Label", DefaultValue = false )]
		public bool Debug { get; set; }

		/// <summary>
		/// How often the cloud agent pings the ground applications, in seconds.
		/// </summary>
		[DataMember]
		[JsonConfIntegerEditor( Label = "$$CloudAgent_KeepAliveInterval__Label", Min = 5, Max = 3600, DefaultValue = 60 )]
		public int KeepAliveIntervalSeconds { get; set; } = 60;

		/// <summary>
		/// How long after a new ground application registers the repository connectors are
		/// reinitialized, in seconds.
		/// </summary>
		[DataMember]
		[JsonConfIntegerEditor( Label = "$$CloudAgent_ReinitializationDelay__Label", Min = 0, Max = 3600, DefaultValue = 10 )]
		public int ReinitializationDelaySeconds { get; set; } = 10;

		/// <summary>
		/// How the cloud agent listens.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$CloudAgent_RemotingService__Label" )]
		public GrpcRemotingServiceSettings RemotingService { get; set; } = new GrpcRemotingServiceSettings();
	}
#pragma warning restore CS0618
}
