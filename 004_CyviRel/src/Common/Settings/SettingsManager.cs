using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace CyviRel.Common.Settings
{
	/// <summary>
	/// Settings cached as one JSON object per group, read by dotted paths.
	/// </summary>
	public class SettingsManager<TGroup>
	{
		private readonly Dictionary<TGroup, SettingsNode> cache = new Dictionary<TGroup, SettingsNode>();

		/// <summary>
		/// Replaces the group's cached settings with the JSON object given.
		/// </summary>
		protected void SetSettingsIntoCache(TGroup group, string json)
		{
			cache[group] = new SettingsNode(JObject.Parse(json));
		}

		/// <summary>
		/// The node at a dotted path of the group's settings, for example "MFServer.PDFConverter";
		/// null when the group is not cached or the path leads to no object.
		/// </summary>
		public ImmutableNode GetNode(TGroup group, string path)
		{
			SettingsNode node;
			if (!cache.TryGetValue(group, out node))
				return null;

			foreach (string name in path.Split('.'))
			{
				node = node.GetNode(name) as SettingsNode;
				if (null == node)
					return null;
			}
			return node;
		}
	}
}
