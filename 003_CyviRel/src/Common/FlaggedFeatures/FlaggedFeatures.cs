namespace CyviRel.Common
{
	/// <summary>
	/// Features that are switched on or off in this version, by the side that runs them.
	/// </summary>
	public static partial class FlaggedFeatures
	{
		/// <summary>
		/// Features of the server side. Each is a public static bool property, so a feature can
		/// also be found by its name (see the vault settings manager's FeatureAttribute).
		/// </summary>
		public static class Server
		{
			/// <summary>
			/// On: settings come from the vault's settings manager. Off: they are read from the
			/// registry. Settable, so that either path can be taken.
			/// </summary>
			public static bool SettingsManager { get; set; } = true;
		}
	}
}
