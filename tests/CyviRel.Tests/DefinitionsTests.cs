/*
 * Checks by reflection that the assembly holding VersionInfo reports the version string and
 * product name VersionInfo declares, and that IMFManagedReport and IMFSSRSDataSource carry the
 * GuidAttribute values kept in ComGuids.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Common.Definitions;
using Xunit;

namespace CyviRel.Tests
{
	public class DefinitionsTests
	{
		[Fact]
		public void AssemblyCarriesVersionInfoAndInterfacesCarryTheirComGuids()
		{
			var assembly = typeof( VersionInfo ).Assembly;
			Assert.Equal( VersionInfo.M_VERSION_STRING, assembly.GetName().Version.ToString() );
			Assert.Equal( VersionInfo.M_VERSION_INFO_PRODUCT_NAME, assembly.GetCustomAttribute<AssemblyProductAttribute>().Product );
			Assert.Equal( ComGuids.UUID_STRING_IMFManagedReport, typeof( IMFManagedReport ).GetCustomAttribute<GuidAttribute>().Value );
			Assert.Equal( ComGuids.UUID_STRING_IMFSSRSParamDataSource, typeof( IMFSSRSDataSource ).GetCustomAttribute<GuidAttribute>().Value );
		}
	}
}
