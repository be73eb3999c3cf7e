// Stand-in for the configuration framework's well-known named-value namespaces of the configuration
// domains.
namespace CyviRel.VAF.Configuration.Domain
{
	public partial class ConfigurationDomain
	{
		/// <summary>
		/// The namespaces of the vault's named-value storage that hold configuration domain data.
		/// </summary>
		public static class DefaultNamespaces
		{
			/// <summary>The domain definitions of the repository connectors, by the key of each service.</summary>
			public const string ConnectorDomains = "CyviRel.Configuration.ConnectorDomains";
		}
	}
}
