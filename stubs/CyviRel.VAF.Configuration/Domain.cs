// Stand-in for the configuration framework's domain model: the domain nodes an application shows
// in the admin's configuration tree, their capabilities and own commands, the description of a
// node that GetDomain answers, command responses and validation findings.
using System;
using System.Collections.Generic;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonAdaptation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.VAF.Configuration.Domain
{
	/// <summary>
	/// A node of the admin's configuration tree.
	/// </summary>
	public partial interface IConfigurationDomainNode
	{
		/// <summary>The node's ID, unique among the nodes beside it.</summary>
		string GetID();

		string GetName( IConfigurationRequestContext context );

		ConfigurationDomain.Capabilities GetCapabilities();

		/// <summary>The node's own commands; asked only of a node that HasCommands.</summary>
		IEnumerable<CustomDomainCommand> GetCommands( IConfigurationRequestContext context );

		/// <summary>The nodes below this one; asked only of a node that HasSubDomains.</summary>
		IEnumerable<IConfigurationDomainNode> GetSubDomainNodes( IConfigurationRequestContext context );

		string GetConfiguration( IConfigurationRequestContext context );

		void SaveConfiguration( IConfigurationRequestContext context, string configuration, ClientOperations clientOps );

		/// <summary>The findings on a configuration; on the stored one when none is given.</summary>
		IEnumerable<ValidationFinding> Validate( IConfigurationRequestContext context, string configuration = null );
	}

	public static partial class ConfigurationDomainNodeExtensions
	{
		/// <summary>Whether the node has all of the capabilities given.</summary>
		public static bool IsCapable( this IConfigurationDomainNode node, ConfigurationDomain.Capabilities capabilities )
		{
			return ( node.GetCapabilities() & capabilities ) == capabilities;
		}
	}

	/// <summary>
	/// The description of a domain node that GetDomain answers.
	/// </summary>
	public partial class ConfigurationDomain
	{
		/// <summary>What a domain node offers.</summary>
		[Flags]
		public enum Capabilities
		{
			None = 0,
			HasConfiguration = 1,
			HasCommands = 2,
			HasSubDomains = 4,
			HasDashboard = 8
		}

		[JsonProperty( "id" )]
		public string ID { get; set; }

		[JsonProperty( "name" )]
		public string Name { get; set; }

		[JsonProperty( "capabilities" )]
		[JsonConverter( typeof( StringEnumConverter ) )]
		public Capabilities DomainCapabilities { get; set; }

		/// <summary>The sources of the node's configuration ("configuration") and its validation ("validation").</summary>
		[JsonProperty( "sources" )]
		public Dictionary<string, SourceDefinition> Sources { get; } = new Dictionary<string, SourceDefinition>();

		[JsonProperty( "commands" )]
		public List<CustomDomainCommand> Commands { get; } = new List<CustomDomainCommand>();
	}

	/// <summary>
	/// A command of a domain node's own, run by its ID.
	/// </summary>
	public partial class CustomDomainCommand
	{
		[JsonProperty( "id" )]
		public string ID { get; set; }

		[JsonProperty( "name" )]
		public string DisplayName { get; set; }

		/// <summary>How the client runs the command; set when the node is described.</summary>
		[JsonProperty( "source", NullValueHandling = NullValueHandling.Ignore )]
		public MethodSourceDefinition Source { get; set; }

		/// <summary>Runs the command with the request's arguments and answers its text.</summary>
		[JsonIgnore]
		public Func<IConfigurationRequestContext, string[], string> Execute { get; set; }
	}

	/// <summary>
	/// The answer to a command that changes a node, such as SaveConfiguration.
	/// </summary>
	public partial class ConfigurationDomainCommandResponse
	{
	}

	/// <summary>
	/// What a node, while it runs a command, may tell the client to do next; it goes into the
	/// command's response.
	/// </summary>
	public partial class ClientOperations
	{
		public ClientOperations( ConfigurationDomainCommandResponse response )
		{
			if( response == null )
				throw new ArgumentNullException( nameof( response ) );
			this.Response = response;
		}

		public ConfigurationDomainCommandResponse Response { get; }
	}

	/// <summary>The kinds of validation finding.</summary>
	[JsonConverter( typeof( StringEnumConverter ) )]
	public enum ValidationFindingType
	{
		Error,
		Warning,
		Exception
	}

	/// <summary>
	/// One finding of a node's validation of a configuration.
	/// </summary>
	public partial class ValidationFinding
	{
		/// <param name="type">The kind of finding.</param>
		/// <param name="path">The JSON path of the configuration's member it concerns; "" for the whole.</param>
		/// <param name="reference">What the finding refers to, as the client shows it.</param>
		/// <param name="category">The group the client lists the finding under.</param>
		/// <param name="message">The text of the finding.</param>
		public ValidationFinding( ValidationFindingType type, string path, string reference, string category, string message )
		{
			this.Type = type;
			this.Path = path;
			this.Reference = reference;
			this.Category = category;
			this.Message = message;
		}

		[JsonProperty( "type" )]
		public ValidationFindingType Type { get; }

		[JsonProperty( "path" )]
		public string Path { get; }

		[JsonProperty( "reference" )]
		public string Reference { get; }

		[JsonProperty( "category" )]
		public string Category { get; }

		[JsonProperty( "message" )]
		public string Message { get; }
	}
}
