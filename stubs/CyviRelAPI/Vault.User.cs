// Stand-in for the vault API's current user of a vault session.
namespace CyviRelAPI
{
	public partial class Vault
	{
		/// <summary>The ID of the user the vault is open as; the host sets it when it opens the vault.</summary>
		public int CurrentLoggedInUserID { get; set; }
	}
}
