using Grpc.Core;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Header names and helpers for reading ground link request metadata.
	/// </summary>
	public static class CustomHeaders
	{
		public const string TargetVault = "cyvirel-groundlink-vault";
		public const string TargetService = "cyvirel-groundlink-service";
		public const string RemotingServerId = "cyvirel-remoting-server-id";
		public const string SharedKey = "cyvirel-groundlink-sharedkey";
		public const string MaxMessageSize = "cyvirel-max-message-size";

		/// <summary>
		/// A null metadata gives an empty dictionary. Binary entries are skipped. A repeated key makes
		/// Dictionary.Add throw.
		/// </summary>
		public static Dictionary<string,string> MetadataToDictionary( Metadata metadata )
		{
			var dict = new Dictionary<string, string>();

			if ( metadata != null )
				foreach ( var entry in metadata )
					if ( !entry.IsBinary )
						dict.Add( entry.Key, entry.Value );

			return dict;
		}

		/// <summary>
		/// Returns null when the header is absent.
		/// </summary>
		public static string GetRemotingServerId( System.Collections.Generic.IReadOnlyDictionary<string, string> headers )
		{
			if ( headers.TryGetValue( RemotingServerId, out var value ) )
				return value;

			return null;
		}

		/// <summary>
		/// Returns -1 when the header is missing or not an integer, so callers can tell "no limit
		/// given" from a real size.
		/// </summary>
		public static int GetMaxMessageSize( IReadOnlyDictionary<string, string> headers )
		{
			// Try to get the max size.
			if ( headers.TryGetValue( MaxMessageSize, out var sizeString )
				&& int.TryParse( sizeString, out int size ) )
				return size;

			// Not found.
			return -1;
		}
	}
}
