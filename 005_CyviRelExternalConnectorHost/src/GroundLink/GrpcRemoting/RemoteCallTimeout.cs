namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// The timeout class of a remote call, chosen through <see cref="RemoteCallControl"/>.
	/// </summary>
	public enum RemoteCallTimeout
	{
		/// <summary>
		/// The default timeout; zero, so a thread that chose nothing gets it.
		/// </summary>
		Default = 0,

		/// <summary>
		/// The quick timeout.
		/// </summary>
		Quick = 1,

		/// <summary>
		/// The extended timeout.
		/// </summary>
		Extended = 2,

		/// <summary>
		/// No timeout.
		/// </summary>
		None = 3,

		/// <summary>
		/// The call times out at once.
		/// </summary>
		Immediate = 4
	}
}
