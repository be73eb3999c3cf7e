using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.GroundLink;
using CyviRel.GroundLink.RepositoryAgent;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
    public class GroundLinkRepositoryService : MarshalByRefObject, IRepositoryConnectorService, IService, IExtensionMethodTarget
    {
        ApplicationHosting.CrossDomain.RemoteRef<IRepositoryConnectorService> remoteServiceHandle = null;

        /// <summary>
        /// Connection factory to use.
        /// </summary>
        virtual public GroundLinkRepositoryConnectionFactory ConnectionFactory { get; protected set; }

        /// <summary>
        /// List of connections.
        /// </summary>
        readonly List<GroundLinkRepositoryConnection> connections = new List<GroundLinkRepositoryConnection>();
        /// <summary>
        /// Enumeration of connections.
        /// </summary>
        virtual public IEnumerable<GroundLinkRepositoryConnection> Connections
        {
            get
            {
                // Returns a snapshot copy so callers can enumerate while UpdateConnections clears
                // and refills the list under its lock.
                lock (connections)
                    return connections.ToArray();
            }
        }

        /// <summary>
        /// Information about the remote application.
        /// </summary>
        virtual public RemoteApplicationInfo AppInfo
        {
            get
            {
                return new RemoteApplicationInfo
                {
                    VaultGuid = ServiceInfo.VaultGuid,
                    ApplicationGuid = ServiceInfo.ApplicationGuid
                };
            }
        }

        /// <summary>
        /// Information about the remote service.
        /// </summary>
        virtual public RemoteServiceInfo ServiceInfo { get; protected set; }

        /// <summary>
        /// Settings that can be used to connect to the server and vault to which the remote service provides access.
        /// </summary>
        virtual public CyviRelConnectionSettings ConnectionSettings { get; protected set; }

        /// <summary>
        /// Proxy application to use for checking extension method permissions.
        /// </summary>
        public GroundApplication RemoteApp { get; protected set; }

        /// <summary>
        /// The service to which the instance provides access.
        /// </summary>
        virtual public IRepositoryConnectorService RemoteService
        {
            get
            {
                // Null whenever the service has been marked unavailable or was never set
                // available; callers treat null as "not connected".
                return remoteServiceHandle?.Target;
            }
        }

        /// <summary>
        /// The cached domain definition, which may be retrieved when the remote application is not available.
        /// </summary>
        virtual public string RemoteDomainDefinition { get; protected set; } = null;

        /// <param name="connectionFactory">Optional custom constructor for repository connections, if null or not specified the default is used.</param>
        public GroundLinkRepositoryService(RemoteServiceInfo serviceInfo, GroundLinkRepositoryConnectionFactory connectionFactory = null)
        {
            this.ServiceInfo = serviceInfo;
            // A null factory falls back to the default, so ConnectionFactory is never null after
            // construction.
            this.ConnectionFactory = connectionFactory ?? new GroundLinkRepositoryConnectionFactory();
            // Runs before any remote service is set, so the initial connections come only from the
            // service info passed in.
            UpdateConnections();
        }

        /// <summary>
        /// Sets the information about a remote service that has become available.
        /// </summary>
        /// <param name="connectionSettings">The connection settings to use.</param>
        /// <param name="serviceInfo">Information about the service.</param>
        /// <param name="remoteService">The discrete remote service; should not be called directly.</param>
        /// <param name="remoteApp">Proxy application to use for checking extension method permissions.</param>
        virtual public void SetRemoteServiceAvailable
        (
            CyviRelConnectionSettings connectionSettings,
            RemoteServiceInfo serviceInfo,
            IRepositoryConnectorService remoteService,
            GroundApplication remoteApp
        )
        {
            // All four arguments are required; a null one throws before any field changes, so a
            // failed call leaves the previous state intact.
            if (null == connectionSettings)
                throw new ArgumentNullException("connectionSettings");
            if (null == serviceInfo)
                throw new ArgumentNullException("serviceInfo");
            if (null == remoteService)
                throw new ArgumentNullException("remoteService");
            if (null == remoteApp)
                throw new ArgumentNullException("remoteApp");

            this.ServiceInfo = serviceInfo;
            this.ConnectionSettings = connectionSettings;
            // Wrapped in a cross-domain reference so the remote object stays reachable from this
            // domain.
            this.remoteServiceHandle = ApplicationHosting.CrossDomain.RemoteRef.Wrap<IRepositoryConnectorService>(remoteService);
            // Null here is allowed and only disables extension methods; ExecuteExtensionMethod
            // then throws NotSupportedException.
            this.extMethodTarget = remoteService as IExtensionMethodTarget; // the remote service may not implement.
            this.RemoteApp = remoteApp;

            // Rebuilt after ServiceInfo is replaced so connections reflect the newly supplied
            // service info.
            UpdateConnections();
        }

        /// <summary>
        /// Sets the state of out-of-reach for a remote service.
        /// </summary>
        virtual public void SetRemoteServiceUnavailable()
        {
            this.remoteServiceHandle = null;
            this.extMethodTarget = null;
            this.RemoteApp = null;
            // Clears remote references held by the service info before the rebuild, so the new
            // connection objects do not carry links to the unreachable service.
            lock (connections) this.ServiceInfo.ClearRemoteConnectionReferences();
            UpdateConnections();
        }

        /// <summary>
        /// Updates the connections based on the service info and specified the factory to create the connections.
        /// </summary>
        protected virtual void UpdateConnections()
        {
            // Locks the same list object that the readers lock, so no reader sees a half-rebuilt
            // list.
            lock (connections)
            {
                // Every call discards all existing connection objects and creates new ones;
                // callers holding old instances keep stale objects.
                connections.Clear();
                foreach (var c in ServiceInfo.GetConnections())
                {
                    // we need the service guid at this point.
                    c.Item1.RemoteServiceGuid = ServiceInfo.RemoteGuid;

                    // create the client-side connection object.
                    var connection = ConnectionFactory.Create(c.Item1, c.Item2);
                    connections.Add(connection);
                }
            }
        }

        #region IRepositoryConnectorService Members
        /// <summary>
        /// The unique ID of the service.
        /// </summary>
        virtual public Guid Guid => ServiceInfo.RemoteGuid;

        /// <summary>
        /// The name of the service.
        /// </summary>
        virtual public string Name => ServiceInfo.Name;

        /// <summary>
        /// Gets the IDs for all of the configured repository connections.
        /// </summary>
        virtual public IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool refresh)
        {
            lock (connections)
                return connections.Select(c => c.Info.Id).ToArray();
        }

        /// <summary>
        /// Creates a repository connection to the specified ID.
        /// </summary>
        virtual public IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId)
        {
            lock (connections)
            {
                // First throws InvalidOperationException when no connection has the id; an unknown
                // id never yields null.
                return connections.First(c => c.Info.Id == connectionId);
            }
        }

        /// <summary>
        /// Determines whether the remote repository connector service is still available.
        /// </summary>
        virtual public bool IsConnected => (null != RemoteService);
        #endregion

        #region IExtensionMethodTarget Members
        /// <summary>
        /// Executes the specified extension method.
        /// </summary>
        virtual public string ExecuteExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            // Checked in this order so an unreachable service reports unavailability even if it
            // also lacks extension method support.
            if (RemoteService == null)
                throw new Exception(ErrorStrings.GroundLink_ServiceUnavailable);
            if (extMethodTarget == null)
                throw new NotSupportedException(ErrorStrings.GroundLink_ExtensionMethodsNotSupported);

            var context = new RemoteOperationContext
            (
                operationContext.TransactionVault,
                ConnectionSettings,
                true
            );
            // Goes through the proxy application so the access check runs before the call reaches
            // the remote target.
            var response = RemoteApp.ExecuteExtensionMethodWithAccessCheck(context, extMethodTarget, instance, method, input);
            // The response is rewritten so identifiers of the remote service and application
            // appear as the ones this side exposes.
            return RerouteConfigurationResponse(response);
        }

        /// <summary>
        /// Replaces both the 32-digit form ("N") and the hyphenated default form of each guid; a
        /// guid written in another format, such as braces-only text without either form, or upper
        /// case, is left unchanged.
        /// </summary>
        private string RerouteConfigurationResponse(string response)
        {
            // A null response passes through unchanged instead of failing on Replace.
            if (null == response)
                return response;

            // Replace the guids of the remote service and application with the ones the cloud agent uses.
            return response.Replace(ServiceInfo.Guid.ToString("N"), ServiceInfo.RemoteGuid.ToString("N"))
                .Replace(ServiceInfo.Guid.ToString(), ServiceInfo.RemoteGuid.ToString())
                .Replace(ServiceInfo.ApplicationGuid.ToString("N"), CloudAgentApplication.AppGuid.ToString("N"))
                .Replace(ServiceInfo.ApplicationGuid.ToString(), CloudAgentApplication.AppGuid.ToString());
        }

        virtual public string GetDefaultDomainDefinitionKey()
        {
            return ServiceInfo.GetDefaultDomainDefinitionKey();
        }

        virtual public void SetDomainDefinition(string domainDefinition)
        {
            // Stored already rewritten, so the cached definition uses this side's identifiers when
            // read while the remote application is down.
            RemoteDomainDefinition = RerouteConfigurationResponse(domainDefinition);
        }

        /// <summary>
        /// Only checks availability and support; the real permission check happens inside
        /// ExecuteExtensionMethodWithAccessCheck.
        /// </summary>
        virtual public bool CheckExtensionMethodAccess(IOperationContext operationContext, string instance, string method)
        {
            if (RemoteService == null)
                throw new Exception("Remote service not available.");
            if (extMethodTarget == null)
                throw new NotSupportedException("Service does not support extension methods.");
            return true;
        }
        #endregion

        IExtensionMethodTarget extMethodTarget = null;
    }
}
