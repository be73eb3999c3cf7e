/*
 * Reads settings groups as JSON text from a vault and puts them into the cache inherited from
 * SettingsManager. A static table maps each supported group to the named-value type, namespace and
 * key that hold its JSON. One overload loads every group in that table and reads each namespace
 * from storage at most once. The other overload loads a single group and takes the client group
 * from a vault extension method instead of named-value storage.
 */
using System.Collections.Generic;

using CyviRel.Common;
using CyviRel.Common.Settings;

using MFAPI = CyviRelAPI;

namespace CyviRel.Common.Settings
{
	/// <summary>
	/// Loads settings that are stored as JSON in the Vault
	/// </summary>
	internal class RemoteVaultSettingsManager : SettingsManager<SettingsGroup>
	{
		/// <summary>
		/// Where one group's JSON lives in vault named-value storage: the storage type, the
		/// namespace within it, and the key that holds the JSON text.
		/// </summary>
		protected struct GroupDefinition
		{
			public GroupDefinition(MFAPI.MFNamedValueType nvt, string @namespace, string key)
			{
				Nvt = nvt;
				Namespace = @namespace;
				Key = key;
			}

			public MFAPI.MFNamedValueType Nvt { get; }
			public string Namespace { get; }
			public string Key { get; }
		}

		/// <summary>
		/// Both groups share one namespace and differ only by key, so a bulk load makes a single
		/// storage read for the two of them.
		/// </summary>
		protected static readonly Dictionary<SettingsGroup, GroupDefinition> supportedSettingGroups = new Dictionary<SettingsGroup, GroupDefinition>() {
			{ SettingsGroup.Server, new GroupDefinition(MFAPI.MFNamedValueType.MFSettingsNamedValue, "CyviRel.Settings", "configuration") },
			{ SettingsGroup.Client, new GroupDefinition(MFAPI.MFNamedValueType.MFSettingsNamedValue, "CyviRel.Settings", "client") },
		};


		/// <summary>
		/// Named values are fetched once per type and namespace, since several groups share
		/// "CyviRel.Settings". Groups in a vault without settings support get an empty JSON object.
		/// </summary>
		public void LoadSettingsFromVault(MFAPI.Vault vault)
		{
			var vaultNamedValues = new Dictionary<MFAPI.MFNamedValueType, Dictionary<string, MFAPI.NamedValues>>();

			foreach (SettingsGroup groupId in supportedSettingGroups.Keys)
			{
				string jsonSettings = "{}";
				if (vault.SessionInfo.ServerVaultCapabilities.SettingsManagerSupported)
				{
					var groupDefinition = supportedSettingGroups[groupId];
					MFAPI.MFNamedValueType nvt = groupDefinition.Nvt;
					string @namespace = groupDefinition.Namespace;
					string key = groupDefinition.Key;
					if (!vaultNamedValues.ContainsKey(nvt))
					{
						vaultNamedValues.Add(nvt, new Dictionary<string, MFAPI.NamedValues>());
					}
					if (!vaultNamedValues[nvt].ContainsKey(@namespace))
					{
						vaultNamedValues[nvt].Add(@namespace, vault.NamedValueStorageOperations.GetNamedValues(nvt, @namespace));
					}
					// If the key holds a null value, this yields null, and the group is then not
					// written to the cache.
					jsonSettings = vaultNamedValues[nvt][@namespace][key]?.ToString();
				}

				if (jsonSettings != null)
				{
					SetSettingsIntoCache(groupId, jsonSettings);
				}
			}
			// Release current configuration named values
			vaultNamedValues.Clear();
		}

		public void LoadSettingsFromVault(MFAPI.Vault vault, SettingsGroup groupid)
		{
			// This starts empty rather than "{}", so an unsupported vault or a group missing from
			// the table leaves the cache untouched, unlike in the bulk overload.
			string jsonSettings = "";

			if (vault.SessionInfo.ServerVaultCapabilities.SettingsManagerSupported)
			{
				if (groupid == SettingsGroup.Client)
				{
					jsonSettings = vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod("CyviRel.VaultSettings.BuiltInVaultExtensionMethod", "[\"VaultSettings\",\"GetClientConfiguration\"]");
				}
				else if (supportedSettingGroups.ContainsKey(groupid))
				{
					var groupDefinition = supportedSettingGroups[groupid];
					MFAPI.MFNamedValueType nvt = groupDefinition.Nvt;
					string @namespace = groupDefinition.Namespace;
					string key = groupDefinition.Key;
					jsonSettings = vault.NamedValueStorageOperations.GetNamedValues(nvt, @namespace)[key]?.ToString();
				}
			}

			if (!string.IsNullOrEmpty(jsonSettings))
			{
				SetSettingsIntoCache(groupid, jsonSettings);
			}
		}
	}
}
