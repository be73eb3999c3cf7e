namespace CyviRel.VaultSettingsManager
{
	/// <summary>
	/// The licensed product features. The server passes them as long ids to
	/// SetLicenseForProductFeature; no code names a feature, so the enum names none.
	/// </summary>
	public enum ProductFeature
	{
	}
}
