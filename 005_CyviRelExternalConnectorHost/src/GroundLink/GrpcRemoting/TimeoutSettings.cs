/*
 * Holds the configurable remote call timeouts in seconds: Quick (15), Default (60) and Extended
 * (600), each accepting -1 as its editor minimum, plus optional per-method entries matched by
 * name. GrpcClientChannelSettings carries one instance and copies it through Clone, so a copied
 * settings object never shares its array or entries with the source.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
#pragma warning disable CS0618
    /// <summary>
    /// Settings for gRPC remoting timeouts.
    /// </summary>
    [DataContract]
	public class TimeoutSettings
    {
        /// <summary>
        /// Optional per-method overrides; may be null, and Clone keeps a null array null rather
        /// than making an empty one.
        /// </summary>
        [DataMember]
        [JsonConfEditor( Label = "$$TimeoutSettings_MethodTimeouts__Label", HelpText = "$$TimeoutSettings_MethodTimeouts__HelpText", ChildName = "$$TimeoutSettings_MethodTimeout__Label" )]
        public MethodTimeout[] MethodTimeouts { get; set; }

        /// <summary>
        /// Copies the three scalar timeouts and clones every MethodTimeout into a new array, so
        /// editing the copy's entries leaves the original untouched.
        /// </summary>
        public TimeoutSettings Clone() => new TimeoutSettings() 
        { 
            Quick = Quick, 
            Default = Default, 
            Extended = Extended,
            MethodTimeouts = MethodTimeouts?.Select( mt => mt.Clone() ).ToArray() 
        };

        [DataContract]
        [JsonConfEditor( NameMember = "name" )]
        public class MethodTimeout
        {
            /// <summary>
            /// Each new instance, including each clone, gets a fresh GUID from this initializer,
            /// because MethodTimeout.Clone does not copy it.
            /// </summary>
            [DataMember( Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99 )]
            [JsonConfEditor( TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true )]
            public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

            [DataMember]
            [JsonConfEditor( IsRequired = true, Label = "$$TimeoutSettings_MethodName__Label", HelpText = "$$TimeoutSettings_MethodName__HelpText" )]
            public string Name { get; set; }

            /// <summary>
            /// Nullable, so an entry can exist without a value; the editor allows -1 as the lowest
            /// number.
            /// </summary>
            [DataMember]
            [JsonConfIntegerEditor( IsRequired = true, Label = "$$TimeoutSettings_MethodTimeoutValue__Label", HelpText = "$$TimeoutSettings_MethodTimeoutValue__HelpText", Min = -1 )]
            public int? Timeout { get; set; }

            /// <summary>
            /// Copies only Name and Timeout; ArrayElementGuid comes from the property initializer
            /// instead.
            /// </summary>
            public MethodTimeout Clone() => new MethodTimeout() 
            { 
                Name = Name,
                Timeout = Timeout
            };
        }

        /// <summary>
        /// Timeout for a quick method call in seconds.
        /// </summary>
        [DataMember]
		[JsonConfIntegerEditor( Label = "$$TimeoutSettings_Quick__Label", HelpText = "$$TimeoutSettings_Quick__HelpText", Min = -1, DefaultValue = 15 )]
		public int Quick { get; set; } = 15;

		/// <summary>
		/// Timeout for a default method call in seconds.
		/// </summary>
        [DataMember]
        [JsonConfIntegerEditor( Label = "$$TimeoutSettings_Default__Label", HelpText = "$$TimeoutSettings_Default__HelpText", Min = -1, DefaultValue = 60 )]
        public int Default { get; set; } = 60;

		/// <summary>
		/// Timeout for an extended method call in seconds.
		/// </summary>
        [DataMember]
        [JsonConfIntegerEditor( Label = "$$TimeoutSettings_Extended__Label", HelpText = "$$TimeoutSettings_Extended__HelpText", Min = -1, DefaultValue = 600 )]
        public int Extended { get; set; } = 600;
    }
#pragma warning restore CS0618
}
