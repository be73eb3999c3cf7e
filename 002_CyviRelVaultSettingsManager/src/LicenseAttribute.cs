using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using System;
using System.Reflection;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// An attribute that can be used to disable some functionalities without license, 
	/// e.g. making it visible only if the related license dll has a valid license.
	/// <para />
	/// Recommended attribute for the ClientApp and ClientLimiter options.
	/// </summary>
	public class LicenseAttribute : Attribute, ISchemaMemberControlAttribute
	{
		ProductFeature ProductFeature { get; set; }
	
		public LicenseAttribute(ProductFeature productFeature)
		{
			this.ProductFeature = productFeature;
		}

		/// <summary>
		/// Assumes the request context is always a VaultSettingRequestContext; any other context
		/// makes the cast throw.
		/// </summary>
		public bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext)
		{
			var context = (VaultSettingRequestContext)configurationRequestContext;
			
			return context.IsLicenseValid(this.ProductFeature);
		}
	}
}
