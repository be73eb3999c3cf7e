using System.Runtime.Serialization;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.VAF.Configuration;

namespace CyviRel.ExternalConnectorHost.RemotingServices
{
#pragma warning disable CS0618
	/// <summary>
	/// Settings of the ground link listener of <see cref="GrpcServerChannel"/>.
	/// </summary>
	[DataContract]
	public class GrpcRemotingServiceSettings
	{
		/// <summary>
		/// True: listen through our own gRPC server (<see cref="VaultServer"/>); false: through the
		/// vault server's ground link listener.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$RemotingService_UseDedicatedVaultServer__Label", HelpText = "$$RemotingService_UseDedicatedVaultServer__HelpText", DefaultValue = false )]
		public bool UseDedicatedVaultServer { get; set; }

		/// <summary>
		/// Where the dedicated gRPC server listens.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$RemotingService_VaultServer__Label", HelpText = "$$RemotingService_VaultServer__HelpText", ShowWhen = "useDedicatedVaultServer" )]
		public GrpcServerSettings VaultServer { get; set; } = new GrpcServerSettings();

		/// <summary>
		/// The shared secrets a ground agent may connect with.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$RemotingService_SharedSecrets__Label", HelpText = "$$RemotingService_SharedSecrets__HelpText", ChildName = "$$RemotingService_SharedSecret__Label" ), Security( IsPassword = true )]
		public string[] SharedSecrets { get; set; }
	}
#pragma warning restore CS0618
}
