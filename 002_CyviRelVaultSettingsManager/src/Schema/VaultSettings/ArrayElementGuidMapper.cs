using CyviRel.VAF.Configuration.JsonMapping;
using Newtonsoft.Json.Linq;
using System;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings
{
	/// <summary>
	/// The mapper of an array element's GUID property, the GUID that tells the elements of a list
	/// apart when two versions of the settings are compared. The value goes unchanged both ways;
	/// JsonTarget.GenerateMissingArrayElementGuids finds the members mapped by this mapper and gives
	/// each element without a GUID a new one.
	/// </summary>
	public class ArrayElementGuidMapper : IJsonValueMapper, IJsonValueConverter
	{
		public bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			return dm.UnderlyingType == typeof(string) || dm.UnderlyingType == typeof(Guid);
		}

		public JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping)
		{
			mapping.Converter = this;
			return mapping;
		}

		public JToken ToTarget(JToken value)
		{
			return value;
		}

		public JToken ToSource(JToken value)
		{
			return value;
		}
	}
}
