/*
 * A serializable capability set whose HostSupportsSomething reports the server feature flag
 * F1942_EOT.
 */
using CyviRel.Common;
using CyviRel.Extensibility.Common.ServerCapabilities;

namespace CyviRel.ExternalConnectorHost.ExternalObjectTypeHosting
{

    [System.Serializable]
    public class ExternalObjectTypeSupportedCapabilities : ExternalObjectTypeCapabilities
    {
        public override bool HostSupportsSomething => FlaggedFeatures.Server.F1942_EOT;
    }
}
