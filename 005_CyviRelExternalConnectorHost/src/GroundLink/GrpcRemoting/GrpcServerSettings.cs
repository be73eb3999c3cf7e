using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using CyviRel.VAF.Configuration;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
#pragma warning disable CS0618
	/// <summary>
	/// Settings for the gRPC remoting server.
	/// </summary>
	public class GrpcServerSettings
	{
		/// <summary>
		/// Target host.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$RemotingServer_Host__Label", HelpText = "$$RemotingServer_Host__HelpText", IsRequired = true )]
		public virtual string Host { get; set; }

		/// <summary>
		/// Server endpoint.
		/// </summary>
		[DataMember]
        [JsonConfIntegerEditor( Label = "$$RemotingServer_Endpoint__Label", HelpText = "$$RemotingServer_Endpoint__HelpText", Min = 1, Max = 65535, DefaultValue = 443 )]
        public virtual int Endpoint { get; set; } = 443;

		/// <summary>
		/// Clone.
		/// </summary>
		/// <returns>The clone.</returns>
		public virtual GrpcServerSettings Clone()
		{
			// Copies host and endpoint only; a subclass with more settings must override this.
			return new GrpcServerSettings() 
			{ 
				Host = this.Host, 
				Endpoint = this.Endpoint
			};
		}

		/// <summary>
		/// Compares essential parts of settings (NOT authentication) and returns true if the two are the same. 
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public virtual bool SignificantPropertiesEqual( GrpcServerSettings settings )
		{
			// Check for equals.
			return settings != null
				&& string.Equals( settings.Host, Host, StringComparison.OrdinalIgnoreCase )
				&& settings.Endpoint == Endpoint;
		}
    }

	/// <summary>
	/// Settings of the <see cref="GrpcClientChannel"/>.
	/// </summary>
	[Serializable]
	[DataContract]
	public class GrpcClientChannelSettings
	{
		/// <summary>
		/// Network address where to connect. May  or may not  contain the endpoint.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$GroundLinkClientChannel_NetworkAddress__Label", HelpText = "$$GroundLinkClientChannel_NetworkAddress__HelpText", IsRequired = true )]
		public string NetworkAddress { get; set; }

		/// <summary>
		/// Endpoint.
		/// </summary>
		[DataMember]
        [JsonConfIntegerEditor( Label = "$$GroundLinkClientChannel_Endpoint__Label", HelpText = "$$GroundLinkClientChannel_Endpoint__HelpText", Min = 1, Max = 65535, IsRequired = true )]
        public int? Endpoint { get; set; }

		/// <summary>
		/// Connect securely?
		/// </summary>
		[DataMember]
        [JsonConfEditor( Label = "$$GroundLinkClientChannel_Secure__Label", HelpText = "$$GroundLinkClientChannel_Secure__HelpText", DefaultValue = true )]
        public bool Secure { get; set; } = true;

		/// <summary>
		/// How often we try to reconnect in seconds.
		/// </summary>
        [DataMember]
        [JsonConfIntegerEditor( Label = "$$GroundLinkClientChannel_ReconnectInterval__Label", HelpText = "$$GroundLinkClientChannel_ReconnectInterval__HelpText", Min = 5, Max = 3600, DefaultValue = 60 )]
        public int ReconnectIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// How often we ping the connection in seconds.
        /// </summary>
        [DataMember]
        [JsonConfIntegerEditor( Label = "$$GroundLinkClientChannel_KeepAlivetInterval__Label", HelpText = "$$GroundLinkClientChannel_KeepAlivetInterval__HelpText", Min = 5, Max = 3600, DefaultValue = 60 )]
        public int KeepAliveIntervalSeconds { get; set; } = 60;

		/// <summary>
		/// The remote vault's GUID. We only connect to this vault.
		/// </summary>
		[DataMember]
		[JsonConfEditor( Label = "$$GroundLinkClientChannel_VaultGuid__Label", HelpText = "$$GroundLinkClientChannel_VaultGuid__HelpText", IsRequired = true, RegExMask = @"^\{[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}$" )]
		public string VaultGuid { get; set; }

		/// <summary>
		/// A shared key that is to be used to identify to the target vault. Each call is accompanied
		/// by a shared key. When the call arrives, the target vault verifies that the shared secret
		/// (which gets mapped onto user accounts on the target vault) matches the shared secret
		/// used for a given service packet. If the key does not match an exception is raised.
		/// </summary>
		[DataMember]
		[JsonConfEditor( IsRequired = true, Label = "$$GroundLinkClientChannel_SharedSecret__Label", HelpText = "$$GroundLinkClientChannel_SharedSecret__HelpText" ), Security( IsPassword = false )]
		public string SharedSecret { get; set; }

        /// <summary>
        /// Only administrators may change the timeouts.
        /// </summary>
        [DataMember]
        [JsonConfEditor( Label = "$$TimeoutSettings__Label", HelpText = "$$TimeoutSettings__HelpText" ), Security( ChangeBy = SecurityAttribute.UserLevel.Administrative )]
        public TimeoutSettings Timeouts { get; set; } = new TimeoutSettings();

        /// <summary>
        /// The timeouts are deep cloned so the copy can be edited separately.
        /// </summary>
        public GrpcClientChannelSettings Clone()
            => new GrpcClientChannelSettings()
            {
                NetworkAddress = NetworkAddress,
                Endpoint = Endpoint,
                Secure = Secure,
                VaultGuid = VaultGuid,
                SharedSecret = SharedSecret,
                Timeouts = Timeouts?.Clone(),
                ReconnectIntervalSeconds = ReconnectIntervalSeconds,
                KeepAliveIntervalSeconds = KeepAliveIntervalSeconds
            };

        /// <summary>
        /// Host and vault guid compare without case; the shared secret compares exactly. Timeouts
        /// and intervals are left out, so changing only those counts as equal.
        /// </summary>
        public virtual bool SignificantPropertiesEqual( GrpcClientChannelSettings settings )
		{
			// Equal?
			return settings != null
				&& string.Equals( settings.NetworkAddress, this.NetworkAddress, StringComparison.OrdinalIgnoreCase )
				&& settings.Endpoint == this.Endpoint
				&& settings.Secure == this.Secure
				&& string.Equals( settings.VaultGuid, this.VaultGuid, StringComparison.OrdinalIgnoreCase )
				&& settings.SharedSecret == this.SharedSecret;
		}

        /// <summary>
        /// Copies the settings that SignificantPropertiesEqual ignores, so they can change without
        /// counting as a different channel.
        /// </summary>
        public virtual void UpdateInsignificantPropertiesFrom(GrpcClientChannelSettings settings)
        {
            // A null source leaves the current values unchanged.
            if ( settings == null )
                return;

            // A null Timeouts in the source sets this instance's timeouts to null.
            this.Timeouts = settings.Timeouts?.Clone();
            this.ReconnectIntervalSeconds = settings.ReconnectIntervalSeconds;
            this.KeepAliveIntervalSeconds = settings.KeepAliveIntervalSeconds;
        }
    }
#pragma warning restore CS0618
}
