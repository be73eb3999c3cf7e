using Microsoft.Win32;

namespace CyviRel.Common
{
	/// <summary>
	/// Reads values from the registry, in the view that the caller names.
	/// </summary>
	internal static class RegistryHelper
	{
		public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

		/// <summary>
		/// The registry view to read.
		/// </summary>
		public enum enumRegistryAccessFlags
		{
			Reg32 = RegistryView.Registry32
		}

		/// <summary>
		/// The named value of the key, or null when the key or the value does not exist.
		/// </summary>
		public static RegValue ReadRegValue(RegistryHive hive, enumRegistryAccessFlags flags, string key, string name)
		{
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, (RegistryView)flags))
			using (RegistryKey subKey = baseKey.OpenSubKey(key))
			{
				object value = null == subKey ? null : subKey.GetValue(name);
				return null == value ? null : new RegValue(value);
			}
		}
	}
}
