// Stand-in for the configuration framework's configuration storage in a vault: configuration texts
// held in the vault's named-value storage of one kind, by namespace and key.
using CyviRelAPI;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// Configuration texts in the vault's named-value storage of one kind.
	/// </summary>
	public class ConfigurationStorageInVault
	{
		/// <param name="namedValueType">The kind of named-value storage.</param>
		/// <param name="defaultKey">The key used where a call gives none; "configuration" when null.</param>
		public ConfigurationStorageInVault( MFNamedValueType namedValueType, string defaultKey )
		{
			this.NamedValueType = namedValueType;
			this.DefaultKey = defaultKey ?? "configuration";
		}

		public MFNamedValueType NamedValueType { get; }

		public string DefaultKey { get; }

		/// <summary>Reads the text stored under the namespace and key; false (and null) where none is.</summary>
		public bool ReadConfigurationData( Vault vault, string @namespace, string key, out string configuration )
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues( this.NamedValueType, @namespace );
			key = string.IsNullOrEmpty( key ) ? this.DefaultKey : key;
			configuration = values.Contains( key ) ? values[ key ] as string : null;
			return configuration != null;
		}

		/// <summary>Stores the text under the namespace and key, replacing what was there.</summary>
		public void SaveConfigurationData( Vault vault, string @namespace, string configuration, string key )
		{
			var values = new NamedValues();
			values[ string.IsNullOrEmpty( key ) ? this.DefaultKey : key ] = configuration;
			vault.NamedValueStorageOperations.SetNamedValues( this.NamedValueType, @namespace, values );
		}
	}
}
