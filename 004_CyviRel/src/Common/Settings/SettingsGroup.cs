namespace CyviRel.Common.Settings
{
	/// <summary>
	/// The groups of settings a vault holds: the server's and the clients'.
	/// </summary>
	public enum SettingsGroup
	{
		Server,
		Client
	}
}
