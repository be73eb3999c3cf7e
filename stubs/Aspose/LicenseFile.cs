// Stand-in for the licence check that Aspose.Cells and Aspose.Words share. It holds no key to
// verify a licence with, so it accepts none: it refuses as the products do where they find no
// licence, with a FileNotFoundException naming the places it looked.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Aspose
{
	internal static class LicenseFile
	{
		/// <summary>Looks for the licence file by its name as given, then beside the calling, the entry and this assembly; always refuses.</summary>
		public static void Refuse( string name, Assembly caller )
		{
			var places = new List<string> { Path.GetFullPath( name ) };
			foreach( var assembly in new[] { caller, Assembly.GetEntryAssembly(), typeof( LicenseFile ).Assembly } )
			{
				if( assembly == null || string.IsNullOrEmpty( assembly.Location ) )
					continue;
				string place = Path.Combine( Path.GetDirectoryName( assembly.Location ), Path.GetFileName( name ) );
				if( !places.Contains( place ) )
					places.Add( place );
			}
			var looked = places.Select( place => File.Exists( place ) ? place + " (not a valid licence)" : place );
			throw new FileNotFoundException( "Cannot find a valid licence \"" + name + "\". Looked in: " + string.Join( "; ", looked ), name );
		}
	}
}
