using System;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting
{
	/// <summary>
	/// The context of an operation that the connector host starts itself, in a vault it holds.
	/// </summary>
	[Serializable]
	public class OperationContext : IOperationContext
	{
		/// <summary>
		/// The vault the operation runs in.
		/// </summary>
		public CyviRelAPI.Vault TransactionVault { get; set; }
	}
}
