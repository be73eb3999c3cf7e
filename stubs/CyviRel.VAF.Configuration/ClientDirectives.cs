// Stand-in for the configuration framework's client directives: what a command's response tells
// the admin's client to do next (show a message or a modal dashboard, replace the domain's
// commands, refresh the dashboard, load a configuration into the editor).
using System.Collections.Generic;
using CyviRel.VAF.Configuration.Domain.ClientDirective;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.Domain
{
	public partial class ConfigurationDomainCommandResponse
	{
		/// <summary>What the client does next, in order.</summary>
		[JsonProperty( "directives" )]
		public List<Directive> Directives { get; } = new List<Directive>();
	}
}

namespace CyviRel.VAF.Configuration.Domain.ClientDirective
{
	/// <summary>
	/// One thing the client is told to do; its type says which.
	/// </summary>
	public abstract class Directive
	{
		[JsonProperty( "type" )]
		public abstract string Type { get; }
	}

	/// <summary>Shows the message to the user.</summary>
	public class ShowMessage : Directive
	{
		public override string Type => "showMessage";

		[JsonProperty( "message" )]
		public string Message { get; set; }
	}

	/// <summary>Replaces the commands the client shows for the domain.</summary>
	public class UpdateCommands : Directive
	{
		public override string Type => "updateCommands";

		[JsonProperty( "commands" )]
		public List<IConfigurationDomainCommand> Commands { get; set; } = new List<IConfigurationDomainCommand>();
	}

	/// <summary>Reloads the domain's dashboard.</summary>
	public class RefreshDashboard : Directive
	{
		public override string Type => "refreshDashboard";
	}

	/// <summary>Loads the configuration into the editor, marked changed or not.</summary>
	public class LoadConfiguration : Directive
	{
		public override string Type => "loadConfiguration";

		[JsonProperty( "configuration" )]
		public string Configuration { get; set; }

		[JsonProperty( "isDirty" )]
		public bool IsDirty { get; set; }
	}

	/// <summary>Shows the content (an HTML page) as a modal dashboard.</summary>
	public class ShowModalDashboard : Directive
	{
		public override string Type => "showModalDashboard";

		[JsonProperty( "content" )]
		public string Content { get; set; }
	}
}
