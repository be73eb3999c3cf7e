// Stand-in for the vault server's COM API (CyviRelAPI): a plain in-memory stand-in of the host's
// vault, with only the members that the project calls and the few the host's part uses to set it
// up. It holds no logic of the real server. Classes are partial: each part's members may sit in a
// file of their own beside this one.
using System;
using System.Collections.Generic;

namespace CyviRelAPI
{
	/// <summary>The kinds of named-value storage of a vault.</summary>
	public enum MFNamedValueType
	{
		MFConfigurationValue = 0,
		MFUserDefinedValue = 1,
		MFSystemAdminConfiguration = 2,
		MFAdminConfiguration = 3,
		MFNamedValueTypeNoncontentVaultRelated = 4,
		MFNamedValueTypeVaultSpecific = 5,
		MFSettingsNamedValue = 8
	}

	/// <summary>The file formats whose metadata the server synchronizes.</summary>
	public enum MFMetadataSyncFormat
	{
		MFMetadataSyncFormatWord = 1,
		MFMetadataSyncFormatExcel = 2
	}

	/// <summary>The vault as a COM interface.</summary>
	public interface IVault
	{
		string GetGUID();
	}

	/// <summary>A vault of the stand-in server, held in memory.</summary>
	public partial class Vault : MarshalByRefObject, IVault
	{
		public Vault() : this( "Sample Vault", Guid.NewGuid() )
		{
		}

		public Vault( string name, Guid guid )
		{
			this.Name = name;
			this.Guid = guid;
			this.NamedValueStorageOperations = new NamedValueStorageOperations();
			this.SessionInfo = new SessionInfo();
			this.ExtensionMethodOperations = new ExtensionMethodOperations();
			this.ObjectPropertyOperations = new ObjectPropertyOperations();
			this.UserOperations = new UserOperations();
		}

		public string Name { get; set; }

		public Guid Guid { get; }

		public NamedValueStorageOperations NamedValueStorageOperations { get; }

		public SessionInfo SessionInfo { get; }

		public ExtensionMethodOperations ExtensionMethodOperations { get; }

		public ObjectPropertyOperations ObjectPropertyOperations { get; }

		public UserOperations UserOperations { get; }

		/// <summary>The vault's GUID in braces, as the server gives it.</summary>
		public string GetGUID()
		{
			return this.Guid.ToString( "B" ).ToUpperInvariant();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>A set of named values.</summary>
	[Serializable]
	public partial class NamedValues
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		/// <summary>The value of the name; null for a name that has none.</summary>
		public object this[ string name ]
		{
			get { object value; this.values.TryGetValue( name, out value ); return value; }
			set { this.values[ name ] = value; }
		}

		public bool Contains( string name )
		{
			return this.values.ContainsKey( name );
		}
	}

	/// <summary>The vault's named-value storage, by type and namespace.</summary>
	public partial class NamedValueStorageOperations : MarshalByRefObject
	{
		private readonly Dictionary<Tuple<MFNamedValueType, string>, NamedValues> storage = new Dictionary<Tuple<MFNamedValueType, string>, NamedValues>();

		/// <summary>A copy of the values stored in a namespace; empty where none are.</summary>
		public NamedValues GetNamedValues( MFNamedValueType type, string @namespace )
		{
			var result = new NamedValues();
			lock( this.storage )
			{
				if( this.storage.TryGetValue( Tuple.Create( type, @namespace ), out NamedValues stored ) )
					result.CopyFrom( stored );
			}
			return result;
		}

		/// <summary>Stores the values in a namespace beside those already there.</summary>
		public void SetNamedValues( MFNamedValueType type, string @namespace, NamedValues namedValues )
		{
			lock( this.storage )
			{
				var key = Tuple.Create( type, @namespace );
				if( !this.storage.TryGetValue( key, out NamedValues stored ) )
					this.storage[ key ] = stored = new NamedValues();
				stored.CopyFrom( namedValues );
			}
		}
	}

	public partial class NamedValues
	{
		internal void CopyFrom( NamedValues other )
		{
			foreach( var pair in other.values )
				this.values[ pair.Key ] = pair.Value;
		}
	}

	/// <summary>The session's view of the server.</summary>
	public partial class SessionInfo
	{
		public ServerVaultCapabilities ServerVaultCapabilities { get; } = new ServerVaultCapabilities();
	}

	/// <summary>What the server of this vault supports.</summary>
	public partial class ServerVaultCapabilities
	{
		public bool SettingsManagerSupported { get; set; } = true;
	}

	/// <summary>The vault's extension methods, each routed to the handler the host registered under its name.</summary>
	public partial class ExtensionMethodOperations : MarshalByRefObject
	{
		private readonly Dictionary<string, Func<string, string>> handlers = new Dictionary<string, Func<string, string>>();

		/// <summary>The host registers the handler of an extension method.</summary>
		public void RegisterHandler( string method, Func<string, string> handler )
		{
			this.handlers[ method ] = handler;
		}

		public string ExecuteVaultExtensionMethod( string method, string input )
		{
			if( !this.handlers.TryGetValue( method, out Func<string, string> handler ) )
				throw new InvalidOperationException( "The vault extension method \"" + method + "\" was not found." );
			return handler( input );
		}
	}

	/// <summary>The identity of one version of an object.</summary>
	[Serializable]
	public class ObjVer
	{
		public int Type { get; set; }

		public int ID { get; set; }

		public int Version { get; set; }

		public void SetIDs( int type, int id, int version )
		{
			this.Type = type;
			this.ID = id;
			this.Version = version;
		}
	}

	/// <summary>The properties of object versions.</summary>
	public partial class ObjectPropertyOperations : MarshalByRefObject
	{
		private readonly Dictionary<Tuple<int, int, int, MFMetadataSyncFormat>, NamedValues> properties = new Dictionary<Tuple<int, int, int, MFMetadataSyncFormat>, NamedValues>();

		/// <summary>The host gives the properties that metadata sync writes for an object version.</summary>
		public void SetPropertiesForMetadataSync( ObjVer objVer, MFMetadataSyncFormat format, NamedValues values )
		{
			this.properties[ Tuple.Create( objVer.Type, objVer.ID, objVer.Version, format ) ] = values;
		}

		public NamedValues GetPropertiesForMetadataSync( ObjVer objVer, MFMetadataSyncFormat format )
		{
			if( !this.properties.TryGetValue( Tuple.Create( objVer.Type, objVer.ID, objVer.Version, format ), out NamedValues values ) )
				throw new ArgumentException( "The object version was not found." );
			return values;
		}
	}

	/// <summary>The login account of a user.</summary>
	[Serializable]
	public class LoginAccount
	{
		public string AccountName { get; set; }
	}

	/// <summary>The vault's users.</summary>
	public partial class UserOperations : MarshalByRefObject
	{
		private readonly Dictionary<int, LoginAccount> accounts = new Dictionary<int, LoginAccount>();

		/// <summary>The host gives a user a login account.</summary>
		public void SetLoginAccountOfUser( int userId, string accountName )
		{
			this.accounts[ userId ] = new LoginAccount { AccountName = accountName };
		}

		/// <summary>The user's login account; throws for a user without one.</summary>
		public LoginAccount GetLoginAccountOfUser( int userId )
		{
			if( !this.accounts.TryGetValue( userId, out LoginAccount account ) )
				throw new InvalidOperationException( "The user " + userId + " has no login account." );
			return account;
		}
	}
}
