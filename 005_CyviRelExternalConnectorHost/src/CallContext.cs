using System;

namespace CyviRel.ExternalConnectorHost
{
	/// <summary>
	/// What stays the same for the calls of a ground link session.
	/// </summary>
	public static class CallContext
	{
		/// <summary>
		/// The call information of the system users: the cloud agent hands it to each ground
		/// application that registers, and the ground application keeps what it was given.
		/// </summary>
		public static Common.Types.CallInformation[] SystemUsers { get; set; } = new Common.Types.CallInformation[ 0 ];
	}
}
