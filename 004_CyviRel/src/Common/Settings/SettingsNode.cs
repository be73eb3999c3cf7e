using Newtonsoft.Json.Linq;

namespace CyviRel.Common.Settings
{
	/// <summary>
	/// A JSON object of settings, read by the names of its members.
	/// </summary>
	public class SettingsNode : ImmutableNode
	{
		private readonly JObject node;

		public SettingsNode(JObject node)
		{
			this.node = node;
		}

		/// <summary>
		/// The child object of that name, or null when there is none or it is not an object.
		/// </summary>
		public ImmutableNode GetNode(string name)
		{
			JObject child = node[name] as JObject;
			return null == child ? null : new SettingsNode(child);
		}

		/// <summary>
		/// True when the member exists and is not JSON null.
		/// </summary>
		public bool HasValue(string name)
		{
			JToken value = node[name];
			return null != value && value.Type != JTokenType.Null;
		}

		/// <summary>
		/// The member converted to T, or defaultValue when it has no value.
		/// </summary>
		public T GetValue<T>(string name, T defaultValue)
		{
			if (!HasValue(name))
				return defaultValue;
			return node[name].ToObject<T>();
		}
	}
}
