using CyviRelAPI;

namespace CyviRel.VaultSettingsManager.JsonTargets
{
	/// <summary>
	/// The vault's client settings: the value "client" under "CyviRel.Settings", where the client
	/// side's settings manager finds its group.
	/// </summary>
	/// <remarks>
	/// The settings schema types whose [JsonMapping("ClientJson", ...)] members would map into it
	/// are not part of this build, so the source type is object, which maps nothing.
	/// </remarks>
	public class ClientJson : JsonTarget<object>
	{
		public ClientJson(Vault vault)
			: base(vault)
		{
		}

		public override string Name
		{
			get { return "ClientJson"; }
		}

		public override string Key
		{
			get { return "client"; }
		}
	}
}
