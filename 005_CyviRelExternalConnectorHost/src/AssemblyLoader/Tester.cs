using System;
using System.Reflection;

namespace CyviRel.ExternalConnectorHost.AssemblyLoader
{
	/// <summary>
	/// Loads an assembly file in the domain it is created in, so a throwaway domain can inspect a
	/// file without this domain keeping it loaded.
	/// </summary>
	public class Tester : MarshalByRefObject
	{
		/// <summary>
		/// The public key the assembly file is signed with; empty for an unsigned one.
		/// </summary>
		public byte[] LoadPublicKey( string file )
		{
			return Assembly.LoadFrom( file ).GetName().GetPublicKey() ?? new byte[ 0 ];
		}
	}
}
