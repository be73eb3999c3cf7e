using System;
using System.Reflection;
using System.Runtime.InteropServices;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Common.Definitions;

namespace CyviRel.Examples
{
	/// <summary>
	/// `definitions`: the attributes that library 003 puts on its assembly, and its COM interface GUIDs.
	/// </summary>
	static class Definitions
	{
		public static int Run( string[] args )
		{
			// Any type from that assembly would do; VersionInfo is used only to reach its
			// Assembly.
			var assembly = typeof( VersionInfo ).Assembly;
			Console.WriteLine( "Version:   " + assembly.GetName().Version );
			Console.WriteLine( "Product:   " + assembly.GetCustomAttribute<AssemblyProductAttribute>().Product );
			Console.WriteLine( "Company:   " + assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company );
			Console.WriteLine( "Copyright: " + assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright );
			Show( typeof( IMFManagedReport ), nameof( ComGuids.UUID_STRING_IMFManagedReport ), ComGuids.UUID_STRING_IMFManagedReport );
			Show( typeof( IMFSSRSDataSource ), nameof( ComGuids.UUID_STRING_IMFSSRSParamDataSource ), ComGuids.UUID_STRING_IMFSSRSParamDataSource );
			// The command returns 0 even when Show prints DIFFERENT, so a mismatch shows only in
			// the output.
			return 0;
		}

		static void Show( Type type, string name, string constant )
		{
			string guid = type.GetCustomAttribute<GuidAttribute>().Value;
			// The comparison ignores case, so "abc…" and "ABC…" for the same GUID still print
			// equal.
			Console.WriteLine( "{0}: {1}, ComGuids.{2}: {3} ({4})", type.Name, guid, name, constant,
				string.Equals( guid, constant, StringComparison.OrdinalIgnoreCase ) ? "equal" : "DIFFERENT" );
		}
	}
}
