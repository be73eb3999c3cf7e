using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.AdminConfigurations;
using System;
using System.Reflection;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// An attribute that can be used to disable certain functionalities e.g. by making it visible dependent on the value of <see cref="CyviRel.Common.FlaggedFeatures.Server"/> static properties.
	/// </summary>
	public class FeatureAttribute : Attribute, ISchemaMemberControlAttribute
	{
		/// <summary>
		/// The name of the feature, e.g. the name of a property in <see cref="CyviRel.Common.FlaggedFeatures.Server"/>.
		/// </summary>
		public string Feature { get; private set; }

		/// <summary>
		/// Construcotor.
		/// </summary>
		/// <param name="feature">The name of the feature, e.g. the name of a property in <see cref="CyviRel.Common.FlaggedFeatures.Server"/>.</param>
		public FeatureAttribute(string feature)
		{
			this.Feature = feature;
		}

		/// <summary>
		/// Any name that is not a public static bool property of FlaggedFeatures.Server hides the
		/// member, so a misspelled feature name fails silently instead of throwing.
		/// </summary>
		public bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext)
		{
			bool isEnabled = false;
			var property = typeof(CyviRel.Common.FlaggedFeatures.Server).GetProperty(Feature, BindingFlags.Static | BindingFlags.Public);
			if (property != null && property.PropertyType == typeof(bool))
			{
				// Static property, so no target instance is passed.
				isEnabled = (bool)property.GetValue(null, null);
			}
			return isEnabled;
		}
	}
}
