using System;
using System.Collections.Generic;

namespace CyviRel.Examples
{
	/// <summary>
	/// Does the vault server's part for each start of the parts, one command each.
	/// </summary>
	public static partial class Program
	{
		/// <summary>
		/// The commands, each with its usage line and its run.
		/// </summary>
		static readonly Dictionary<string, Tuple<string, Func<string[], int>>> Commands = new Dictionary<string, Tuple<string, Func<string[], int>>>();

		static void Add( string name, string usage, Func<string[], int> run )
		{
			Commands[ name ] = Tuple.Create( usage, run );
		}

		public static int Main( string[] args )
		{
			Add( "definitions", "definitions", Definitions.Run );
			Add( "vault-settings", "vault-settings <request>... (each a JSON array [domain, command, args...])", VaultSettings.Run );
			Add( "metadata-sync", "metadata-sync <file>", MetadataSync.Run );
			Add( "groundlink", "groundlink [--vault-listener]", GroundLink.Run );
			AddParts();
			if( args.Length == 0 || !Commands.TryGetValue( args[ 0 ], out var command ) )
			{
				Console.Error.WriteLine( "usage: CyviRel.Examples.exe <command>" );
				foreach( var c in Commands.Values )
					Console.Error.WriteLine( "  " + c.Item1 );
				return 1;
			}
			var rest = new string[ args.Length - 1 ];
			Array.Copy( args, 1, rest, 0, rest.Length );
			return command.Item2( rest );
		}

		/// <summary>
		/// The commands of the other parts.
		/// </summary>
		static partial void AddParts();
	}
}
