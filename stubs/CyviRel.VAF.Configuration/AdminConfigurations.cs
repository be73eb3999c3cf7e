// Stand-in for the configuration framework's admin configuration manager: the request context, the
// root domain nodes an application registers, and the dispatch of a request (a node reference, a
// command and its arguments) to the built-in commands and the node's own commands.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.JsonAdaptation;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration.AdminConfigurations
{
	/// <summary>
	/// What a configuration request runs against: the vault, at least.
	/// </summary>
	public interface IConfigurationRequestContext
	{
		Vault Vault { get; }
	}

	/// <summary>
	/// The commands that every domain node answers; a request names one of them by its name.
	/// </summary>
	public enum BuiltInDomainCommand
	{
		GetDomain,
		GetConfiguration,
		SaveConfiguration,
		Validate,
		ReadConfiguration,
		WriteConfiguration,
		GetStatusSummary,
		GetDashboard
	}

	/// <summary>
	/// A domain node and the nodes above it, from the root node that an application registered.
	/// </summary>
	public partial class DomainNodeLocation
	{
		public DomainNodeLocation( IConfigurationDomainNode node )
			: this( node, null )
		{
		}

		private DomainNodeLocation( IConfigurationDomainNode node, DomainNodeLocation parent )
		{
			if( node == null )
				throw new ArgumentNullException( nameof( node ) );
			this.Node = node;
			this.Parent = parent;
		}

		public IConfigurationDomainNode Node { get; }

		/// <summary>The location of the node above; null for a root node.</summary>
		public DomainNodeLocation Parent { get; }

		/// <summary>The location of a sub-domain node of this node.</summary>
		public DomainNodeLocation CreateSubNodeLocation( IConfigurationDomainNode node )
		{
			return new DomainNodeLocation( node, this );
		}
	}

	/// <summary>
	/// A node reference that names no registered node.
	/// </summary>
	public class DomainNodeNotFoundException : Exception
	{
		public DomainNodeNotFoundException( string reference )
			: base( "The configuration domain node \"" + reference + "\" was not found." )
		{
			this.Reference = reference;
		}

		public string Reference { get; }
	}

	/// <summary>
	/// Answers the admin's configuration requests for the domain nodes an application registers. A
	/// derived manager says how its nodes are referenced and how the client calls them back (the
	/// sources of a node's configuration, validation and commands).
	/// </summary>
	public abstract partial class AdminConfigurationManagerBase : IDisposable
	{
		private readonly List<IConfigurationDomainNode> rootNodes = new List<IConfigurationDomainNode>();

		protected AdminConfigurationManagerBase( Vault vault, string registrationNamespace )
		{
			if( vault == null )
				throw new ArgumentNullException( nameof( vault ) );
			this.Vault = vault;
			this.RegistrationNamespace = registrationNamespace;
		}

		public Vault Vault { get; }

		/// <summary>The namespace under which the application's root domains are registered.</summary>
		public string RegistrationNamespace { get; }

		public IEnumerable<IConfigurationDomainNode> RegisteredRootNodes
		{
			get { return this.rootNodes.AsReadOnly(); }
		}

		public void AddRootNode( IConfigurationDomainNode node )
		{
			if( node == null )
				throw new ArgumentNullException( nameof( node ) );
			this.rootNodes.Add( node );
		}

		/// <summary>
		/// Runs a command on the node that the reference names: a built-in command by its name, else
		/// one of the node's own commands. Answers the command's JSON (GetConfiguration and the
		/// node's own commands answer their text as it is).
		/// </summary>
		public virtual string ProcessRequest( IConfigurationRequestContext context, string nodeReference, string command, string[] args )
		{
			var nodeLocation = this.ResolveNodeReference( context, nodeReference );
			args = args ?? new string[ 0 ];
			if( Enum.GetNames( typeof( BuiltInDomainCommand ) ).Contains( command ) )
				return this.ExecuteBuiltInCommand( context, nodeLocation, (BuiltInDomainCommand)Enum.Parse( typeof( BuiltInDomainCommand ), command ), args );

			var node = nodeLocation.Node;
			if( node.IsCapable( ConfigurationDomain.Capabilities.HasCommands ) )
			{
				var custom = node.GetCommands( context ).FirstOrDefault( c => c.ID == command );
				if( custom != null )
					return custom.Execute( context, args );
			}
			throw new NotSupportedException( "The configuration domain node \"" + node.GetID() + "\" has no command \"" + command + "\"." );
		}

		protected virtual string ExecuteBuiltInCommand( IConfigurationRequestContext context, DomainNodeLocation nodeLocation, BuiltInDomainCommand command, string[] args )
		{
			switch( command )
			{
				case BuiltInDomainCommand.GetDomain:
					return JsonConvert.SerializeObject( this.GetDomain( context, nodeLocation ) );
				case BuiltInDomainCommand.GetConfiguration:
				case BuiltInDomainCommand.ReadConfiguration:
					return nodeLocation.Node.GetConfiguration( context );
				case BuiltInDomainCommand.SaveConfiguration:
				case BuiltInDomainCommand.WriteConfiguration:
					if( args.Length == 0 )
						throw new ArgumentException( "SaveConfiguration needs the configuration to save." );
					return JsonConvert.SerializeObject( this.SaveConfiguration( context, nodeLocation, args[ 0 ] ) );
				case BuiltInDomainCommand.Validate:
					return JsonConvert.SerializeObject( this.Validate( context, nodeLocation, args.Length > 0 ? args[ 0 ] : null ) );
				case BuiltInDomainCommand.GetStatusSummary:
					return JsonConvert.SerializeObject( this.GetStatusSummary( context, nodeLocation ) );
				case BuiltInDomainCommand.GetDashboard:
					return this.GetDashboard( context, nodeLocation );
				default:
					throw new NotSupportedException( "The built-in command " + command + " is not handled." );
			}
		}

		/// <summary>
		/// Describes the node to the client: its ID, name and capabilities, and the sources through
		/// which the client reads, writes and validates its configuration and runs its commands.
		/// </summary>
		public virtual ConfigurationDomain GetDomain( IConfigurationRequestContext context, DomainNodeLocation nodeLocation )
		{
			var node = nodeLocation.Node;
			var domain = new ConfigurationDomain
			{
				ID = node.GetID(),
				Name = node.GetName( context ),
				DomainCapabilities = node.GetCapabilities()
			};
			if( node.IsCapable( ConfigurationDomain.Capabilities.HasConfiguration ) )
			{
				domain.Sources[ "configuration" ] = this.CreateReadWriteConfigurationSourceDefinition( nodeLocation );
				domain.Sources[ "validation" ] = this.CreateSourceDefinition( nodeLocation, BuiltInDomainCommand.Validate, "configuration" );
			}
			if( node.IsCapable( ConfigurationDomain.Capabilities.HasCommands ) )
			{
				foreach( var command in node.GetCommands( context ) )
				{
					command.Source = this.CreateCommandMethodSource( nodeLocation, command.ID );
					domain.Commands.Add( command );
				}
			}
			this.DescribeServiceNode( context, nodeLocation, domain );
			return domain;
		}

		/// <summary>
		/// Stores the node's configuration; the response carries what the client is told to do next.
		/// </summary>
		public virtual ConfigurationDomainCommandResponse SaveConfiguration( IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string configuration )
		{
			var response = new ConfigurationDomainCommandResponse();
			nodeLocation.Node.SaveConfiguration( context, configuration, new ClientOperations( response ) );
			return response;
		}

		/// <summary>
		/// The reference of a node: the IDs of the nodes from its root down to it, joined by dots.
		/// </summary>
		public virtual string GetNodeReference( DomainNodeLocation nodeLocation )
		{
			string reference = nodeLocation.Node.GetID();
			for( var parent = nodeLocation.Parent; parent != null; parent = parent.Parent )
				reference = parent.Node.GetID() + "." + reference;
			return reference;
		}

		/// <summary>
		/// Finds the node that a reference of GetNodeReference names; throws
		/// DomainNodeNotFoundException when there is none.
		/// </summary>
		public virtual DomainNodeLocation ResolveNodeReference( IConfigurationRequestContext context, string reference )
		{
			DomainNodeLocation location = null;
			IEnumerable<DomainNodeLocation> candidates = this.RegisteredRootNodes.Select( n => new DomainNodeLocation( n ) );
			foreach( string id in ( reference ?? "" ).Split( '.' ) )
			{
				location = candidates.FirstOrDefault( l => l.Node.GetID() == id );
				if( location == null )
					throw new DomainNodeNotFoundException( reference );
				var parent = location;
				candidates = parent.Node.IsCapable( ConfigurationDomain.Capabilities.HasSubDomains )
					? parent.Node.GetSubDomainNodes( context ).Select( n => parent.CreateSubNodeLocation( n ) )
					: Enumerable.Empty<DomainNodeLocation>();
			}
			return location;
		}

		/// <summary>The source through which the client runs a built-in command on the node.</summary>
		public abstract SourceDefinition CreateSourceDefinition( DomainNodeLocation nodeLocation, BuiltInDomainCommand command, params string[] argNames );

		/// <summary>The source through which the client reads and writes the node's configuration.</summary>
		public abstract SourceDefinition CreateReadWriteConfigurationSourceDefinition( DomainNodeLocation nodeLocation );

		/// <summary>The source through which the client runs one of the node's own commands.</summary>
		public abstract MethodSourceDefinition CreateCommandMethodSource( DomainNodeLocation nodeLocation, string commandId );

		/// <summary>Lets go of the registered root nodes.</summary>
		public virtual void Dispose()
		{
			this.rootNodes.Clear();
		}
	}
}
