/*
 * Exposes the connector host's ground link texts as static properties that look each text up in an
 * embedded resource by key. One ResourceManager is created on first use and kept, and every
 * property goes back to it on each read. Nothing here caches a looked-up string. A change of the
 * thread's UI culture therefore shows in the next read, without a restart.
 */
using System.Resources;

namespace CyviRel.ExternalConnectorHost
{
	/// <summary>
	/// The texts of the connector host's ground link, from the resource Strings.resx by name.
	/// </summary>
	public static class Strings
	{
		/// <summary>
		/// Stays null until ResourceManager is first read, and the same instance is returned after
		/// that. Only the ResourceManager property should assign it.
		/// </summary>
		private static ResourceManager resourceManager;

		/// <summary>
		/// The resources of the texts.
		/// </summary>
		public static ResourceManager ResourceManager
			=> resourceManager ?? ( resourceManager = new ResourceManager( "CyviRel.ExternalConnectorHost.src.Strings", typeof( Strings ).Assembly ) );

		/// <summary>
		/// Each property from here on passes a key equal to its own name, and GetString resolves it
		/// for the current thread's CurrentUICulture. If a culture has no satellite resource, the
		/// lookup falls back to the neutral resources. A key missing from every level gives null
		/// rather than an exception, so callers can get null text. If the manifest resource
		/// "CyviRel.ExternalConnectorHost.src.Strings" itself is missing from the assembly,
		/// GetString throws MissingManifestResourceException.
		/// </summary>
		public static string GroundLinkDashboardErrorIntro => ResourceManager.GetString( "GroundLinkDashboardErrorIntro" );
		public static string GroundLinkDashboardTopText => ResourceManager.GetString( "GroundLinkDashboardTopText" );
		public static string GroundLinkTopDescription => ResourceManager.GetString( "GroundLinkTopDescription" );
		/// <summary>
		/// The key is a string literal, so renaming a property does not change its lookup. Renaming
		/// an entry in Strings.resx means changing the matching literal too, or the property
		/// silently returns null.
		/// </summary>
		public static string GroundLink_AppFailedToInitializeOnProxy => ResourceManager.GetString( "GroundLink_AppFailedToInitializeOnProxy" );
		public static string GroundLink_AppHasNoSupportedServices => ResourceManager.GetString( "GroundLink_AppHasNoSupportedServices" );
		public static string GroundLink_AppNotSupported => ResourceManager.GetString( "GroundLink_AppNotSupported" );
		public static string GroundLink_AppRegistrationFailed => ResourceManager.GetString( "GroundLink_AppRegistrationFailed" );
		public static string GroundLink_AppStatusQueryFailed => ResourceManager.GetString( "GroundLink_AppStatusQueryFailed" );
		/// <summary>
		/// The key is spelled as it stands and must match the resx entry letter for letter;
		/// correcting the spelling in only one place breaks the lookup.
		/// </summary>
		public static string GroundLink_AppUnintializationFailed => ResourceManager.GetString( "GroundLink_AppUnintializationFailed" );
		public static string GroundLink_ApplyButtonLabel => ResourceManager.GetString( "GroundLink_ApplyButtonLabel" );
		public static string GroundLink_CachingServicesFailed => ResourceManager.GetString( "GroundLink_CachingServicesFailed" );
		/// <summary>
		/// These properties differ only in their keys. A new text follows the same one-line
		/// pattern: add the entry to Strings.resx, then add a property whose literal equals the
		/// entry's name.
		/// </summary>
		public static string GroundLink_ClientStarting => ResourceManager.GetString( "GroundLink_ClientStarting" );
		public static string GroundLink_ClientStopping => ResourceManager.GetString( "GroundLink_ClientStopping" );
		public static string GroundLink_ConnectToVaultFailed => ResourceManager.GetString( "GroundLink_ConnectToVaultFailed" );
		public static string GroundLink_ConnectedSince => ResourceManager.GetString( "GroundLink_ConnectedSince" );
		public static string GroundLink_ConnectedToVault => ResourceManager.GetString( "GroundLink_ConnectedToVault" );
		public static string GroundLink_ConnectionCreationFailed => ResourceManager.GetString( "GroundLink_ConnectionCreationFailed" );
		public static string GroundLink_ConnectionDisabled => ResourceManager.GetString( "GroundLink_ConnectionDisabled" );
		public static string GroundLink_ConnectorGuid => ResourceManager.GetString( "GroundLink_ConnectorGuid" );
		public static string GroundLink_DashboardError_InitFailed => ResourceManager.GetString( "GroundLink_DashboardError_InitFailed" );
		public static string GroundLink_DiscardStagedConfButtonLabel => ResourceManager.GetString( "GroundLink_DiscardStagedConfButtonLabel" );
		public static string GroundLink_DisconnectedFromVault => ResourceManager.GetString( "GroundLink_DisconnectedFromVault" );
		public static string GroundLink_DisconnectedSince => ResourceManager.GetString( "GroundLink_DisconnectedSince" );
		public static string GroundLink_FileDownloadFailed => ResourceManager.GetString( "GroundLink_FileDownloadFailed" );
		public static string GroundLink_FileDownloadNeeded => ResourceManager.GetString( "GroundLink_FileDownloadNeeded" );
		public static string GroundLink_FileDownloadSaveFailed => ResourceManager.GetString( "GroundLink_FileDownloadSaveFailed" );
		public static string GroundLink_FileDownloadSuccessful => ResourceManager.GetString( "GroundLink_FileDownloadSuccessful" );
		/// <summary>
		/// The lookup is case-sensitive by default, since IgnoreCase on the manager is never set
		/// here. Keys such as this one must therefore keep the exact casing of the resx entry.
		/// </summary>
		public static string GroundLink_IAlternateVaultConfigurableNotImplemented => ResourceManager.GetString( "GroundLink_IAlternateVaultConfigurableNotImplemented" );
		public static string GroundLink_IServiceCustomCommandsNotImplemented => ResourceManager.GetString( "GroundLink_IServiceCustomCommandsNotImplemented" );
		public static string GroundLink_IncorrectPassword => ResourceManager.GetString( "GroundLink_IncorrectPassword" );
		public static string GroundLink_InitializeRemoteAppFailed => ResourceManager.GetString( "GroundLink_InitializeRemoteAppFailed" );
		public static string GroundLink_InvalidAppLicense => ResourceManager.GetString( "GroundLink_InvalidAppLicense" );
		public static string GroundLink_InvalidAppLicenseRemote => ResourceManager.GetString( "GroundLink_InvalidAppLicenseRemote" );
		public static string GroundLink_InvalidLicenseStatus => ResourceManager.GetString( "GroundLink_InvalidLicenseStatus" );
		public static string GroundLink_IssueCategory => ResourceManager.GetString( "GroundLink_IssueCategory" );
		public static string GroundLink_IssueReference => ResourceManager.GetString( "GroundLink_IssueReference" );
		public static string GroundLink_LastConnectAttempt => ResourceManager.GetString( "GroundLink_LastConnectAttempt" );
		public static string GroundLink_LastError => ResourceManager.GetString( "GroundLink_LastError" );
		public static string GroundLink_LicenceError => ResourceManager.GetString( "GroundLink_LicenceError" );
		public static string GroundLink_LocalTime => ResourceManager.GetString( "GroundLink_LocalTime" );
		/// <summary>
		/// This property and the next are read with separate GetString calls, so each follows the
		/// culture in effect at the moment it is read.
		/// </summary>
		public static string GroundLink_LogHeader_CloudAgent => ResourceManager.GetString( "GroundLink_LogHeader_CloudAgent" );
		public static string GroundLink_LogHeader_GroundAgent => ResourceManager.GetString( "GroundLink_LogHeader_GroundAgent" );
		public static string GroundLink_MFServerDown => ResourceManager.GetString( "GroundLink_MFServerDown" );
		public static string GroundLink_NewRemoteAppRegistered => ResourceManager.GetString( "GroundLink_NewRemoteAppRegistered" );
		public static string GroundLink_NoLicenseNeeded => ResourceManager.GetString( "GroundLink_NoLicenseNeeded" );
		public static string GroundLink_NoRepoServices => ResourceManager.GetString( "GroundLink_NoRepoServices" );
		public static string GroundLink_NothingToApply => ResourceManager.GetString( "GroundLink_NothingToApply" );
		public static string GroundLink_OfflineStatus => ResourceManager.GetString( "GroundLink_OfflineStatus" );
		/// <summary>
		/// Four related dialog texts sit next to each other, but each is still an independent
		/// lookup. A missing one yields null on its own without affecting the others.
		/// </summary>
		public static string GroundLink_PasswordDialogCancelButtonLabel => ResourceManager.GetString( "GroundLink_PasswordDialogCancelButtonLabel" );
		public static string GroundLink_PasswordDialogCaption => ResourceManager.GetString( "GroundLink_PasswordDialogCaption" );
		public static string GroundLink_PasswordDialogMessage => ResourceManager.GetString( "GroundLink_PasswordDialogMessage" );
		public static string GroundLink_PasswordDialogOkButtonLabel => ResourceManager.GetString( "GroundLink_PasswordDialogOkButtonLabel" );
		public static string GroundLink_PingTimedOutStillHealthy => ResourceManager.GetString( "GroundLink_PingTimedOutStillHealthy" );
		/// <summary>
		/// Nothing in these properties validates or formats the returned text. Any placeholders in
		/// a resource value are left for the caller to fill, for example with string.Format.
		/// </summary>
		public static string GroundLink_ProxyApplicationName => ResourceManager.GetString( "GroundLink_ProxyApplicationName" );
		public static string GroundLink_ProxyConnected => ResourceManager.GetString( "GroundLink_ProxyConnected" );
		public static string GroundLink_ProxyConnected2 => ResourceManager.GetString( "GroundLink_ProxyConnected2" );
		public static string GroundLink_ProxyConnectionHeader => ResourceManager.GetString( "GroundLink_ProxyConnectionHeader" );
		public static string GroundLink_ProxyConnectorAppsHeader => ResourceManager.GetString( "GroundLink_ProxyConnectorAppsHeader" );
		public static string GroundLink_ProxyIncompatibleAppsHeader => ResourceManager.GetString( "GroundLink_ProxyIncompatibleAppsHeader" );
		public static string GroundLink_ProxyNeverConnected => ResourceManager.GetString( "GroundLink_ProxyNeverConnected" );
		/// <summary>
		/// Each of these three properties is a separate key. If one entry is absent for a culture,
		/// only that property falls back or returns null.
		/// </summary>
		public static string GroundLink_ProxyStatus_Disabled => ResourceManager.GetString( "GroundLink_ProxyStatus_Disabled" );
		public static string GroundLink_ProxyStatus_Enabled => ResourceManager.GetString( "GroundLink_ProxyStatus_Enabled" );
		public static string GroundLink_ProxyStatus_Error => ResourceManager.GetString( "GroundLink_ProxyStatus_Error" );
		public static string GroundLink_ReinitServiceFailed => ResourceManager.GetString( "GroundLink_ReinitServiceFailed" );
		public static string GroundLink_RemoteAppDisconnected => ResourceManager.GetString( "GroundLink_RemoteAppDisconnected" );
		public static string GroundLink_RemoteAppDisconnecting => ResourceManager.GetString( "GroundLink_RemoteAppDisconnecting" );
		public static string GroundLink_RemoteAppRegistrationFailed => ResourceManager.GetString( "GroundLink_RemoteAppRegistrationFailed" );
		public static string GroundLink_RemoteAppReregistered => ResourceManager.GetString( "GroundLink_RemoteAppReregistered" );
		public static string GroundLink_RemovingInvalidFile => ResourceManager.GetString( "GroundLink_RemovingInvalidFile" );
		/// <summary>
		/// Properties are not listed in alphabetical order, so searching by name is more reliable
		/// than scanning for where a key belongs.
		/// </summary>
		public static string GroundLink_ServerGuidSameAsAppGuid => ResourceManager.GetString( "GroundLink_ServerGuidSameAsAppGuid" );
		public static string GroundLink_StagedConfProxyMsg => ResourceManager.GetString( "GroundLink_StagedConfProxyMsg" );
		public static string GroundLink_StagedConfigurationIssue => ResourceManager.GetString( "GroundLink_StagedConfigurationIssue" );
		public static string GroundLink_UnknownAppDisconnected => ResourceManager.GetString( "GroundLink_UnknownAppDisconnected" );
		public static string GroundLink_VaultDisconnecting => ResourceManager.GetString( "GroundLink_VaultDisconnecting" );
		public static string GroundLink_ZombieAppPurged => ResourceManager.GetString( "GroundLink_ZombieAppPurged" );
		/// <summary>
		/// The entries from here to the end of the class follow the same pattern as the rest. Their
		/// keys must exist in the neutral resx for a non-null result in every culture.
		/// </summary>
		public static string GroundLink_ServerStarting => ResourceManager.GetString( "GroundLink_ServerStarting" );
		public static string GroundLink_ServerStopping => ResourceManager.GetString( "GroundLink_ServerStopping" );
		public static string GroundLink_ServerStartFailed => ResourceManager.GetString( "GroundLink_ServerStartFailed" );
		public static string GroundLink_CloudAgentSettingsChanged => ResourceManager.GetString( "GroundLink_CloudAgentSettingsChanged" );
		/// <summary>
		/// Reading this or any other property never throws for a missing key. It throws only when
		/// the resource set itself cannot be found or loaded.
		/// </summary>
		public static string GroundLink_CloudAgentSettingsInvalid => ResourceManager.GetString( "GroundLink_CloudAgentSettingsInvalid" );
	}
}
