/*
 * Carries the vault, the user ID and a license table into a configuration request, so that license
 * attributes can ask IsLicenseValid.
 */
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRelAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.VaultSettingsManager
{
	public class VaultSettingRequestContext : IConfigurationRequestContext
	{
		public Vault Vault { get; private set; }

		public int CurrentUserID { get; private set; }

		public SessionInfo CurrentUserSessionInfo
		{
			get { return null; }
		}

		/* Members */
		Dictionary<ProductFeature, bool> LicensedFeatures { get; set; }

		public VaultSettingRequestContext(Vault vault, int userId, Dictionary<ProductFeature, bool> licensedFeatures)
		{
			if (ReferenceEquals(vault, null))
				throw new ArgumentNullException(nameof(vault));

			this.Vault = vault;
			this.CurrentUserID = userId;
			// The dictionary is stored by reference, so later changes to it are visible here.
			this.LicensedFeatures = licensedFeatures;
		}

		public bool IsLicenseValid(ProductFeature productFeature)
		{
			// A feature missing from the table counts as unlicensed, the same as false.
			return this.LicensedFeatures.ContainsKey(productFeature) && this.LicensedFeatures[productFeature];
		}
	}
}
