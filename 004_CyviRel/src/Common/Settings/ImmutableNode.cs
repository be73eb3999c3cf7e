namespace CyviRel.Common.Settings
{
	/// <summary>
	/// A node of settings that callers only read. SettingsNode is the node of JSON settings.
	/// </summary>
	public abstract class ImmutableNode
	{
	}
}
