/*
 * Fixes the product's version numbers and descriptive strings as constants and stamps them onto
 * the assembly through assembly-level attributes. Those attributes accept only compile-time
 * constants, which is why the values are const strings rather than computed.
 */
using System.Reflection;
using System.Resources;

[assembly: AssemblyVersion( CyviRel.Common.Definitions.VersionInfo.M_VERSION_STRING )]
[assembly: AssemblyFileVersion( CyviRel.Common.Definitions.VersionInfo.M_VERSION_STRING )]
[assembly: AssemblyInformationalVersion( CyviRel.Common.Definitions.VersionInfo.M_VERSION_STRING )]
[assembly: AssemblyCopyright( CyviRel.Common.Definitions.VersionInfo.M_VERSION_INFO_LEGAL_COPYRIGHT )]
[assembly: AssemblyTrademark( CyviRel.Common.Definitions.VersionInfo.M_VERSION_INFO_LEGAL_TRADEMARKS )]
[assembly: AssemblyProduct( CyviRel.Common.Definitions.VersionInfo.M_VERSION_INFO_PRODUCT_NAME )]
[assembly: AssemblyCompany( CyviRel.Common.Definitions.VersionInfo.M_VERSION_INFO_COMPANY_NAME )]
[assembly: NeutralResourcesLanguage( "en-US" )]

namespace CyviRel.Common.Definitions
{
	/// <summary>
	/// Contains the version numbers as constants.
	/// </summary>
	public class VersionInfo
	{
		/// <summary>
		/// The four numbers are not used to build the strings below, so all forms must be edited
		/// together. For example, 20, 2, 8777 and 3 must give "20.2.8777.3" and "20_2_8777_3".
		/// </summary>
		public const int M_MAJOR_VERSION = 20;
		public const int M_MINOR_VERSION = 2;
		public const int M_BUILD_NUMBER = 8777;
		public const int M_PATCH_NUMBER = 3;

		/// <summary>
		/// One string feeds the assembly, file and informational versions alike, so the three
		/// attributes can never disagree.
		/// </summary>
		public const string M_VERSION_STRING = "20.2.8777.3";
		public const string M_VERSION_STRING_WITH_UNDERSCORES = "20_2_8777_3";

		public const string M_VERSION_INFO_COMMENTS = @"";
		public const string M_VERSION_INFO_COMPANY_NAME = @"CyviRel Corporation";
		public const string M_VERSION_INFO_LEGAL_COPYRIGHT = @"Copyright CyviRel Corporation";
		public const string M_VERSION_INFO_LEGAL_TRADEMARKS = @"CyviRel is a registered trademark of CyviRel Corporation.";
		public const string M_VERSION_INFO_PRIVATE_BUILD = @"";
		public const string M_VERSION_INFO_PRODUCT_NAME = @"CyviRel";
		public const string M_VERSION_INFO_SPECIAL_BUILD = @"";

	};
}
