using System.Collections.Generic;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Creates the connections of <see cref="MFServerRemotingService"/>.
	/// </summary>
	public class MFServerRemotingConnectionFactory
	{
		/// <summary>
		/// Creates a connection for the given connection id and headers.
		/// </summary>
		public virtual MFServerRemotingConnection Create( MFServerRemotingService service, uint connectionId, Dictionary<string, string> headers )
			=> new MFServerRemotingConnection( service, connectionId, headers );
	}
}
