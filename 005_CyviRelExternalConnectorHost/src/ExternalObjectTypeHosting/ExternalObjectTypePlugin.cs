/*
 * Holds one external object type service through a RemoteRef handle, together with the application
 * context it came from, and opens connections on that service.
 */
using CyviRel.Extensibility.ExternalObjectTypes;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain;
using CyviRel.Extensibility;

using CyviRelAPI;

namespace CyviRel.ExternalConnectorHost.ExternalObjectTypeHosting
{
    public class ExternalObjectTypePlugin
    {
        public IApplicationContext ApplicationContext { get; }
        public IExternalObjectTypeService Service => this.ServiceHandle.Target;
        public RemoteRef<IExternalObjectTypeService> ServiceHandle { get; }

        public ExternalObjectTypePlugin(IApplicationContext applicationContext, IExternalObjectTypeService eotService)
        {
            this.ApplicationContext = applicationContext;
            this.ServiceHandle = RemoteRef.Wrap(eotService);
        }

        /// <summary>
        /// Releases the service handle. The class does not implement IDisposable, so owners such as
        /// ExternalObjectTypeHost call this explicitly.
        /// </summary>
        public void Dispose()
        {
            this.ServiceHandle.Release();
        }

        /// <summary>
        /// Each call opens a fresh connection on the service and wraps it without a connector, so
        /// closing it deregisters nothing.
        /// </summary>
        public ExternalObjectTypeConnection GetExternalConnection(IOperationContext operationContext, string connectionString)
        {
            return new ExternalObjectTypeConnection(Service.OpenConnection(operationContext, connectionString));
        }
    }
}
