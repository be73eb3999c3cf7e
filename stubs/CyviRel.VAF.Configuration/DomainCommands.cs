// Stand-in for the configuration framework's domain commands: a command the client shows for a
// configuration domain, run through a vault extension method, and the places it is shown in (the
// domain's menu, the configuration's menu, the button bar).
using System.Collections.Generic;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.JsonAdaptation;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.Interfaces.Domain
{
	/// <summary>
	/// A command of a configuration domain as the client shows and runs it.
	/// </summary>
	public interface IConfigurationDomainCommand
	{
		string ID { get; }

		/// <summary>The extension method the client runs the command through.</summary>
		MethodSourceDefinition ExtensionMethod { get; }
	}

	/// <summary>
	/// A place the client shows a command in.
	/// </summary>
	public interface ICommandLocation
	{
		/// <summary>The kind of place.</summary>
		string Type { get; }
	}
}

namespace CyviRel.VAF.Configuration.Domain
{
	/// <summary>
	/// A command of a configuration domain: what the client shows for it, where, and the extension
	/// method it runs.
	/// </summary>
	public class ConfigurationDomainCommand : IConfigurationDomainCommand
	{
		[JsonProperty( "id" )]
		public string ID { get; set; }

		[JsonProperty( "name" )]
		public string DisplayName { get; set; }

		[JsonProperty( "helpText" )]
		public string HelpText { get; set; }

		/// <summary>The question the client asks before running the command; none when empty.</summary>
		[JsonProperty( "confirmMessage" )]
		public string ConfirmMessage { get; set; }

		[JsonProperty( "extensionMethod" )]
		public MethodSourceDefinition ExtensionMethod { get; set; }

		[JsonProperty( "locations" )]
		public List<ICommandLocation> Locations { get; set; } = new List<ICommandLocation>();
	}

	/// <summary>
	/// A place in a menu: ordered by priority, with an icon; the default command of the menu, and
	/// one set apart from those before it, as the flags say.
	/// </summary>
	public abstract class MenuCommandLocation : ICommandLocation
	{
		protected MenuCommandLocation( int priority, string icon, bool isDefault, bool separated )
		{
			this.Priority = priority;
			this.Icon = icon;
			this.IsDefault = isDefault;
			this.Separated = separated;
		}

		[JsonProperty( "type" )]
		public abstract string Type { get; }

		[JsonProperty( "priority" )]
		public int Priority { get; }

		[JsonProperty( "icon" )]
		public string Icon { get; }

		[JsonProperty( "isDefault" )]
		public bool IsDefault { get; }

		[JsonProperty( "separated" )]
		public bool Separated { get; }
	}

	/// <summary>
	/// The menu of the domain in the configuration tree.
	/// </summary>
	public class DomainMenuCommandLocation : MenuCommandLocation
	{
		public DomainMenuCommandLocation( int priority, string icon, bool isDefault, bool separated )
			: base( priority, icon, isDefault, separated )
		{
		}

		public override string Type => "domainMenu";
	}

	/// <summary>
	/// The menu of the domain's configuration editor.
	/// </summary>
	public class ConfigurationMenuCommandLocation : MenuCommandLocation
	{
		public ConfigurationMenuCommandLocation( int priority, string icon, bool isDefault, bool separated )
			: base( priority, icon, isDefault, separated )
		{
		}

		public override string Type => "configurationMenu";
	}

	/// <summary>
	/// The button bar of the domain's configuration editor, ordered by priority.
	/// </summary>
	public class ButtonBarCommandLocation : ICommandLocation
	{
		public ButtonBarCommandLocation( int priority )
		{
			this.Priority = priority;
		}

		[JsonProperty( "type" )]
		public string Type => "buttonBar";

		[JsonProperty( "priority" )]
		public int Priority { get; }
	}
}
