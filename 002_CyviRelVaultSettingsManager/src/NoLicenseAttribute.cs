using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using System;
using System.Reflection;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// An attribute that can be used to disable some functionalities with no license, 
	/// e.g. making it visible only if the related license dll has no or an invalid license.
	/// </summary>
	public class NoLicenseAttribute : Attribute, ISchemaMemberControlAttribute
	{
		/* Properties */
		ProductFeature ProductFeature { get; set; }

		/* Constructors */
		public NoLicenseAttribute(ProductFeature productFeature)
		{
			this.ProductFeature = productFeature;
		}
	
		/// <summary>
		/// The exact inverse of LicenseAttribute, so a feature that was never reported counts as
		/// unlicensed and the member is shown.
		/// </summary>
		public bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext)
		{
			var context = (VaultSettingRequestContext)configurationRequestContext;
			
			return !context.IsLicenseValid(this.ProductFeature);
		}
	}
}
