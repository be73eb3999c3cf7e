// Stand-in for the configuration framework's service domain nodes: the node of a vault
// application's service, or of one instance of it, with what the admin shows for it beside its
// configuration (a description, a status summary, a dashboard, the configuration's schema); and
// the manager's commands that read them.
using System;
using System.Collections.Generic;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.JsonEditor;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.Domain
{
	/// <summary>
	/// The domain node of a vault application's service.
	/// </summary>
	public interface IServiceConfigurationDomainNode : IConfigurationDomainNode
	{
		/// <summary>The ID of the service whose extension methods serve the node.</summary>
		string ServiceId { get; }

		string GetDescription( AdminConfigurations.IConfigurationRequestContext context );

		DomainStatusSummary GetStatusSummary( AdminConfigurations.IConfigurationRequestContext context );

		/// <summary>The node's dashboard, as HTML; asked only of a node that HasDashboard.</summary>
		string GetDashboardContent( AdminConfigurations.IConfigurationRequestContext context );

		/// <summary>The schema the admin's editor edits the configuration by.</summary>
		Schema GetConfigurationSchema( AdminConfigurations.IConfigurationRequestContext context );
	}

	public partial class ConfigurationDomain
	{
		/// <summary>What the node is, for a service's node.</summary>
		[JsonProperty( "description", NullValueHandling = NullValueHandling.Ignore )]
		public string Description { get; set; }

		/// <summary>The schema of the configuration, for a service's node that has one.</summary>
		[JsonProperty( "schema", NullValueHandling = NullValueHandling.Ignore )]
		public Schema Schema { get; set; }
	}
}

namespace CyviRel.VAF.Configuration.Interfaces.Domain
{
	/// <summary>
	/// The domain node of one instance of a vault application's service.
	/// </summary>
	public interface IServiceInstanceConfigurationDomainNode : IConfigurationDomainNode
	{
		/// <summary>The ID of the service whose extension methods serve the node.</summary>
		string ServiceId { get; }

		/// <summary>The ID of the service's instance.</summary>
		string InstanceId { get; }
	}
}

namespace CyviRel.VAF.Configuration.AdminConfigurations
{
	public abstract partial class AdminConfigurationManagerBase
	{
		/// <summary>
		/// The findings of the node's validation of a configuration; of the stored one when none
		/// is given.
		/// </summary>
		public virtual IEnumerable<ValidationFinding> Validate( IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string configuration )
		{
			return nodeLocation.Node.Validate( context, configuration );
		}

		/// <summary>The status summary of a service's node.</summary>
		public virtual DomainStatusSummary GetStatusSummary( IConfigurationRequestContext context, DomainNodeLocation nodeLocation )
		{
			return ServiceNode( nodeLocation ).GetStatusSummary( context );
		}

		/// <summary>The dashboard of a service's node that has one, as HTML.</summary>
		public virtual string GetDashboard( IConfigurationRequestContext context, DomainNodeLocation nodeLocation )
		{
			if( !nodeLocation.Node.IsCapable( ConfigurationDomain.Capabilities.HasDashboard ) )
				throw new NotSupportedException( "The configuration domain node \"" + nodeLocation.Node.GetID() + "\" has no dashboard." );
			return ServiceNode( nodeLocation ).GetDashboardContent( context );
		}

		private static IServiceConfigurationDomainNode ServiceNode( DomainNodeLocation nodeLocation )
		{
			var node = nodeLocation.Node as IServiceConfigurationDomainNode;
			if( node == null )
				throw new NotSupportedException( "The configuration domain node \"" + nodeLocation.Node.GetID() + "\" is not a service's node." );
			return node;
		}

		/// <summary>
		/// Adds what a service's node tells beside its configuration to its description: what it
		/// is, its configuration's schema, and the sources of its status and dashboard.
		/// </summary>
		private void DescribeServiceNode( IConfigurationRequestContext context, DomainNodeLocation nodeLocation, ConfigurationDomain domain )
		{
			var node = nodeLocation.Node as IServiceConfigurationDomainNode;
			if( node == null )
				return;
			domain.Description = node.GetDescription( context );
			domain.Sources[ "status" ] = this.CreateSourceDefinition( nodeLocation, BuiltInDomainCommand.GetStatusSummary );
			if( node.IsCapable( ConfigurationDomain.Capabilities.HasConfiguration ) )
				domain.Schema = node.GetConfigurationSchema( context );
			if( node.IsCapable( ConfigurationDomain.Capabilities.HasDashboard ) )
				domain.Sources[ "dashboard" ] = this.CreateSourceDefinition( nodeLocation, BuiltInDomainCommand.GetDashboard );
		}
	}
}
