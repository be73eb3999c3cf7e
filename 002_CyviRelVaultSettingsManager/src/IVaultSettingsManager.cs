using CyviRel.Common.Definitions;
using CyviRelAPI;
using System.Runtime.InteropServices;

namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// The vault settings manager as the vault server calls it: the "vault settings" admin
	/// requests, the settings JSON, the client settings, and the licence states of the product
	/// features.
	/// </summary>
	[Guid(ComGuids.UUID_STRING_IMFVaultSettingsManager)]
	[ComVisible(true)]
	public interface IVaultSettingsManager
	{
		/// <summary>
		/// Runs a request, a JSON array [ "&lt;domainPath&gt;", "&lt;domainCommand&gt;", args... ], for a user.
		/// </summary>
		string ExecuteExtensionMethod(Vault vault, long userId, string method, string input);

		string GetSettingsJson(Vault vault, long userId);

		string GetClientSettings(Vault vault, long userId);

		void SetLicenseForProductFeature(long productFeature, bool valid);
	}
}
