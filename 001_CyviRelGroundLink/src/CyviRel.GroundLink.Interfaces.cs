namespace CyviRel.GroundLink
{
    using CyviRel.Extensibility;
    using CyviRel.Extensibility.Applications;
    using CyviRel.Extensibility.ExternalRepositories;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Interface for ground clients.
    /// </summary>
    public interface IGroundApplicationV1
    {
        /// <summary>
        /// Ping.
        /// </summary>
        string Ping();

        /// <summary>
        /// Initializes the remote repository services.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="serverAccess">Server access.</param>
        Dictionary<RemoteServiceInfo, IRepositoryConnectorService> InitializeRemoteRepositoryServices( IOperationContext operationContext, IServerAccess serverAccess );

        /// <summary>
        /// Disconnect.
        /// </summary>
        [System.Runtime.Remoting.Messaging.OneWay]
        void Disconnect();

        /// <summary>
        /// Executes the extension method with access check.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="target">The target.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="method">The method.</param>
        /// <param name="input">The input.</param>
        /// <returns>
        /// The response.
        /// </returns>
        string ExecuteExtensionMethodWithAccessCheck
        (
            IOperationContext operationContext,
            IExtensionMethodTarget target,
            string instance,
            string method,
            string input
        );
    }

    /// <summary>
    /// Interface for cloud agents. Should not be modified after version release.
    /// </summary>
    public interface ICloudAgentV1
    {
        /// <summary>
        /// Pings the cloud agent, returns <c>true</c> if a remote application is found.
        /// </summary>
        CloudAgentPingResponse Ping( GroundClientPingInfo clientInfo = null );

        /// <summary>
        /// Returns version of the protocol as a string.
        /// </summary>        
        string VersionRequest();

        /// <summary>
        /// Gets the file requested.
        /// </summary>
        /// <param name="downloadInfo">The download information.</param>
        BinaryResponse FileDownload( FileDownloadInfo downloadInfo );

        /// <summary>
        /// Initializes the ground application.
        /// </summary>
        /// <param name="info">The application information.</param>
        /// <param name="groundApplication">The ground application.</param>
        /// <returns>
        /// An array of information about the calls emitted by the constructor, if any.
        /// </returns>
        CyviRel.Common.Types.CallInformation[] RegisterGroundApplication( RemoteApplicationInfo info, GroundApplication groundApplication );

        /// <summary>
        /// Disconnects from the vault.
        /// </summary>
        void Disconnect( RemoteApplicationInfo info );
    }

    /// <summary>
    /// Interface that defines a way to find where a sponsorable Wrapper came from.
    /// </summary>
    public interface ISponsorableWrapper
    {
        /// <summary>
        /// Gets owning MarshalByRefObject.
        /// </summary>
        /// <returns>The owner.</returns>
        MarshalByRefObject GetOwner();
    }
}
