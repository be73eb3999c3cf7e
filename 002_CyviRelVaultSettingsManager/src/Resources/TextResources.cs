using System.Resources;

namespace CyviRel.VaultSettingsManager.Resources
{
	/// <summary>
	/// The part's texts, from TextResources.resx.
	/// </summary>
	public class TextResources
	{
		private static ResourceManager resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				if (resourceManager == null)
					resourceManager = new ResourceManager("CyviRel.VaultSettingsManager.Resources.TextResources", typeof(TextResources).Assembly);
				return resourceManager;
			}
		}

		/// <summary>
		/// The user who made a request has no login account.
		/// </summary>
		public static string Error_LoginAccountMissing
		{
			get { return ResourceManager.GetString("Error_LoginAccountMissing"); }
		}
	}
}
