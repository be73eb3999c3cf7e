using System;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;

namespace CyviRel.GroundLink.RepositoryAgent
{
	/// <summary>
	/// The cloud's stand-in of one repository connection of a remote service: forwards to the
	/// remote connection while there is one, and answers from the connection's info while there is
	/// none.
	/// </summary>
	public class GroundLinkRepositoryConnection : MarshalByRefObject, IRepositoryConnection
	{
		private readonly RemoteRef<IRepositoryConnection> remoteConnectionHandle;

		public GroundLinkRepositoryConnection( RemoteConnectionInfo info, IRepositoryConnection remoteConnection )
		{
			this.Info = info ?? throw new ArgumentNullException( nameof( info ) );
			if ( remoteConnection != null )
				this.remoteConnectionHandle = RemoteRef.Wrap( remoteConnection );
		}

		/// <summary>
		/// The info of the connection.
		/// </summary>
		public RemoteConnectionInfo Info { get; }

		/// <summary>
		/// The remote connection; null while the remote service is out of reach.
		/// </summary>
		public IRepositoryConnection RemoteConnection => this.remoteConnectionHandle?.Target;

		public IRepositoryConnectorDeclaration Declaration
			=> this.RemoteConnection != null ? this.RemoteConnection.Declaration : this.Info.Declaration;

		/// <summary>
		/// Sessions open only through the remote connection.
		/// </summary>
		public bool CanOpenSessions => this.RemoteConnection?.CanOpenSessions ?? false;

		public ConnectionInfo GetConnectionInfo()
			=> this.RemoteConnection != null ? this.RemoteConnection.GetConnectionInfo() : this.Info.ConnectionInfo;
	}

	/// <summary>
	/// Creates the cloud's stand-ins of remote repository connections.
	/// </summary>
	public class GroundLinkRepositoryConnectionFactory
	{
		public virtual GroundLinkRepositoryConnection Create( RemoteConnectionInfo info, IRepositoryConnection remoteConnection )
			=> new GroundLinkRepositoryConnection( info, remoteConnection );
	}
}
