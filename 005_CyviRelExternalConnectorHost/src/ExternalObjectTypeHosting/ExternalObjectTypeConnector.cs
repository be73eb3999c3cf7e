/*
 * Keeps one connection per connection string, opened through a wrapped external object type
 * service and reused on later requests. GetExternalConnection opens and stores a connection on
 * first use. InvalidateConnections disposes and drops every cached connection. RemoveConnection
 * takes one connection out of the cache by reference. Dispose clears the cache before releasing
 * the service handle.
 */
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalObjectTypeServices;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ExternalConnectorHost.ExternalObjectTypeHosting
{
    public class ExternalObjectTypeConnector
    {
        public IApplicationContext ApplicationContext { get; private set; }
        public RemoteRef<IExternalObjectTypeService> ServiceHandle { get; private set; }
        public IExternalObjectTypeService Service
        {
            get
            {
                return this.ServiceHandle.Target;
            }
        }
        private Dictionary<string, ExternalObjectTypeConnection> connections;
        public ExternalObjectTypeConnector(IApplicationContext applicationContext, IExternalObjectTypeService eotService)
        {
            this.ApplicationContext = applicationContext;
            this.ServiceHandle = eotService.Wrap();
            this.connections = new Dictionary<string, ExternalObjectTypeConnection>();
        }
        public void InvalidateConnections()
        {
            foreach (var c in this.connections)
            {
                c.Value.Dispose();
            }
            // Clearing happens after the loop, because removing entries while enumerating the
            // dictionary would throw.
            this.connections.Clear();
        }

        public void Dispose()
        {
            InvalidateConnections();
            // Connections are disposed before the handle is released, since they were opened
            // through this service.
            ServiceHandle.Release();

        }
        public ExternalObjectTypeConnection GetExternalConnection(IOperationContext operationContext, string connectionString)
        {
            // Keys use the default case-sensitive string comparer, so strings that differ only in
            // case open separate connections.
            if (connections.ContainsKey(connectionString))
            {
                return connections[connectionString];
            }
            else
            {
                var connection = new ExternalObjectTypeConnection(this, Service.OpenConnection(operationContext, connectionString));
                connections.Add(connectionString, connection);
                return connection;
            }
        }
        internal void RemoveConnection(ExternalObjectTypeConnection connection)
        {
            // The cast to object forces a reference comparison. When nothing matches,
            // FirstOrDefault yields a default pair whose Key is null, which the next check treats
            // as not found.
            var toRemove = connections.FirstOrDefault(c => (object)c.Value == (object)connection);
            if (string.IsNullOrWhiteSpace(toRemove.Key))
            {
                return;
            }
            else
            {
                connections.Remove(toRemove.Key);
            }
        }
    }
}
