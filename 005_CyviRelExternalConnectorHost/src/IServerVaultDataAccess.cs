namespace CyviRel.ExternalConnectorHost
{
	/// <summary>
	/// The connector host's view of the vault server: its ground link listener. The server
	/// reports the connections and messages of the listener to the host's remoting service.
	/// </summary>
	public interface IServerVaultDataAccess
	{
		/// <summary>
		/// Starts the vault server's ground link listener.
		/// </summary>
		void ActivateGroundLinkListener();

		/// <summary>
		/// Stops the vault server's ground link listener.
		/// </summary>
		void DeactivateGroundLinkListener();

		/// <summary>
		/// Sends a serialized ground link message on the connection.
		/// </summary>
		void SendGroundLinkMessage( uint connectionId, byte[] messageData );

		/// <summary>
		/// Closes the connection.
		/// </summary>
		void CloseGroundLinkConnection( uint connectionId );
	}
}
