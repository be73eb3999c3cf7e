// Stand-in for the configuration framework's extended vault extension method sources: the client
// calls a domain node back through an extension method of a vault application's service (or of
// one instance of it), whose input is a JSON object of named values.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.JsonAdaptation
{
	/// <summary>
	/// A source served by extended vault extension method calls: one to read, and one to write
	/// where the value can be written.
	/// </summary>
	public class ExtendedVaultExtensionMethodSource
	{
		[JsonProperty( "read" )]
		public ExtendedVaultExtensionMethodCall Read { get; set; }

		[JsonProperty( "write", NullValueHandling = NullValueHandling.Ignore )]
		public ExtendedVaultExtensionMethodCall Write { get; set; }
	}

	/// <summary>
	/// A call of an extension method of a vault application, its service and instance ("" for
	/// none). Its input is a JSON object: the values given here, with those left null filled in by
	/// the client (the value to write, the configuration to validate).
	/// </summary>
	public class ExtendedVaultExtensionMethodCall
	{
		[JsonProperty( "applicationGuid" )]
		public string ApplicationGuid { get; set; }

		[JsonProperty( "service" )]
		public string Service { get; set; }

		[JsonProperty( "instance" )]
		public string Instance { get; set; }

		[JsonProperty( "method" )]
		public string Method { get; set; }

		[JsonProperty( "input" )]
		public Dictionary<string, object> Input { get; set; }
	}
}
