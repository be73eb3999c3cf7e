/*
 * Declares what the cloud agent's admin can ask and do: read the remote applications, services,
 * vaults and their status, check the ground link server's state, and act on single remote services
 * by their GUID.
 */
using System;
using System.Collections.Generic;
using CyviRel.GroundLink;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
	/// <summary>
	/// What the cloud agent's admin asks of and does with the cloud agent.
	/// </summary>
	public interface ICloudAgentOperations
	{
		/// <summary>
		/// Maps each remote application's info to its ground application.
		/// </summary>
		Dictionary<RemoteApplicationInfo, GroundApplication> GetRemoteApps();

		IEnumerable<GroundLinkRepositoryService> GetKnownServices();

		bool IsRunning();

		bool CanServiceBeForgotten( Guid remoteServiceGuid );

		void ForgetService( Guid remoteServiceGuid );

		IEnumerable<RemoteServiceStatusInfo> GetStatusInfoForRemoteServices( Guid? remoteVaultGuid = null );

		IEnumerable<RemoteVaultInfo> GetRemoteVaults();

		bool IsServerListening();

		Exception GetLastServerError();

		bool DebugMode { get; }

		void ZombifyService( Guid remoteServiceGuid );

		void KillServiceConnection( Guid remoteServiceGuid );

		void FloodServiceConnection( Guid remoteServiceGuid );
	}
}
