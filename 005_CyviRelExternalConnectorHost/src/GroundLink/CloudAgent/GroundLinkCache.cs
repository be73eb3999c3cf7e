using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.GroundLink;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// The remote services the cloud agent knows, kept in the cloud vault's named-value storage
	/// (one JSON value per service, by its remote GUID) so that they are known again after a
	/// restart, before their ground applications reconnect.
	/// </summary>
	public class GroundLinkCache
	{
		public const MFNamedValueType NamedValueType = MFNamedValueType.MFSystemAdminConfiguration;

		public const string Namespace = "CyviRel.GroundLink.CloudAgent.Services";

		/// <summary>
		/// One cached service: its info and the JSON infos of its connections.
		/// </summary>
		private class Entry
		{
			[JsonProperty( "service" )]
			public RemoteServiceInfo Service { get; set; }

			[JsonProperty( "connections" )]
			public List<string> Connections { get; set; }
		}

		/// <summary>
		/// Stores the services, each in place of what was stored for it.
		/// </summary>
		public virtual void SaveServices( Vault vault, params GroundLinkRepositoryService[] services )
		{
			var values = new NamedValues();
			foreach ( var service in services )
			{
				var entry = new Entry
				{
					Service = service.ServiceInfo,
					Connections = service.Connections.Select( c => JsonConvert.SerializeObject( c.Info ) ).ToList()
				};
				values[ Key( service ) ] = JsonConvert.SerializeObject( entry );
			}
			vault.NamedValueStorageOperations.SetNamedValues( NamedValueType, Namespace, values );
		}

		/// <summary>
		/// The stored services, with their connections but without the remote connection objects.
		/// </summary>
		public virtual IEnumerable<RemoteServiceInfo> LoadServices( Vault vault )
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues( NamedValueType, Namespace );
			var result = new List<RemoteServiceInfo>();
			foreach ( string name in values.Names )
			{
				var entry = JsonConvert.DeserializeObject<Entry>( (string) values[ name ] );
				entry.Service.Connections = entry.Connections.Select( c => new Tuple<string, IRepositoryConnection>( c, null ) ).ToList();
				result.Add( entry.Service );
			}
			return result;
		}

		/// <summary>
		/// Removes the services from the store.
		/// </summary>
		public virtual void ForgetServices( Vault vault, params GroundLinkRepositoryService[] services )
		{
			var names = new CyviRelAPI.Strings();
			foreach ( var service in services )
				names.Add( -1, Key( service ) );
			vault.NamedValueStorageOperations.RemoveNamedValues( NamedValueType, Namespace, names );
		}

		private static string Key( GroundLinkRepositoryService service )
			=> service.ServiceInfo.RemoteGuid.ToString( "D" );
	}
}
