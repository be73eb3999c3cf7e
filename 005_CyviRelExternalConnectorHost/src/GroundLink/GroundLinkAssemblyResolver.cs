using System;
using System.Linq;
using System.Reflection;

namespace CyviRel.ExternalConnectorHost.GroundLink
{
	/// <summary>
	/// Lets remoting find, by name, the assemblies this domain already holds. A connector
	/// application is loaded from its path (Assembly.LoadFrom), which the by-name loading of the
	/// remoting formatters does not search, and the two ends of the link may run different
	/// versions of a shared library.
	/// </summary>
	public static class GroundLinkAssemblyResolver
	{
		private static readonly object enableLock = new object();
		private static bool enabled;

		/// <summary>
		/// Hooks the resolver into this domain once; later calls do nothing.
		/// </summary>
		public static void Enable()
		{
			lock( enableLock )
			{
				if( enabled )
					return;
				AppDomain.CurrentDomain.AssemblyResolve += Resolve;
				enabled = true;
			}
		}

		private static Assembly Resolve( object sender, ResolveEventArgs args )
		{
			var loaded = AppDomain.CurrentDomain.GetAssemblies();

			// The exact identity first, then any loaded version of the same simple name.
			var exact = loaded.FirstOrDefault( a => a.FullName == args.Name );
			if( exact != null )
				return exact;
			var name = new AssemblyName( args.Name ).Name;
			return loaded.FirstOrDefault( a => a.GetName().Name == name );
		}
	}
}
