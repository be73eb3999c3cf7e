using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.JsonAdaptation;
using CyviRelAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// The admin configuration manager of the vault settings: one root node, "VaultSettings". The
	/// client calls it back through the vault extension method given, with the request array
	/// [ "&lt;domainPath&gt;", "&lt;domainCommand&gt;", args... ] that CoVaultSettingsManager reads.
	/// </summary>
	public class VaultSettingsMFAdminController : AdminConfigurationManagerBase
	{
		public VaultSettingsMFAdminController(Vault vault, string extensionMethod, bool allowSchemaGeneration = true)
			: base(vault, "CyviRel.VaultSettings")
		{
			this.ExtensionMethod = extensionMethod;
			this.AllowSchemaGeneration = allowSchemaGeneration;
			this.AddRootNode(new VaultSettingsRootNode());
		}

		/// <summary>
		/// The vault extension method through which the client sends its requests.
		/// </summary>
		public string ExtensionMethod { get; private set; }

		/// <summary>
		/// Whether GetDomain, which describes the node to the admin's editor, is answered.
		/// </summary>
		public bool AllowSchemaGeneration { get; private set; }

		public override ConfigurationDomain GetDomain(IConfigurationRequestContext context, DomainNodeLocation nodeLocation)
		{
			if (!this.AllowSchemaGeneration)
				throw new InvalidOperationException("This vault settings request does not allow schema generation.");
			return base.GetDomain(context, nodeLocation);
		}

		public override SourceDefinition CreateSourceDefinition(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] argNames)
		{
			return new SourceDefinition(new VaultExtensionMethodSource
			{
				Read = this.CreateCall(nodeLocation, command.ToString(), argNames)
			});
		}

		public override SourceDefinition CreateReadWriteConfigurationSourceDefinition(DomainNodeLocation nodeLocation)
		{
			return new SourceDefinition(new VaultExtensionMethodSource
			{
				Read = this.CreateCall(nodeLocation, BuiltInDomainCommand.GetConfiguration.ToString()),
				Write = this.CreateCall(nodeLocation, BuiltInDomainCommand.SaveConfiguration.ToString(), "configuration")
			});
		}

		public override MethodSourceDefinition CreateCommandMethodSource(DomainNodeLocation nodeLocation, string commandId)
		{
			return new MethodSourceDefinition(new VaultExtensionMethodSource
			{
				Read = this.CreateCall(nodeLocation, commandId)
			});
		}

		private VaultExtensionMethodCall CreateCall(DomainNodeLocation nodeLocation, string command, params string[] argNames)
		{
			return new VaultExtensionMethodCall
			{
				Method = this.ExtensionMethod,
				Input = new List<string> { this.GetNodeReference(nodeLocation), command },
				ArgumentNames = argNames.ToList()
			};
		}
	}
}
