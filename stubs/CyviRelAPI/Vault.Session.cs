// Stand-in for the vault server's COM API: the members the connector host's cloud agent calls on a
// vault (its login session, the server's version and licence status, the connection test), the
// names and values of NamedValues, the Strings collection, and the removal of named values. The
// licence status always answers unlicensed: a licence server stand-in always refuses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CyviRelAPI
{
	/// <summary>The version of a vault server.</summary>
	public interface IMFilesVersion
	{
		/// <summary>The version as text, "major.minor.build.revision".</summary>
		string Display { get; }
	}

	/// <summary>The version of the stand-in server.</summary>
	[Serializable]
	public class VaultServerVersion : IMFilesVersion
	{
		public VaultServerVersion( Version version )
		{
			this.Display = version.ToString();
		}

		public string Display { get; }
	}

	/// <summary>The licence status of a vault server.</summary>
	[Serializable]
	public class LicenseStatus
	{
		/// <summary>False: the stand-in server has no licence.</summary>
		public bool Licensed { get; set; }
	}

	/// <summary>A list of strings.</summary>
	[Serializable]
	public class Strings : IEnumerable
	{
		private readonly List<string> items = new List<string>();

		public int Count => this.items.Count;

		/// <summary>Inserts the string at the index; -1 appends it.</summary>
		public void Add( int index, string value )
		{
			if( index == -1 )
				this.items.Add( value );
			else
				this.items.Insert( index, value );
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}
	}

	/// <summary>The creatable class of <see cref="Strings"/>.</summary>
	[Serializable]
	public class StringsClass : Strings
	{
	}

	public partial class NamedValues
	{
		/// <summary>The names of the values.</summary>
		public Strings Names
		{
			get
			{
				var names = new Strings();
				foreach( var name in this.values.Keys )
					names.Add( -1, name );
				return names;
			}
		}

		/// <summary>The values, by name.</summary>
		public NamedValues Value => this;

		public object get_Value( string name )
		{
			return this[ name ];
		}

		public void set_Value( string name, object value )
		{
			this[ name ] = value;
		}

		internal void Remove( string name )
		{
			this.values.Remove( name );
		}
	}

	public partial class NamedValueStorageOperations
	{
		/// <summary>Removes the named values from a namespace; names not there are ignored.</summary>
		public void RemoveNamedValues( MFNamedValueType type, string @namespace, Strings names )
		{
			lock( this.storage )
			{
				if( this.storage.TryGetValue( Tuple.Create( type, @namespace ), out NamedValues stored ) )
					foreach( string name in names )
						stored.Remove( name );
			}
		}
	}

	public partial class Vault
	{
		/// <summary>The open sessions of this process, by login session ID.</summary>
		private static readonly Dictionary<string, Vault> sessions = new Dictionary<string, Vault>();

		private string loginSessionID;

		/// <summary>
		/// The ID of this vault's login session: with it the vault can be opened again, in this
		/// process or, through the <see cref="VaultServer"/>, in another.
		/// </summary>
		public string LoginSessionID
		{
			get
			{
				lock( sessions )
				{
					if( this.loginSessionID == null )
					{
						this.loginSessionID = Guid.NewGuid().ToString( "N" );
						sessions[ this.loginSessionID ] = this;
					}
					return this.loginSessionID;
				}
			}
		}

		/// <summary>The version of the server; the host may set it. By default this assembly's version.</summary>
		public Version ServerVersion { get; set; } = typeof( Vault ).Assembly.GetName().Version;

		public IMFilesVersion GetServerVersionOfVault()
		{
			return new VaultServerVersion( this.ServerVersion );
		}

		/// <summary>The stand-in server has no licence.</summary>
		public LicenseStatus GetServerLicenseStatus()
		{
			return new LicenseStatus { Licensed = false };
		}

		/// <summary>
		/// Succeeds while the vault is reachable: a vault of this process always is; on a vault
		/// opened through a <see cref="VaultServer"/> the call itself travels to the server.
		/// </summary>
		public void TestConnectionToVault()
		{
		}

		/// <summary>
		/// Opens the vault of a login session again: the session of this process, or else through
		/// the vault server listening at the address and port.
		/// </summary>
		public static Vault Reopen( string networkAddress, int port, string loginSessionID )
		{
			lock( sessions )
			{
				if( sessions.TryGetValue( loginSessionID, out Vault vault ) )
					return vault;
			}
			return VaultServer.Connect( networkAddress, port ).OpenVault( loginSessionID );
		}

		/// <summary>The vault of a session of this process.</summary>
		internal static Vault FindSession( string loginSessionID )
		{
			lock( sessions )
			{
				if( !sessions.TryGetValue( loginSessionID, out Vault vault ) )
					throw new InvalidOperationException( "No vault is open in the login session " + loginSessionID + "." );
				return vault;
			}
		}
	}
}
