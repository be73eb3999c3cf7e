/*
 * Hosts the server-side end of a remoting link that remote ground applications connect to, and
 * exposes the repository connector services those applications offer. Each registering application
 * is held in remoteApps by its RemoteApplicationInfo. The services it reports are created or
 * reused in remoteServices, stamped with a stable RemoteGuid, and wired to local connector
 * configuration entries. Lifecycle calls (Initialize, Reinitialize, PrepareToStop, settings
 * changes) run under stateLock and start or stop the remoting server and the keep-alive loop.
 * Passes that snapshot, register and restore configuration entries run under
 * serviceRegistrationLock so their steps cannot interleave.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using static CyviRel.ExternalConnectorHost.GroundLink.GroundAgent.GroundApplicationWrapper;

namespace CyviRel.ExternalConnectorHost.GroundLink.CloudAgent
{
    /// <summary>
    /// Published to the cross-domain layer under the interface given in the attribute, so the
    /// public virtual members below are reachable both by remote callers and through
    /// ICloudAgentOperations.
    /// </summary>
    [CrossDomainService(typeof(CyviRel.GroundLink.ICloudAgentV1))]
    public class CloudAgentApplication : ApplicationBase, CyviRel.GroundLink.ICloudAgentV1, ICloudAgentOperations
    {
        /// <summary>
        /// Drives the repeating KeepAlive loop; it is enabled only while the remoting server runs
        /// (see ResetKeepAliveTimer).
        /// </summary>
        private readonly Debouncer keepAliveControl;
        /// <summary>
        /// Read once in Initialize and passed into every RemoteOperationContext built in
        /// ReinitializeRemoteApplication.
        /// </summary>
        private CyviRelAPI.LicenseStatus licenseStatus;
        /// <summary>
        /// Set by PrepareToStop and never cleared; once true, ReinitializeService returns at once,
        /// including for background tasks queued by DisconnectServices.
        /// </summary>
        private bool isStopping;

        /// <summary>
        /// Connected applications, keyed by RemoteApplicationInfo equality; a key's RemotingId ties
        /// it to a remoting connection. Entries are added on each RegisterGroundApplication and
        /// removed on disconnect, purge or ZombifyService.
        /// </summary>
        private readonly ConcurrentDictionary<CyviRel.GroundLink.RemoteApplicationInfo, RemoteRef<CyviRel.GroundLink.GroundApplication>> remoteApps =
            new ConcurrentDictionary<CyviRel.GroundLink.RemoteApplicationInfo, RemoteRef<CyviRel.GroundLink.GroundApplication>>();
        /// <summary>
        /// Known services keyed by service.Guid. Entries outlive their application's connection and
        /// may come from the cache; they leave the map only when ReinitializeRemoteApplications
        /// drains servicesToForget.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, GroundLinkRepositoryService> remoteServices =
            new ConcurrentDictionary<Guid, GroundLinkRepositoryService>();
        /// <summary>
        /// Delays the vault structure change notification; ScheduleReinitialization passes its
        /// actions and delays through this field.
        /// </summary>
        private Debouncer reinitializationDebouncer = new Debouncer();
        /// <summary>
        /// Held for the 25-second lock blocks that snapshot configuration entries, register
        /// services and restore entries, so two such passes cannot mix their snapshots.
        /// </summary>
        private readonly object serviceRegistrationLock = new object();
        /// <summary>
        /// Serializes lifecycle transitions: Initialize, Reinitialize, PrepareToStop and
        /// OnSettingsChanged.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Services queued by ForgetService, guarded by locking the list itself. While queued they
        /// are hidden from status queries, and the queue is emptied at the start of
        /// ReinitializeRemoteApplications.
        /// </summary>
        private readonly List<GroundLinkRepositoryService> servicesToForget = new List<GroundLinkRepositoryService>();

        protected CloudAgentServiceFactory CloudAgentServiceFactory { get; set; }

        protected GroundLinkRepositoryServiceFactory ServiceFactory { get; set; }

        protected GroundLinkRemotingServer RemotingServer { get; set; }

        public GroundLinkLogger Logger { get; protected set; }

        public GroundLinkCache Cache { get; protected set; }

        public CloudAgentService CloudAgentService { get; protected set; }

        public virtual IApplicationContext AppContext { get; protected set; }

        /// <summary>
        /// Goes through AppContext, which is assigned in Initialize, so members that use the vault
        /// depend on Initialize having run.
        /// </summary>
        public CyviRelAPI.Vault PermanentVault => AppContext.PermanentVault;

        /// <summary>
        /// Passes null for every collaborator so each one gets its default instance.
        /// </summary>
        public CloudAgentApplication()
            : this(null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Each argument may be null and is then replaced with a default.
        /// CloudAgentServiceFactory.Create receives this before Cache, Logger and keepAliveControl
        /// are assigned.
        /// </summary>
        public CloudAgentApplication(
            GroundLinkRemotingServer remotingServer = null,
            CloudAgentServiceFactory cloudAgentServiceFactory = null,
            GroundLinkRepositoryServiceFactory serviceFactory = null,
            GroundLinkCache cache = null,
            GroundLinkLogger logger = null,
            Debouncer keepAliveControl = null)
        {
            RemotingServer = remotingServer ?? new GroundLinkRemotingServer(null, null);
            this.CloudAgentServiceFactory = cloudAgentServiceFactory ?? new CloudAgentServiceFactory();
            ServiceFactory = serviceFactory ?? new GroundLinkRepositoryServiceFactory();
            this.CloudAgentService = this.CloudAgentServiceFactory.Create(this);
            Cache = cache ?? new GroundLinkCache();
            // Starts with no headers; Initialize adds the agent and vault headers.
            Logger = logger ?? new GroundLinkLogger(new string[0]);
            this.keepAliveControl = keepAliveControl ?? new Debouncer();
        }

        /// <summary>
        /// Aliveness checks. This allows external connectors to ensure
        /// the CloudAgent is still there.
        /// </summary>
        /// <param name="pingInfo">Data provided by the client machine (if available)
        /// to allow server to validate client information.</param>
        public virtual CyviRel.GroundLink.CloudAgentPingResponse Ping(CyviRel.GroundLink.GroundClientPingInfo pingInfo = null)
        {
            // The response keeps its default values unless a remoting id is supplied.
            var result = new CyviRel.GroundLink.CloudAgentPingResponse();

            if (pingInfo != null &&
                !string.IsNullOrEmpty(pingInfo.RemotingId))
            {
                // Linear scan of the registered keys; true only if some connected application
                // carries the same RemotingId as the caller.
                result.RemoteApplicationFound = remoteApps.Keys.Any(a => a.RemotingId == pingInfo.RemotingId);
            }

            return result;
        }

        /// <summary>
        /// Retrieve the version of the server
        /// </summary>
        public virtual string VersionRequest()
        {
            // Needs the vault, so this works only after Initialize.
            return PermanentVault.GetServerVersionOfVault().Display;
        }

        /// <summary>
        /// Downloads a MF Web plugin file. This is triggered by the FileDownload
        /// on the external connectors.
        /// </summary>
        public virtual CyviRel.GroundLink.BinaryResponse FileDownload(CyviRel.GroundLink.FileDownloadInfo downloadInfo)
        {
            // The enum value is mapped to a file name, which is then probed in two directories.
            string fileName = GroundLink.GroundAgent.GroundApplicationWrapper.GetRealFileName(downloadInfo);

            // Both candidate directories are derived from the running assembly's file location.
            var currentPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            string relativeRoot = null;
            // Only FileDetailEntry is looked for in a Common folder two levels above the assembly.
            // For example, an assembly in X\A\B gives the root X\Common.
            if (downloadInfo == CyviRel.GroundLink.FileDownloadInfo.FileDetailEntry)
            {
                relativeRoot = System.IO.Path.GetFullPath(
                    System.IO.Path.GetDirectoryName(currentPath) + "\\..\\..\\Common");
            }

            // For other values rootedFile is null, and File.Exists(null) returns false, so those
            // requests go straight to the assembly directory.
            var rootedFile = relativeRoot != null ? System.IO.Path.Combine(relativeRoot, fileName) : null;

            if (System.IO.File.Exists(rootedFile))
            {
                // Screw it. The files are where they're supposed to be.
                fileName = rootedFile;
            }
            else
            {
                // It's not where it's meant to be. Check the cloud agent path.
                rootedFile = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(currentPath),
                    fileName);

                // Second candidate: the file next to the running assembly.
                if (System.IO.File.Exists(rootedFile))
                {
                    fileName = rootedFile;
                }
                else
                {
                    // A missing file is reported as empty content with Created "0" rather than as
                    // an exception.
                    return new CyviRel.GroundLink.BinaryResponse()
                    {
                        Content = new byte[0],
                        Created = "0"
                    };
                }
            }

            // Created carries the creation time as a UTC file time (100-nanosecond ticks since
            // 1601) in decimal text, so "0" matches the not-found case.
            long creationFileTime = 0;
            var fileInfo = new System.IO.FileInfo(fileName);
            if (fileInfo != null)
                creationFileTime = fileInfo.CreationTime.ToFileTimeUtc();

            // The whole file is read into memory for the response.
            return new CyviRel.GroundLink.BinaryResponse
            {
                Created = creationFileTime.ToString(),
                Content = System.IO.File.ReadAllBytes(fileName)
            };
        }

        /// <summary>
        /// Initializes services for clients (such as External Connectors).
        /// </summary>
        /// <returns>Call parameters which should remain constant throughout a client session.</returns>
        public virtual CyviRel.Common.Types.CallInformation[] RegisterGroundApplication(CyviRel.GroundLink.RemoteApplicationInfo info, CyviRel.GroundLink.GroundApplication groundApplication)
        {
            // The indexer overwrites, so a re-registration with an equal info replaces the stored
            // proxy with the new one.
            try
            {
                // Register app regardless of connection status.
                // This won't necessarily create a record, but it'll track file download availability
                remoteApps[info] = ApplicationHosting.CrossDomain.RemoteRef.Wrap(groundApplication);
            }
            catch (Exception e)
            {
                // Logged and rethrown, so the caller sees the failure and no services are touched.
                Logger.Warn(Strings.GroundLink_RemoteAppRegistrationFailed + $"\n{info}", e);
                throw;
            }

            // The application counts as new only if no held service has an equal AppInfo. Services
            // stay in remoteServices after a disconnect, so a reconnecting application takes the
            // second branch.
            if (!remoteServices.Values.Any(s => s.AppInfo.Equals(info)))
            {
                Logger.Info(Strings.GroundLink_NewRemoteAppRegistered + $"\n{info}");
                // For a new application no services are built here; only the delayed structure
                // change notification is scheduled, using the configured delay.
                ScheduleReinitialization();
            }
            else // We're reinitializing now.
            {
                Logger.Info(Strings.GroundLink_RemoteAppReregistered + $"\n{info}");

                // Order matters: snapshot the entries, build this application's services,
                // invalidate their connections, then write back the entries the pass overwrote.
                SafeLock.Lock(serviceRegistrationLock, 25 * 1000, () =>
                {
                    // Before we do anything, store the current configuration entries.
                    var preExistingEntries = GetCurrentServiceConfigurationEntries();

                    // Returns only this application's services, so only those are invalidated and
                    // checked for restore below.
                    var reinitializedServices = ReinitializeRemoteApplication(info, groundApplication);

                    // Actually refresh services now.
                    foreach (var service in reinitializedServices)
                    {
                        ReinitializeService(service);
                    }

                    // After registering all services, we may have overridden existing service
                    // configuration entries.
                    RestoreConflictedConfigurationEntries(preExistingEntries, reinitializedServices);
                });
            }

            // Both branches return the same call information.
            return CallContext.SystemUsers;
        }

        /// <summary>
        /// Indicates that a given external connector has been disconnected.
        /// </summary>
        public virtual void Disconnect(CyviRel.GroundLink.RemoteApplicationInfo info)
        {
            // Only logs; cleanup happens in OnDisconnected when the remoting connection drops.
            Logger?.Debug(Strings.GroundLink_RemoteAppDisconnecting + $"\n{info}");
        }

        /// <summary>
        /// Occurs when repository connectors are updated persistently.
        /// 
        /// Remote repository connections are initiated remotely and are rarely
        /// terminated locally. They must be terminated remotely. When they
        /// change on the CyviRel server, a local refresh is neccesary.
        /// </summary>
        private void ReinitializeRemoteApplications()
        {
            // Remove services slated for removal.
            lock (servicesToForget)
            {
                // Queued services are dropped before registering. If their application is still
                // connected and reports an equal service again, RegisterService creates a fresh
                // object with a new RemoteGuid.
                foreach (var service in servicesToForget)
                {
                    remoteServices.TryRemove(service.Guid, out var _);
                }
                servicesToForget.Clear();
            }

            // Same snapshot, register and restore pattern as RegisterGroundApplication, but across
            // every connected application and without invalidating connections.
            SafeLock.Lock(serviceRegistrationLock, 25 * 1000, () =>
            {
                // Before we do anything, store the current configuration entries.
                var preExistingEntries = GetCurrentServiceConfigurationEntries();

                foreach (var app in remoteApps)
                {
                    // The returned list is not used here; restoration below covers all services.
                    ReinitializeRemoteApplication(app.Key, app.Value.Target);
                }

                // After registering all services, we may have overridden existing service
                // configuration entries.
                RestoreConflictedConfigurationEntries(preExistingEntries, remoteServices.Values);
            });

            // Caching runs in the background so the caller does not wait; a failure is only
            // logged, and the service list is read when the task runs.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Cache.SaveServices(PermanentVault, GetKnownServices().ToArray());
                }
                catch (Exception e)
                {
                    Logger.Error(Strings.GroundLink_CachingServicesFailed, e);
                }
            });
        }

        /// <summary>
        /// Builds a context from the vault's login session, this application's connection settings
        /// and the stored license status. It asks the remote application to set up its services,
        /// registers each returned pair, then reconciles configuration entries for the resulting
        /// services.
        /// </summary>
        private List<GroundLinkRepositoryService> ReinitializeRemoteApplication(CyviRel.GroundLink.RemoteApplicationInfo info, CyviRel.GroundLink.GroundApplication app)
        {
            // Redefine vault connections based on remote app info.
            var operationContext = new RemoteOperationContext(
                PermanentVault.LoginSessionID,
                info.ConnectionSettings,
                licenseStatus);

            // Initialize app-wide repository services.
            var serviceMap = app.InitializeRemoteRepositoryServices(
                    operationContext,
                    AppContext.ServerAccess);

            // Update our collection of remote services.
            var reinitializedServices = new List<GroundLinkRepositoryService>();
            foreach (var pair in serviceMap)
            {
                // Each pair maps the remote service's description to its connector proxy.
                reinitializedServices.Add(RegisterService(
                    app,
                    info.ConnectionSettings,
                    pair.Key,
                    pair.Value));
            }

            // Runs after every service of the application is registered, so it sees the full list.
            RerouteServiceConfigurationEntries(info.ApplicationGuid, reinitializedServices);

            return reinitializedServices;
        }

        private GroundLinkRepositoryService RegisterService(
            CyviRel.GroundLink.GroundApplication remoteApp,
            CyviRel.GroundLink.CyviRelConnectionSettings connectionSettings,
            CyviRel.GroundLink.RemoteServiceInfo serviceInfo, 
            CyviRel.Extensibility.ExternalRepositories.IRepositoryConnectorService remoteService)
        {
            // Reuse is by ServiceInfo equality. Copying the held RemoteGuid into the incoming info
            // keeps that identifier stable across reconnects: a service first stamped g1 is
            // stamped g1 again when it comes back.
            GroundLinkRepositoryService service = remoteServices.Values.FirstOrDefault(s => s.ServiceInfo.Equals(serviceInfo));

            if (service != null)
            {
                serviceInfo.RemoteGuid = service.ServiceInfo.RemoteGuid;
            }
            else
            {
                // The fresh RemoteGuid is set on serviceInfo before the factory call, so the new
                // service is created with it; the map key is the service's own Guid.
                serviceInfo.RemoteGuid = Guid.NewGuid();
                service = ServiceFactory.Create(serviceInfo);
                remoteServices[service.Guid] = service;
            }

            // Reused or new, the service is marked available with the latest settings, info and
            // proxies.
            service.SetRemoteServiceAvailable(
                connectionSettings,
                serviceInfo,
                remoteService,
                remoteApp);

            return service;
        }

        private void ReinitializeService(GroundLinkRepositoryService service)
        {
            // After PrepareToStop, invalidation is skipped.
            if (isStopping)
                return;

            // Assume all repository connections for this service are invalid,
            // and need reinitialization.
            var operationContext = new CyviRel.ExternalConnectorHost.ApplicationHosting.OperationContext()
            {
                TransactionVault = PermanentVault
            };
            // Every repository connection id the service reports is invalidated through the
            // server's connector registry, so the connections are rebuilt on next use.
            foreach (var id in service.GetRepositoryConnectionIds(operationContext, false))
            {
                AppContext.ServerAccess.RepositoryConnectors
                    .InvalidateRepositoryConnection(
                        operationContext, 
                        service, 
                        id, 
                        true);
            }
        }

        private void LoadServicesFromCache()
        {
            // Get the cache synchronously, because we need it before continuing.
            var cachedServices = Cache.LoadServices(PermanentVault);
            // Cached services are loaded before the remoting server starts, so they are already in
            // remoteServices when the first application registers. An entry with an equal Guid
            // overwrites the earlier one.
            foreach (var cachedService in cachedServices)
            {
                var service = ServiceFactory.Create(cachedService);
                remoteServices[service.Guid] = service;
            }
        }

        private CyviRelAPI.NamedValues GetCurrentServiceConfigurationEntries()
        {
            // Configuration values in the connector domains namespace;
            // RerouteServiceConfigurationEntries and RestoreConflictedConfigurationEntries read
            // and write the same type and namespace.
            var t = CyviRelAPI.MFNamedValueType.MFConfigurationValue;
            var ns = CyviRel.VAF.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ConnectorDomains;
            return PermanentVault.NamedValueStorageOperations.GetNamedValues(t, ns);
        }

        private void RestoreConflictedConfigurationEntries(CyviRelAPI.NamedValues preExistingEntries, IEnumerable<GroundLinkRepositoryService> services)
        {
            // Collects snapshot values whose keys match a service's default domain definition key.
            // For example, if key K held V in the snapshot, V is written back under K even if
            // RerouteServiceConfigurationEntries removed K during the same pass.
            var conflicted = new CyviRelAPI.NamedValues();
            var restored = new List<string>();

            // For each reinit'd service, see if a configuration key was overridden.
            foreach (var service in services)
            {
                var key = service.GetDefaultDomainDefinitionKey();

                if (preExistingEntries.Contains(key))
                {
                    conflicted.set_Value(key, preExistingEntries.get_Value(key));
                    restored.Add(key);
                }
            }

            // Restore existing entries that were conflicted and overridden.
            var t = CyviRelAPI.MFNamedValueType.MFConfigurationValue;
            var ns = CyviRel.VAF.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ConnectorDomains;
            // Writes and logs only when at least one key matched, so an empty pass leaves storage
            // untouched.
            if (conflicted.Names.Count > 0)
            {
                PermanentVault.NamedValueStorageOperations.SetNamedValues(t, ns, conflicted);

                Logger?.Debug(
                    $"Restored the following local application configuration entries.\n" +
                    $"Type: {t}\n" +
                    $"Namespace: {ns}\n" +
                    $"Keys: " + string.Join("\n - ", restored));
            }
        }

        private void RerouteServiceConfigurationEntries(Guid applicationGuid, IEnumerable<GroundLinkRepositoryService> services)
        {
            // First, determine whether we're responsible for any registrations.
            // Don't stomp preexisting registrations.
            var keysToRemove = new CyviRelAPI.Strings();
            var t = CyviRelAPI.MFNamedValueType.MFConfigurationValue;
            var ns = CyviRel.VAF.Configuration.Domain.ConfigurationDomain.DefaultNamespaces.ConnectorDomains;
            // Read fresh here, separately from the caller's snapshot, so it reflects the current
            // state of storage.
            var preExistingEntries = PermanentVault.NamedValueStorageOperations.GetNamedValues(t, ns);

            foreach (var service in services)
            {
                // A service that brings its own domain definition takes it directly, and no local
                // entry is touched.
                if (service.ServiceInfo.DomainDefinition != null)
                {
                    service.SetDomainDefinition(service.ServiceInfo.DomainDefinition);

                    Logger?.Debug("Remote service configuration not registered locally. No removal required.\n" +
                        $"{service.AppInfo}\n" +
                        $"Service Name: {service.ServiceInfo.Name}\n" +
                        $"Service Guid: {service.ServiceInfo.Guid}\n" +
                        $"Service Remote Guid: {service.ServiceInfo.RemoteGuid}\n");
                }
                else
                {
                    // Otherwise a local entry under the service's default key supplies the
                    // definition and is queued for removal. A non-string value becomes null
                    // through the as cast.
                    var key = service.GetDefaultDomainDefinitionKey();
                    if (preExistingEntries.Contains(key))
                    {
                        keysToRemove.Add(-1, key);

                        var definition = preExistingEntries.get_Value(key) as string;
                        service.SetDomainDefinition(definition);

                        Logger?.Debug("Remote service configuration registration to be removed.\n" +
                            $"{service.AppInfo}\n" +
                            $"Service Name: {service.ServiceInfo.Name}\n" +
                            $"Service Guid: {service.ServiceInfo.Guid}\n" +
                            $"Service Remote Guid: {service.ServiceInfo.RemoteGuid}\n" +
                            $"Service Registration Key: {key}");
                    }
                }
            }

            // One batch removal, issued only when something was queued.
            if (keysToRemove.Count > 0)
            {
                PermanentVault.NamedValueStorageOperations.RemoveNamedValues(t, ns, keysToRemove);
            }
        }

        private void NotifyApplicationsServerStopping()
        {
            // One task per connected application, so the notifications run in parallel and a slow
            // application does not delay the others.
            var tasks = new List<Task>();
            foreach (var appRef in remoteApps.Values)
            {
                tasks.Add(System.Threading.Tasks.Task.Run(() =>
                {
                    // Each task uses its own appRef, because a foreach variable is fresh on every
                    // iteration.
                    GrpcRemoting.RemoteCallControl.Quick(() => appRef.Target.Disconnect());
                }));
            }
            try
            {
                // Waits for all notifications. Failures arrive bundled in an AggregateException,
                // which the catch below absorbs.
                System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException)
            {
                // An application that cannot be told (its link is gone, or the call timed out)
                // does not hold up the stop.
            }
        }

        public virtual void DisconnectServices(
            params CyviRel.GroundLink.RemoteApplicationInfo[] appInfo)
        {
            // A null or empty argument selects every service. Because of params, a call with no
            // arguments passes an empty array.
            foreach (var service in remoteServices.Values)
            {
                if (appInfo == null ||
                    appInfo.Length == 0 ||
                    appInfo.Contains(service.AppInfo))
                {
                    // Marked unavailable synchronously. Connection invalidation then runs in the
                    // background, and a failure is only logged by the continuation, never thrown
                    // to the caller.
                    service.SetRemoteServiceUnavailable();

                    System.Threading.Tasks.Task.Run(() => ReinitializeService(service))
                        .ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                            {
                                Logger.Error(
                                    string.Format(Strings.GroundLink_ReinitServiceFailed, service.ServiceInfo.RemoteGuid, t.Exception));
                            }
                        });
                }
            }
        }

        private void OnDisconnected(object sender, GrpcRemoting.GrpcConnectionEventArgs eventArgs)
        {
            try
            {
                // The dropped connection's Id is matched against each application's RemotingId.
                var appInfo = remoteApps.Keys.FirstOrDefault(a => a.RemotingId == eventArgs.Connection.Id);
                if (appInfo != null)
                {
                    // Services are made unavailable before the application leaves remoteApps.
                    DisconnectServices(appInfo);

                    remoteApps.TryRemove(appInfo, out var _);

                    Logger?.Info(Strings.GroundLink_RemoteAppDisconnected + $"\n{appInfo}");
                }
                else
                {
                    Logger?.Debug(string.Format(Strings.GroundLink_UnknownAppDisconnected, eventArgs.Connection.Id));
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed so the event does not throw back into the
                // remoting server.
                Logger?.Error(null, e);
            }
        }

        private void ScheduleNextKeepAlive()
        {
            // Seconds are converted to milliseconds; for example, 30 seconds gives 30000.
            int interval = this.CloudAgentService.KeepAliveIntervalSeconds * 1000;

            keepAliveControl.Schedule(KeepAlive, interval);
        }

        private void ResetKeepAliveTimer()
        {
            // The loop is enabled only while the remoting server runs; otherwise it is switched
            // off.
            if (RemotingServer.IsRunning)
            {
                keepAliveControl.Enable();
                ScheduleNextKeepAlive();
            }
            else
            {
                keepAliveControl.Disable();
            }
        }

        private void DisableKeepAliveTimer()
        {
            keepAliveControl.Disable();
        }

        private void KeepAlive()
        {
            // This function should keep the server running indefinitely (or not).

            try
            {
                // A failed vault check ends the process with exit code 0 after logging.
                PermanentVault.TestConnectionToVault();
            }
            catch (Exception e)
            {
                Logger.Error(Strings.GroundLink_MFServerDown, e);
                Environment.Exit(0);
            }

            // Send a ping to the remote and ensure that we log any failure.
            foreach (var kvp in remoteApps)
            {
                // Each ping runs on its own task, so a slow application delays neither the others
                // nor the next scheduling.
                System.Threading.Tasks.Task.Run(() => PingApp(kvp.Key, kvp.Value.Target));
            }

            // Perpetuate the keep-alive loop.
            ScheduleNextKeepAlive();
        }

        private void PingApp(CyviRel.GroundLink.RemoteApplicationInfo appInfo, CyviRel.GroundLink.GroundApplication app)
        {
            try
            {
                GrpcRemoting.RemoteCallControl.Quick(() => app.Ping());
            }
            catch (TimeoutException te)
            {
                // On a timeout, the connection is looked up; if it is already gone there is
                // nothing to close.
                var connection = RemotingServer.GetActiveConnection(appInfo.RemotingId);

                if (connection == null)
                {
                    return;
                }

                // Closes only if nothing has arrived for longer than one keep-alive interval. With
                // a 30-second interval, a last message 45 seconds ago closes the connection, while
                // 10 seconds ago only logs.
                if ((DateTime.Now - connection.LastMessageReceived).TotalSeconds > this.CloudAgentService.KeepAliveIntervalSeconds)
                {
                    connection.Close(te);
                }
                else
                {
                    Logger?.Debug(Strings.GroundLink_PingTimedOutStillHealthy, te);
                }
            }
        }

        private void PurgeDeadApplications()
        {
            // Snapshotted with ToArray before removal. Only applications are purged; their
            // services stay in remoteServices.
            var toPurge = remoteApps.Keys
                .Where(a => !RemotingServer.ConnectionActive(a.RemotingId))
                .ToArray();

            foreach (var appInfo in toPurge)
            {
                remoteApps.TryRemove(appInfo, out var _);

                Logger.Warn(Strings.GroundLink_ZombieAppPurged + $"\n{appInfo}");
            }
        }

        /// <summary>
        /// Occurs when repository connections may need to be refreshed.
        /// </summary>
        /// <param name="delaySeconds">Delay of reinitialization. Some repository
        /// connectors disconnect clients immediately. More gradual reconnections
        /// means that requests don't time out as frequently.</param>
        private void ScheduleReinitialization(int? delaySeconds = null)
        {
            // Null uses the configured delay, while ForgetService and ZombifyService pass 0. For
            // example, 5 seconds gives a 5000 ms delay.
            var actualDelaySeconds = delaySeconds ?? CloudAgentService.ReinitializationDelaySeconds;
            reinitializationDebouncer.Schedule(() =>
            {
                this.AppContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(null);
            }, actualDelaySeconds * 1000);
        }

        private void OnSettingsChanged()
        {
            // The keep-alive loop is off while settings are applied, then ResetKeepAliveTimer
            // turns it back on only if the server ends up running.
            SafeLock.Lock(stateLock, 25 * 1000, () =>
            {
                DisableKeepAliveTimer();

                var safeSettings = this.CloudAgentService.GetSettings();

                if (RemotingServer.IsRunning)
                {
                    // The server is stopped if it may no longer run or if its current settings do
                    // not match the new ones. Otherwise the new settings are applied in place.
                    if (!this.CloudAgentService.CanRun ||
                        !RemotingServer.RunningWithSettings(safeSettings))
                    {
                        // No one should be connected.
                        this.DisconnectServices();

                        // Notify applications that service is stopping.
                        NotifyApplicationsServerStopping();

                        RemotingServer.Stop();
                    }
                    else
                    {
                        RemotingServer.UpdateSafeSettings(safeSettings);
                    }
                }

                // Covers both a first start and a restart after the stop above, with the new
                // settings.
                if (this.CloudAgentService.CanRun &&
                    !RemotingServer.IsRunning)
                {
                    RemotingServer.Start(safeSettings);
                }

                ResetKeepAliveTimer();
            });
        }

        #region CyviRel

        // Called on startup.
        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // AppContext is assigned first because PermanentVault and every vault call below read
            // through it.
            SafeLock.Lock(stateLock, 0, () =>
            {
                AppContext = applicationContext;
                licenseStatus = operationContext.TransactionVault.GetServerLicenseStatus();

                Logger.Headers.Add(Strings.GroundLink_LogHeader_CloudAgent);
                Logger.Headers.Add(GroundLinkLogger.VaultHeader(PermanentVault));

                // Cached services are loaded before the remoting server starts.
                LoadServicesFromCache();

                this.CloudAgentService.Initialize(PermanentVault, Logger);
                // Later settings changes are handled by OnSettingsChanged under stateLock.
                this.CloudAgentService.SettingsChanged += (s, e) => OnSettingsChanged();
                Logger.LogDebugMessages = this.CloudAgentService.Debug;

                // ServerAccess must implement the remoting provider interface; otherwise
                // grpcProvider is null and the next call throws.
                var grpcProvider = applicationContext.ServerAccess as GrpcRemoting.IMFServerRemotingServiceProvider;
                RemotingServer.Initialize(this, grpcProvider.GetRemotingService(), Logger);

                // Subscribed before the server starts, so the first dropped connection is already
                // handled.
                RemotingServer.Disconnected += OnDisconnected;

                if (this.CloudAgentService.CanRun)
                {
                    RemotingServer.Start(this.CloudAgentService.GetSettings());
                }

                ResetKeepAliveTimer();
            });
        }

        // Called after configuration reloaded.
        public override void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            SafeLock.Lock(stateLock, 0, () =>
            {
                // Every service is marked unavailable, dead applications are purged, and the
                // connected ones are rebuilt. Services whose application is not connected stay
                // unavailable.
                DisableKeepAliveTimer();

                AppContext = applicationContext;

                this.CloudAgentService.Reinitialize(PermanentVault);
                Logger.LogDebugMessages = this.CloudAgentService.Debug;

                foreach (var service in remoteServices.Values)
                {
                    service.SetRemoteServiceUnavailable();
                }

                PurgeDeadApplications();
                ReinitializeRemoteApplications();

                ResetKeepAliveTimer();
            });
        }

        // Called on shutdown.
        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // Only the agent service is shut down here; the remoting server is stopped in
            // PrepareToStop.
            this.CloudAgentService.Uninitialize();
        }

        // Called when the server is going to stop
        public override void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            SafeLock.Lock(stateLock, 0, () => {

                // The flag is set first, so the invalidation tasks started by DisconnectServices
                // return immediately. Applications are then told to disconnect before the server
                // stops.
                isStopping = true;

                DisableKeepAliveTimer();

                DisconnectServices();

                NotifyApplicationsServerStopping();

                RemotingServer?.Stop();
            });
        }

        /// <summary>
        /// Gets the services exposed by this connector.
        /// </summary>
        public override IEnumerable<IService> Services => new IService[]
            {
                this.CloudAgentService
            }.Concat(GetKnownServices());
        #endregion

        #region API
        public virtual Dictionary<CyviRel.GroundLink.RemoteApplicationInfo, CyviRel.GroundLink.GroundApplication> GetRemoteApps()
        {
            // Clone all info.
            var results = new Dictionary<CyviRel.GroundLink.RemoteApplicationInfo, CyviRel.GroundLink.GroundApplication>();
            foreach (var kvp in remoteApps)
            {
                // Keys are cloned so callers cannot change the objects that serve as dictionary
                // keys; the proxies themselves are shared.
                results.Add(kvp.Key.Clone(), kvp.Value.Target);
            }

            return results;
        }

        public virtual IEnumerable<GroundLinkRepositoryService> GetKnownServices()
        {
            // Returns an array snapshot, so callers may enumerate it while the map changes.
            return remoteServices.Values.ToArray();
        }

        public virtual bool IsRunning()
        {
            return RemotingServer.IsRunning;
        }

        public bool CanServiceBeForgotten(Guid remoteServiceGuid)
        {
            // Scans by ServiceInfo.RemoteGuid; an unknown guid gives null, and so false.
            var service = GetKnownServices().FirstOrDefault(s => s.ServiceInfo.RemoteGuid == remoteServiceGuid);
            return CanServiceBeForgotten(service);
        }

        private bool CanServiceBeForgotten(GroundLinkRepositoryService service)
        {
            // A service can be forgotten only when it is known and not connected.
            return service != null && !service.IsConnected;
        }

        public void ForgetService(Guid remoteServiceGuid)
        {
            // Looks the service up by the map key, which is service.Guid.
            remoteServices.TryGetValue(remoteServiceGuid, out var serviceToForget);
            if (serviceToForget == null)
            {
                return;
            }

            if (CanServiceBeForgotten(serviceToForget))
            {
                // The cache entry is removed now. Removal from remoteServices waits until
                // ReinitializeRemoteApplications drains the queue; until then, status queries hide
                // the service.
                Cache.ForgetServices(PermanentVault, serviceToForget);
                lock (servicesToForget) servicesToForget.Add(serviceToForget);

                ScheduleReinitialization(0 /* delay seconds */);
            }
            else
            {
                throw new Exception(ErrorStrings.GroundLink_CannotForgetConnectedApp);
            }
        }

        public IEnumerable<RemoteServiceStatusInfo> GetStatusInfoForRemoteServices(Guid? remoteVaultGuid = null)
        {
            // This is a lazy iterator, so the filter and the forgotten check run only when the
            // caller enumerates.
            foreach (var service in GetKnownServices())
            {
                if (remoteVaultGuid != null &&
                    service.ServiceInfo.VaultGuid != remoteVaultGuid)
                {
                    continue;
                }

                bool forgotten;
                // Each check takes the list lock briefly, so ForgetService is not blocked for the
                // whole enumeration.
                lock (servicesToForget) forgotten = servicesToForget.Contains(service);
                if (!forgotten)
                {
                    yield return GetStatusInfoForRemoteService(service);
                }
            }
        }

        private RemoteServiceStatusInfo GetStatusInfoForRemoteService(GroundLinkRepositoryService service)
        {
            // Copies the current state; ConnectionCount enumerates the service's connections at
            // this moment.
            return new RemoteServiceStatusInfo()
            {
                ApplicationName = service.ServiceInfo.ApplicationName,
                Version = service.ServiceInfo.Version,
                Publisher = service.ServiceInfo.Publisher,
                Description = service.ServiceInfo.Description,

                Name = service.Name,
                Guid = service.ServiceInfo.Guid,
                RemoteGuid = service.ServiceInfo.RemoteGuid,

                VaultGuid = service.ServiceInfo.VaultGuid,
                VaultName = service.ServiceInfo.VaultName,
                IsConnected = service.IsConnected,
                ConnectionCount = service.Connections.Count(),
                IsForgettable = CanServiceBeForgotten(service),
                DomainDefinition = service.RemoteDomainDefinition
            };
        }

        public IEnumerable<CyviRel.GroundLink.RemoteVaultInfo> GetRemoteVaults()
        {
            // Forgotten services are excluded, and Distinct relies on RemoteVaultInfo equality to
            // merge services that share a vault.
            return GetStatusInfoForRemoteServices().Select(s => s.GetVaultInfo()).Distinct();
        }

        public virtual bool IsServerListening() => RemotingServer.IsRunning;

        public System.Exception GetLastServerError() => RemotingServer.LastError;

        public bool DebugMode => this.CloudAgentService.Debug;

        public void ZombifyService(Guid remoteServiceGuid)
        {
            // The application is dropped from remoteApps while its remoting connection stays open.
            // Keep-alive pings, PurgeDeadApplications and ReinitializeRemoteApplications then skip
            // it until it registers again.
            if (!remoteServices.TryGetValue(remoteServiceGuid, out var service))
            {
                throw new Exception("Unknown service.");
            }

            // We sort of make a new service here... no attempt to reuse the service structure.
            if (remoteApps.TryRemove(service.AppInfo, out var _))
            {
                ScheduleReinitialization(0);
            }
            else
            {
                throw new Exception("Application is not connected.");
            }
        }

        public void KillServiceConnection(Guid remoteServiceGuid)
        {
            if (!remoteServices.TryGetValue(remoteServiceGuid, out var service))
            {
                throw new Exception("Unknown service.");
            }

            // The service's application must still be registered and must have a RemotingId for
            // its connection to be closed.
            var info = remoteApps.Keys.FirstOrDefault(i => i.Equals(service.AppInfo));
            if (info != null)
            {
                if (string.IsNullOrEmpty(info.RemotingId))
                {
                    throw new Exception("Application does not have a remoting id.");
                }

                RemotingServer.CloseConnection(info.RemotingId);
            }
            else
            {
                throw new Exception("Application is not connected.");
            }
        }

        /// <summary>
        /// The owning application is told to disconnect on a background task while up to 100 test
        /// messages built with the argument 4 * 1024 are sent on its connection. Sending stops at
        /// the first failure.
        /// </summary>
        public void FloodServiceConnection(Guid remoteServiceGuid)
        {
            if (!remoteServices.TryGetValue(remoteServiceGuid, out var service))
            {
                throw new Exception("Unknown service.");
            }

            var info = remoteApps.Keys.FirstOrDefault(i => i.Equals(service.AppInfo));
            if (info == null)
            {
                throw new Exception("Application is not connected.");
            }

            var connection = RemotingServer.GetActiveConnection(info.RemotingId);
            if (connection == null)
            {
                throw new Exception("Application's connection not found.");
            }

            var testMessage = GroundLinkMessage.CreateTestMessage(4 * 1024);

            Task.Run(() =>
            {
                remoteApps[info].Target.Disconnect();
            });

            // Send until it breaks.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    connection.SendMessage(testMessage);
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Fixed identifier, parsed once when the type is first used.
        /// </summary>
        public static Guid AppGuid { get; private set; } = Guid.Parse("{225CC467-C7E3-4DD1-B06B-B62F84048C8B}");
        #endregion
    }
}
