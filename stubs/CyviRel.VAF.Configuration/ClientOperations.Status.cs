// Stand-in for the configuration framework's status update: a node, while it runs a command, tells
// the client that its status summary changed.
using CyviRel.VAF.Configuration.Domain.ClientDirective;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.Domain
{
	public partial class ClientOperations
	{
		/// <summary>
		/// Tells the client the node's new status summary; with none, the client reads it again.
		/// </summary>
		public void UpdateStatus( DomainStatusSummary status )
		{
			this.Response.Directives.Add( new UpdateStatus { Status = status } );
		}
	}
}

namespace CyviRel.VAF.Configuration.Domain.ClientDirective
{
	/// <summary>Shows the node's new status summary, or reads it again where none is given.</summary>
	public class UpdateStatus : Directive
	{
		public override string Type => "updateStatus";

		[JsonProperty( "status" )]
		public DomainStatusSummary Status { get; set; }
	}
}
