using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Applications;
using CyviRel.Common.Types;
using Newtonsoft.Json;
using CyviRel.Extensibility;
using Microsoft.Win32;

namespace CyviRel.GroundLink
{
    /// <summary>
    /// Simple wrapper around the Cloud Agent interface.
    /// </summary>
    [Serializable]
    public sealed class CloudAgent : ICloudAgentV1, ISponsorableWrapper
    {
        /// <summary>
        /// The implementation of the Cloud Agent interface, version 1
        /// </summary>
        public ICloudAgentV1 V1
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes an instance of <see cref="CloudAgent"></see> provinding a wrapper around a remotable object of <see cref="ICloudAgentV1"/>.
        /// </summary>
        /// <param name="agent">The remote cloud agent object.</param>
        public CloudAgent( ICloudAgentV1 agent )
        {
            // The wrapped agent is stored as given, so a null agent is only noticed when a
            // forwarding member dereferences it.
            V1 = agent;
        }


        /// <summary>
        /// Gets owning MarshalByRefObject.
        /// </summary>
        /// <returns>The owner.</returns>
        public MarshalByRefObject GetOwner()
        {
            // Returns null when the wrapped agent is not a MarshalByRefObject, for example an
            // in-process implementation; callers must handle that before sponsoring a lease.
            return V1 as MarshalByRefObject;
        }

        /// <summary>
        /// Pings the cloud agent, returns <c>true</c> if a remote application is found.
        /// </summary>
        public CloudAgentPingResponse Ping( GroundClientPingInfo clientInfo = null )
        {
            // Null is passed through unchanged, matching the optional parameter of the interface.
            return V1.Ping( clientInfo );
        }

        /// <summary>
        /// Returns version of the protocol as a string.
        /// </summary>        
        public string VersionRequest()
        {
            return V1.VersionRequest();
        }

        /// <summary>
        /// Gets the file requested.
        /// </summary>
        /// <param name="downloadInfo">The download information.</param>
        /// <returns>
        /// The file.
        /// </returns>
        public BinaryResponse FileDownload( FileDownloadInfo downloadInfo )
        {
            return V1.FileDownload( downloadInfo );
        }

        /// <summary>
        /// Initializes the ground application.
        /// </summary>
        /// <param name="info">The application information.</param>
        /// <param name="groundApplication">The ground application.</param>
        /// <returns>
        /// An array of information about the calls emitted by the constructor, if any.
        /// </returns>
        public CallInformation[] RegisterGroundApplication( RemoteApplicationInfo info, GroundApplication groundApplication )
        {
            // The GroundApplication wrapper is serializable, so it is copied across the remoting
            // boundary while its V1 reference still points back to the ground side.
            return V1.RegisterGroundApplication( info, groundApplication );
        }


        /// <summary>
        /// Disconnects from the vault.
        /// </summary>
        public void Disconnect( RemoteApplicationInfo info )
        {
            V1.Disconnect( info );
        }
    }


    /// <summary>
    /// Simple wrapper around the Ground Application interface.
    /// </summary>
    [Serializable]
    public sealed class GroundApplication : IGroundApplicationV1, ISponsorableWrapper
    {
        /// <summary>
        ///  The implementation of the Ground Application interface, version 1
        /// </summary>
        public IGroundApplicationV1 V1
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes an instance of <see cref="GroundApplication"></see> provinding a wrapper around a remotable object of <see cref="IGroundApplicationV1"/>.
        /// </summary>
        /// <param name="app">The remote ground application object.</param>
        public GroundApplication( IGroundApplicationV1 app )
        {
            V1 = app;
        }


        /// <summary>
        /// Gets owning MarshalByRefObject.
        /// </summary>
        /// <returns>The owner.</returns>
        public MarshalByRefObject GetOwner()
        {
            // Returns null when the wrapped application is not a MarshalByRefObject, so no
            // remoting owner is available to sponsor.
            return V1 as MarshalByRefObject;
        }

        /// <summary>
        /// Pings this instance.
        /// </summary>
        /// <returns>
        /// The ping response of the ground application.
        /// </returns>
        public string Ping()
        {
            return V1.Ping();
        }

        /// <summary>
        /// Initializes the remote repository services.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="serverAccess">Server access.</param>
        public Dictionary<RemoteServiceInfo, IRepositoryConnectorService> InitializeRemoteRepositoryServices( IOperationContext operationContext, IServerAccess serverAccess )
        {
            return V1.InitializeRemoteRepositoryServices( operationContext, serverAccess );
        }



        /// <summary>
        /// Disconnect.
        /// </summary>
        [System.Runtime.Remoting.Messaging.OneWay]
        public void Disconnect()
        {
            // The OneWay attribute is repeated here because remoting reads it from the method
            // actually invoked; without it the caller would wait for the disconnect to finish.
            V1.Disconnect();
        }

        /// <summary>
        /// Executes the extension method with access check.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="target">The target.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="method">The method.</param>
        /// <param name="input">The input.</param>
        public string ExecuteExtensionMethodWithAccessCheck
        (
            IOperationContext operationContext,
            IExtensionMethodTarget target,
            string instance,
            string method,
            string input
        )
        {
            return V1.ExecuteExtensionMethodWithAccessCheck( operationContext, target, instance, method, input );
        }
    }
    /// <summary>
    /// Holds binary data details.
    /// </summary>
    [Serializable]
    public class BinaryResponse
    {
        /// <summary>
        /// The binary data.
        /// </summary>
        public byte[] Content
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether content is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // A null array and a zero-length array are both treated as empty, so callers need
                // not check for null separately.
                return Content == null ||
                       Content.Length == 0;
            }
        }

        /// <summary>
        /// Date and time when this response object was created (c# local, utc) in filetime.
        /// </summary>
        public string Created
        {
            // The timestamp is taken from the UTC clock as a file-time tick count and stored as
            // text, so it is set when the response is built on the sending side and kept through
            // serialization.
            get;
            set;
        } = DateTime.Now.ToFileTimeUtc().ToString();
    }

    /// <summary>
    /// Indicates what data should be returned for FileDownload method.
    /// </summary>
    [Serializable]
    public enum FileDownloadInfo
    {
        /// <summary>
        /// Indicates the extensibility.
        /// </summary>
        Extensibility, FileDetailEntry
    };
}
