// Stand-in for the configuration framework's domain status: the summary of a domain node's state
// that the admin's configuration tree and dashboards show beside it.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.VAF.Configuration.Domain
{
	/// <summary>The states a domain node can be in.</summary>
	[JsonConverter( typeof( StringEnumConverter ) )]
	public enum DomainStatus
	{
		Undefined = 0,
		Ok,
		Warning,
		Error,

		/// <summary>Changing, or waiting for something to change.</summary>
		Transitive
	}

	/// <summary>
	/// A domain node's state, with a short label and a longer description.
	/// </summary>
	public class DomainStatusSummary
	{
		[JsonProperty( "status" )]
		public DomainStatus Status { get; set; }

		[JsonProperty( "label", NullValueHandling = NullValueHandling.Ignore )]
		public string Label { get; set; }

		[JsonProperty( "description", NullValueHandling = NullValueHandling.Ignore )]
		public string Description { get; set; }
	}
}
