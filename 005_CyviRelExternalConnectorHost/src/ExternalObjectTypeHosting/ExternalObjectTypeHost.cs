/*
 * Hosts the external object type services of the loaded applications and opens connections to them
 * on request. Start rebuilds a list of service guid, instance name and plugin entries from the
 * factory services that implement IExternalObjectTypeService. OpenExternalConnection splits the
 * connection string into service guid, instance and remainder, selects one plugin through
 * GetPlugin and opens the connection under an operation context bound to the server vault. Stop
 * cancels the shared token and deletes the stored connector domain definitions, while
 * InvalidateConnections and a repeated Start release the plugins.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.ApplicationServiceHosts;
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.ExternalObjectTypes.Consumer;
using CyviRel.Extensibility.Common.ServerCapabilities;
using EOTC = CyviRel.Extensibility.ExternalObjectTypes.Consumer;
using CyviRel.GroundLink.ExternalObjects;

using CyviRelAPI;

namespace CyviRel.ExternalConnectorHost.ExternalObjectTypeHosting
{
    public sealed class ExternalObjectTypeHost : MarshalByRefObject, IServiceHost, IDisposable
    {
        public IServerVaultDataAccess ServerVaultDataAccess => ApplicationHost.ServerVaultDataAccess;
        public ApplicationHost ApplicationHost { get; private set; }

        /// <summary>
        /// Each entry pairs a service guid and an instance name with its plugin. GetPlugin matches
        /// on both, and every entry added by Start has an empty instance.
        /// </summary>
        private List<Tuple<Guid, string, ExternalObjectTypePlugin>> plugins = new List<Tuple<Guid, string, ExternalObjectTypePlugin>>();
        /// <summary>
        /// Reads stop directly, so this property, PrepareToStop and Stop need Start to have run
        /// first; before that, stop is null.
        /// </summary>
        internal System.Threading.CancellationToken StopToken => this.stop.Token;
        private System.Threading.CancellationTokenSource stop = null;

        public ExternalObjectTypeHost(ApplicationHost applicationHost)
        {
            this.ApplicationHost = applicationHost;
        }

        public void Start(Vault adminVault, INativeConverter nativeConverter, IRemoteDomainMap domainMap, IEnumerable<Tuple<VaultApplicationInfo, RemoteRef<Extensibility.Applications.IService>>> factoryServices)
        {
            // Start may run again; the earlier cancellation source is disposed and replaced, and
            // the plugins of the earlier start are released, so each guid is registered once.
            if(this.stop != null)
            {
                this.stop.Dispose();
            }
            this.stop = new CancellationTokenSource();
            foreach (var m in plugins)
            {
                m.Item3.Dispose();
            }
            plugins.Clear();
        
            foreach (var item in factoryServices)
            {
                // Services that do not implement IExternalObjectTypeService are skipped, so the
                // list may hold fewer entries than factoryServices.
                var eotService = item.Item2.Target as IExternalObjectTypeService;
                if (eotService != null)
                {
                    string instance = "";
                    plugins.Add(
                        new Tuple<Guid, string, ExternalObjectTypePlugin>(
                            eotService.Guid, instance,
                            new ExternalObjectTypePlugin(item.Item1, eotService)
                        )
                    );
                }
            }
        }

        public ExternalObjectTypeConnection OpenExternalConnection(Guid guid, string connectionString)
        {
            string servGuid, instance, connStr;
            ConnectionStringHelper.Split(connectionString, out servGuid, out instance, out connStr);

            var plugin = GetPlugin(servGuid, instance);

            // The operation context uses the host's server vault as transaction vault, not the
            // admin vault passed to Start.
            IOperationContext oc = new OperationContext
            {
                TransactionVault = this.ApplicationHost.ServerVaultDataAccess.Vault
            };

            return plugin.GetExternalConnection(oc, connStr);
        }

        private ExternalObjectTypePlugin GetPlugin(string appGuid, string instance)
        {
            // The guid text is parsed inside the predicate, once per plugin. With an empty list
            // nothing is parsed, so a malformed guid then produces the not-available error instead
            // of a FormatException.
            var allPlugins = this.plugins.FindAll(c => { return c.Item1 == Guid.Parse(appGuid); });
            Tuple<Guid, string, ExternalObjectTypePlugin> service = null;
            // Worked cases: instance "" with one match returns it, and "" with two matches throws
            // the multiple-plugins error. "x" with matches but none named exactly "x" throws the
            // instance error, while "x" with no matches falls to the else branch and reports the
            // plugin as not available.
            if (!string.IsNullOrWhiteSpace(instance) && allPlugins.Count > 0)
            {
                // handle instances
                service = allPlugins.Find(c => { return c.Item2 == instance; });
                if(service == null)
                {
                    throw new Exception(
                        "The requested plugin (" + appGuid + ") instance (" + instance + ") is not available.");
                }
            }
            else
            {
                if (allPlugins.Count < 1)
                {
                    throw new Exception("The requested plugin (" + appGuid + ") is not available.");
                }

                if (allPlugins.Count > 1)
                {
                    throw new Exception("Multiple plugins available, instance must be specified in connectionstring.");
                }
                service = allPlugins[0];
            }

            return service.Item3;
        }

        public void PrepareToStop()
        {
            stop.Cancel();
        }

        public void Stop(Vault permanentVault)
        {
            // Cancels the token before the configuration values are removed; the plugins are not
            // released here.
            stop.Cancel();
            // remove all existing domain definitions
            var connectorDomainsNamespace = "CyviRel.Configuration.ConnectorDomains";
            // Reads every named value under the connector domains namespace and removes all of its
            // names, leaving that namespace empty.
            var oldDomains = permanentVault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, connectorDomainsNamespace);
            permanentVault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFConfigurationValue, connectorDomainsNamespace, oldDomains.Names);
        }

        public void InvalidateConnections(IOperationContext operationContext, IExternalObjectTypeService serviceCbn, IApplicationContext applicationContextCbn, Guid applicationGuid, bool recreate)
        {
            // With recreate true nothing happens. With false, all plugins are released and
            // forgotten, so later OpenExternalConnection calls fail until Start runs again.
            if (recreate == false)
            {
                // Drop connections
                foreach (var m in plugins)
                {
                    m.Item3.Dispose();
                }
                plugins.Clear();
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes only the cancellation source, since Start and InvalidateConnections release the
        /// plugins; calls after the first do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    stop?.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

    }
}
