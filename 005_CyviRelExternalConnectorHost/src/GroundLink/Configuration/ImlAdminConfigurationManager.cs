using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;
using CyviRel.VAF.Configuration.JsonAdaptation;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.GroundLink.Configuration
{
	/// <summary>
	/// An implementation of the <see cref="AdminConfigurationManagerBase"/> for use with ImlManager.
	/// </summary>
	public class ImlAdminConfigurationManager : AdminConfigurationManagerBase, System.IDisposable
	{
		/// <summary>
		/// The item name in the domain path dictionary for ground link configuration.
		/// </summary>
		public const string DomainPathKey = "domainPath";

		/// <summary>
		/// The application GUID.
		/// </summary>
		public System.Guid ApplicationGuid { get; private set; }

		#region constructors 
		/// <summary>
		/// Constructs instance.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="registrationNamespace">The registration namespace.</param>
		/// <param name="applicationGuid">The application GUID.</param>
		public ImlAdminConfigurationManager(
			CyviRelAPI.Vault vault, 
			string registrationNamespace,
			System.Guid applicationGuid)
			: base(vault, registrationNamespace)
		{
			this.ApplicationGuid = applicationGuid;
		}
		#endregion


		#region overriden methods
		/// <summary>
		/// Builds a dot-separated path of node IDs from the root down, e.g. root "a", child "b",
		/// node "c" gives "a.b.c". ResolveNodeReference splits this on '.', so the path only maps
		/// back to the same node when no ID contains a dot.
		/// </summary>
		public override string GetNodeReference(DomainNodeLocation nodeLocation)
		{
			string nodeReference = nodeLocation.Node.GetID();
			// Walks upward, so each parent ID is prepended rather than appended.
			for (var parent = nodeLocation.Parent; parent != null; parent = parent.Parent)
				nodeReference = parent.Node.GetID() + "." + nodeReference;
			return nodeReference;
		}

		/// <summary>
		/// The reference is a JSON object whose "domainPath" entry holds the dotted path from
		/// GetNodeReference, e.g. {"domainPath":"a.b.c"} becomes the queue a, b, c. A missing key
		/// throws KeyNotFoundException and a non-string value fails the cast.
		/// </summary>
		public override DomainNodeLocation ResolveNodeReference(IConfigurationRequestContext context, string reference)
		{
			Queue<string> idPath = new Queue<string>(((string)JsonConvert.DeserializeObject<Dictionary<string, object>>(reference)[DomainPathKey]).Split('.'));
			var rootLocations = this.RegisteredRootNodes.Select(n => new DomainNodeLocation(n));
			// A failure at any level gives null, which becomes DomainNodeNotFoundException; no
			// partial match is returned.
			var resolved = this.ResolveNodeRecurse(context, rootLocations, idPath);
			if (resolved == null)
				throw new DomainNodeNotFoundException(reference);
			else
				return resolved;
		}

		/// <summary>
		/// Consumes one ID per level from the shared queue. Only the first sibling with a matching
		/// ID is followed; if its branch fails, later siblings with the same ID are not tried.
		/// </summary>
		private DomainNodeLocation ResolveNodeRecurse(IConfigurationRequestContext context, IEnumerable<DomainNodeLocation> nodeLocations, Queue<string> idPath)
		{
			var id = idPath.Dequeue();
			foreach (var nodeLoc in nodeLocations)
			{
				if (nodeLoc.Node.GetID() != id)
					continue;

				// Path used up, so this node is the target.
				if (idPath.Count == 0)
					return nodeLoc;

				// IDs remain but this node has no sub-domains to search, so the path cannot
				// resolve.
				if (!(nodeLoc.Node.IsCapable(ConfigurationDomain.Capabilities.HasSubDomains)))
					return null; //Can't go any further.

				// Deferred query: sub-domain nodes are fetched only when the recursive call
				// enumerates them.
				var childLocations = from n in nodeLoc.Node.GetSubDomainNodes(context)
								  select nodeLoc.CreateSubNodeLocation(n);
				return ResolveNodeRecurse(context, childLocations, idPath);
			}
			return null;
		}

		/// <summary>
		/// Each argument name becomes an input key with an unset value, for JSON Adaptation to
		/// fill. A duplicate name throws from Dictionary.Add.
		/// </summary>
		public override SourceDefinition CreateSourceDefinition(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] argNames)
		{
			var source = new Dictionary<string, object>();
			foreach (var argName in argNames)
			{
				source.Add(argName, null);
			}
			return new SourceDefinition(CreateSource(nodeLocation, command, source));
		}

		public override SourceDefinition CreateReadWriteConfigurationSourceDefinition(DomainNodeLocation nodeLocation)
		{
			// Read source plus a Write call to WriteConfiguration on the same node, with the
			// content passed in "text"; SaveConfiguration reads that same key. The cast relies on
			// CreateSource returning ExtendedVaultExtensionMethodSource.
			SourceDefinition readSource = this.CreateSourceDefinition(nodeLocation, BuiltInDomainCommand.ReadConfiguration);
			(readSource.Source as ExtendedVaultExtensionMethodSource).Write = this.CreateExtendedVaultExtensionMethodCall(nodeLocation, BuiltInDomainCommand.WriteConfiguration, new Dictionary<string, object> {
				{ "text", null }
			});
			return readSource;
		}

		public override MethodSourceDefinition CreateCommandMethodSource(DomainNodeLocation nodeLocation, string commandId)
		{
			// No inputs; the called overload still adds the domain path.
			return new MethodSourceDefinition(CreateSource(nodeLocation, commandId, null));
		}
		#endregion

		/// <summary>
		/// Create an undefined method source for calling a transient domain command in JSON Adaptation.
		/// </summary>
		/// <param name="nodeLocation">The node to be the context of the command.</param>
		/// <param name="command">The built-in command</param>
		/// <param name="input">The parameter input sources for the command. The keys are the parameter names, values are unset.</param>
		/// <returns>The method source to be used when calling the command. This can also be used as the command executor.</returns>
		protected virtual ExtendedVaultExtensionMethodCall CreateExtendedVaultExtensionMethodCall(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, Dictionary<string, object> input = null)
		{
			var commandName = Enum.GetName(typeof(BuiltInDomainCommand), command);
			return this.CreateExtendedVaultExtensionMethodCall(nodeLocation, commandName, input);
		}

		/// <summary>
		/// Create an undefined source for calling a transient domain command in JSON Adaptation.
		/// </summary>
		/// <param name="nodeLocation">The node to be the context of the command.</param>
		/// <param name="command">The command name</param>
		/// <param name="input">The parameter input sources for the command. The keys are the parameter names, values are unset.</param>
		/// <returns>The source to be used when calling the command.</returns>
		protected virtual ExtendedVaultExtensionMethodCall CreateExtendedVaultExtensionMethodCall(
			DomainNodeLocation nodeLocation, 
			string command, 
			Dictionary<string, object> input)
		{
			// Null becomes an empty dictionary. A dictionary passed in is modified in place, not
			// copied.
			input = input ?? new Dictionary<string, object>();

			// Overwrites any caller entry named "domainPath", so every call carries this node's
			// path.
			input[DomainPathKey] = GetNodeReference(nodeLocation);

			var request = new ExtendedVaultExtensionMethodCall()
			{
				ApplicationGuid = this.ApplicationGuid.ToString("D"),
				Service = "",
				Instance = "",
				Method = command ?? "",
				Input = input
			};

			// Service and Instance stay empty strings for other node types; a service node sets
			// only Service, a service instance node sets both.
			IServiceConfigurationDomainNode serviceNode = nodeLocation.Node as IServiceConfigurationDomainNode;
			IServiceInstanceConfigurationDomainNode serviceInstanceNode = nodeLocation.Node as IServiceInstanceConfigurationDomainNode;

			if (serviceNode != null)
			{
				request.Service = serviceNode.ServiceId;
			}
			else if (serviceInstanceNode != null)
			{
				request.Service = serviceInstanceNode.ServiceId;
				request.Instance = serviceInstanceNode.InstanceId;
			}
			return request;
		}

		/// <summary>
		/// Create an undefined source for calling a transient domain command in JSON Adaptation.
		/// </summary>
		/// <param name="nodeLocation">The node to be the context of the command.</param>
		/// <param name="command">The built-in command</param>
		/// <param name="input">The parameter input sources for the command. The keys are the parameter names, values are unset.</param>
		/// <returns>The source to be used when calling the command.</returns>
		protected virtual ExtendedVaultExtensionMethodSource CreateSource(DomainNodeLocation nodeLocation, BuiltInDomainCommand command, Dictionary<string, object> input = null)
		{
			var commandName = Enum.GetName(typeof(BuiltInDomainCommand), command);
			return this.CreateSource(nodeLocation, commandName, input);
		}

		/// <summary>
		/// Create an undefined source for calling a transient domain command in JSON Adaptation.
		/// </summary>
		/// <param name="nodeLocation">The node to be the context of the command.</param>
		/// <param name="command">The command name</param>
		/// <param name="input">The parameter input sources for the command. The keys are the parameter names, values are unset.</param>
		/// <returns>The source to be used when calling the command.</returns>
		protected virtual ExtendedVaultExtensionMethodSource CreateSource(
			DomainNodeLocation nodeLocation, 
			string command, 
			Dictionary<string, object> input = null)
			=> new ExtendedVaultExtensionMethodSource()
			{
				Read = CreateExtendedVaultExtensionMethodCall(nodeLocation, command, input)
			};

		public override ConfigurationDomainCommandResponse SaveConfiguration(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string configuration)
		{
			// Only the "text" value of the JSON payload is saved, matching the Write input built
			// in CreateReadWriteConfigurationSourceDefinition.
			var json = Newtonsoft.Json.Linq.JObject.Parse(configuration);
			var text = json["text"].Value<string>();
			return base.SaveConfiguration(context, nodeLocation, text);
		}

		public override IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string configuration)
		{
			var json = Newtonsoft.Json.Linq.JObject.Parse(configuration);
			// Reads "configuration", not "text"; when the key is absent, null is passed to the
			// base validation.
			return base.Validate(context, nodeLocation, json["configuration"]?.Value<string>());
		}
	}
}
