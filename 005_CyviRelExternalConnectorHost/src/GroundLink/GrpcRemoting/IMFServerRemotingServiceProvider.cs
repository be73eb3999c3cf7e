namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Gives the remoting service that listens through the vault server's ground link listener.
	/// </summary>
	public interface IMFServerRemotingServiceProvider
	{
		/// <summary>
		/// Returns the remoting service.
		/// </summary>
		MFServerRemotingService GetRemotingService();
	}
}
