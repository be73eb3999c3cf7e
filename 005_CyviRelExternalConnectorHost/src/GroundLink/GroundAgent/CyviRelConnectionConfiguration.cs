using CyviRel.VAF.Configuration;
using System.Runtime.Serialization;

namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
	/// <summary>
	/// Configuration for connecting to the Vault Server via the CyviRelServerRemotingService.
	/// </summary>
	[DataContract]
	public class CyviRelConnectionConfiguration
	{
		/// <summary>
		/// The RPC protocol to be used (named pipes, TCP/IP or HTTP), for example "ncacn_np"
		/// </summary>
		[DataMember]
		[JsonConfEditor(Label = "$$CyviRelConnection_Protocol__Label", HelpText = "$$CyviRelConnection_Protocol__HelpText", IsRequired = true)]
		public string ProtocolSequence { get; set; }

		/// <summary>
		/// Network address to connect to, computername, IP, DNS
		/// </summary>
		[DataMember]
		[JsonConfEditor(Label = "$$CyviRelConnection_NetworkAddress__Label", HelpText = "$$CyviRelConnection_NetworkAddress__HelpText", IsRequired = true)]
		public string NetworkAddress { get; set; }

		/// <summary>
		/// The protocol specific endpoint to use, e.g. the TCP port number. May be null to use RPC endpoint mapper.
		/// </summary>
		[DataMember]
		[JsonConfEditor(Label = "$$CyviRelConnection_Endpoint__Label", HelpText = "$$CyviRelConnection_Endpoint__HelpText", IsRequired = true)]
		public int? Endpoint { get; set; }

		/// <summary>
		/// Force packet encryption on or off when this protocol binding is used. If null, default behavior is used.
		/// </summary>
		/// <remarks>
		/// If the server requires encrypted binding routes, and the target client should be unreachable otherwise,
		/// consider setting this to True
		/// - to prevent accidental binding of the wrong route, causing undefined behavior.
		/// </remarks>
		[DataMember]
		[JsonConfEditor(Label = "$$CyviRelConnection_Encrypted__Label", HelpText = "$$CyviRelConnection_Encrypted__HelpText", DefaultValue = false)]
		public bool Encrypted { get; set; }

		/// <summary>
		/// Clones the settings.
		/// </summary>
		public CyviRelConnectionConfiguration Clone() => new CyviRelConnectionConfiguration()
		{
			ProtocolSequence = this.ProtocolSequence,
			NetworkAddress = this.NetworkAddress,
			Endpoint = this.Endpoint,
			Encrypted = this.Encrypted
		};

		/// <summary>
		/// Checks the binding settings for equality.
		/// </summary>
		public virtual bool SignificantPropertiesEqual(CyviRelConnectionConfiguration settings)
			=> settings != null
				&& settings.ProtocolSequence == this.ProtocolSequence
				&& string.Equals(settings.NetworkAddress, this.NetworkAddress, System.StringComparison.OrdinalIgnoreCase)
				&& settings.Endpoint == this.Endpoint
				&& settings.Encrypted == this.Encrypted;
	}
}
