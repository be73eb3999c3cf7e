/*
 * Loads settings text from vault named-value storage into the base class's cache, one entry per
 * settings group. A static table maps each group to the named-value type, namespace and key where
 * its text is stored. Both load methods look a group up there, read that namespace's named values,
 * and pass any non-null value to SetSettingsIntoCache.
 */
using CyviRel.VAF.Configuration;
using System.Collections.Generic;

namespace CyviRel.Common.Settings
{
	/// <summary>
	/// This class handles communication with the vault about the settings
	/// </summary>
	internal class RemoteVaultSettingsManager : SettingsManager<SettingsGroup>
	{
		/// <summary>
		/// Location of one group's settings in the vault: storage type, namespace inside it, and
		/// key within that namespace.
		/// </summary>
		protected struct GroupDefinition
		{
			public GroupDefinition(CyviRelAPI.MFNamedValueType nvt, string @namespace, string key)
			{
				this.Nvt = nvt;
				this.Namespace = @namespace;
				this.Key = key;
			}
			public CyviRelAPI.MFNamedValueType Nvt { get; }
			public string Namespace { get; }
			public string Key { get; }
		}

		/// <summary>
		/// Only groups listed here can be loaded; the single-group overload does nothing for any
		/// other group.
		/// </summary>
		protected static readonly Dictionary<SettingsGroup, GroupDefinition> supportedSettingGroups
			= new Dictionary<SettingsGroup, GroupDefinition>
			{
				{SettingsGroup.External, new GroupDefinition(CyviRelAPI.MFNamedValueType.MFExternalSystemConfiguration, "CyviRel.Settings", "configuration") }
			};

		/// <summary>
		/// Read the settings from the vault. Always reads all the settings.
		/// </summary>
		/// <param name="vault"></param>
		public void LoadSettingsFromVault(CyviRelAPI.Vault vault)
		{
			// Cache named values
			var vaultNamedValues = new Dictionary<CyviRelAPI.MFNamedValueType, Dictionary<string, CyviRelAPI.NamedValues>>();

			foreach (SettingsGroup groupId in supportedSettingGroups.Keys)
			{
				var nvt = supportedSettingGroups[groupId].Nvt;
				var ns = supportedSettingGroups[groupId].Namespace;
				var key = supportedSettingGroups[groupId].Key;

				if (!vaultNamedValues.ContainsKey(nvt))
				{
					vaultNamedValues.Add(nvt, new Dictionary<string, CyviRelAPI.NamedValues>());
				}
				// Each type and namespace pair is fetched from the vault once per call, so groups
				// sharing a namespace reuse one read.
				if (!vaultNamedValues[nvt].ContainsKey(ns))
				{
					vaultNamedValues[nvt].Add(ns, vault.NamedValueStorageOperations.GetNamedValues(nvt, ns));
				}


				string keyValue = vaultNamedValues[nvt][ns][key]?.ToString();

				// A missing or null value leaves the group's cached settings as they were.
				if (keyValue != null)
				{
					SetSettingsIntoCache(groupId, keyValue);
				}
			}

			vaultNamedValues.Clear();
		}

		public void LoadSettingsFromVault(CyviRelAPI.Vault vault, SettingsGroup groupid)
		{

			if (supportedSettingGroups.ContainsKey(groupid))
			{
				var nvt = supportedSettingGroups[groupid].Nvt;
				var ns = supportedSettingGroups[groupid].Namespace;
				var key = supportedSettingGroups[groupid].Key;

				var namedValues = vault.NamedValueStorageOperations.GetNamedValues(nvt, ns);

				var settings = namedValues[key]?.ToString();
				if (settings != null)
				{
					SetSettingsIntoCache(groupid, settings);
				}
			}
		}
	}
}
