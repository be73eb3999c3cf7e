// Stand-in for the configuration framework's JSON adaptation sources: how the admin's client calls
// a domain node back (here, through a vault extension method) to read, write and validate its
// configuration and to run its commands.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.JsonAdaptation
{
	/// <summary>
	/// A source the client reads (and may write) a value through.
	/// </summary>
	public partial class SourceDefinition
	{
		public SourceDefinition( object source )
		{
			this.Source = source;
		}

		[JsonProperty( "source" )]
		public object Source { get; }
	}

	/// <summary>
	/// A source the client runs a command through.
	/// </summary>
	public partial class MethodSourceDefinition : SourceDefinition
	{
		public MethodSourceDefinition( object source )
			: base( source )
		{
		}
	}

	/// <summary>
	/// A source served by vault extension method calls: one to read, and one to write where the
	/// value can be written.
	/// </summary>
	public class VaultExtensionMethodSource
	{
		[JsonProperty( "read" )]
		public VaultExtensionMethodCall Read { get; set; }

		[JsonProperty( "write", NullValueHandling = NullValueHandling.Ignore )]
		public VaultExtensionMethodCall Write { get; set; }
	}

	/// <summary>
	/// A call of a vault extension method whose input is a JSON array of strings: the input given
	/// here, followed by the values of the arguments named.
	/// </summary>
	public class VaultExtensionMethodCall
	{
		[JsonProperty( "method" )]
		public string Method { get; set; }

		[JsonProperty( "input" )]
		public List<string> Input { get; set; } = new List<string>();

		[JsonProperty( "args" )]
		public List<string> ArgumentNames { get; set; } = new List<string>();
	}
}
