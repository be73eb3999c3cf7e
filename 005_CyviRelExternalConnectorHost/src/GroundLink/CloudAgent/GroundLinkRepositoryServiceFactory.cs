using CyviRel.GroundLink;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// Creates the cloud's stand-ins of remote repository services.
	/// </summary>
	public class GroundLinkRepositoryServiceFactory
	{
		public virtual GroundLinkRepositoryService Create( RemoteServiceInfo serviceInfo )
			=> new GroundLinkRepositoryService( serviceInfo );
	}
}
