using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VaultSettingsManager.JsonTargets;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// The root domain node "VaultSettings": the vault's settings JSON, stored in the vault's
	/// named-value storage (MFSettingsNamedValue, "CyviRel.Settings", "configuration"), where the
	/// server side's settings manager reads its group. Its own command GetClientConfiguration
	/// answers the client settings.
	/// </summary>
	public class VaultSettingsRootNode : IConfigurationDomainNode
	{
		public const string NodeID = "VaultSettings";

		public const MFNamedValueType NamedValueType = MFNamedValueType.MFSettingsNamedValue;

		public const string Namespace = "CyviRel.Settings";

		public const string ConfigurationKey = "configuration";

		public string GetID()
		{
			return NodeID;
		}

		public string GetName(IConfigurationRequestContext context)
		{
			return "Vault settings";
		}

		public ConfigurationDomain.Capabilities GetCapabilities()
		{
			return ConfigurationDomain.Capabilities.HasConfiguration | ConfigurationDomain.Capabilities.HasCommands;
		}

		public IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
		{
			yield return new CustomDomainCommand
			{
				ID = "GetClientConfiguration",
				DisplayName = "Client settings",
				Execute = (requestContext, args) => new ClientJson(requestContext.Vault).LoadJson()
			};
		}

		public IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context)
		{
			return Enumerable.Empty<IConfigurationDomainNode>();
		}

		/// <summary>
		/// The stored settings JSON; "{}" where nothing is stored.
		/// </summary>
		public string GetConfiguration(IConfigurationRequestContext context)
		{
			var values = context.Vault.NamedValueStorageOperations.GetNamedValues(NamedValueType, Namespace);
			string json = values.Contains(ConfigurationKey) ? values[ConfigurationKey] as string : null;
			return string.IsNullOrWhiteSpace(json) ? "{}" : json;
		}

		public void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
		{
			var values = new NamedValues();
			values[ConfigurationKey] = configuration;
			context.Vault.NamedValueStorageOperations.SetNamedValues(NamedValueType, Namespace, values);
		}

		/// <summary>
		/// The settings must be a JSON object: anything else is an error finding.
		/// </summary>
		public IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null)
		{
			JToken settings = null;
			try
			{
				settings = JToken.Parse(configuration ?? this.GetConfiguration(context));
			}
			catch (JsonReaderException)
			{
			}
			if (settings is JObject)
				return new ValidationFinding[0];
			return new[] { new ValidationFinding(ValidationFindingType.Error, "", NodeID, "Configuration", "The vault settings are not a JSON object.") };
		}
	}
}
