/*
 * Picks, for each data member, which IJsonValueMapper type to hand the mapping to, by looking at
 * JsonValueMapperAttribute on the member and then on the member's underlying type. CanMap reports
 * whether such a type was found. CreateMapping builds that mapper with its parameterless
 * constructor, gives it the stored vault if it is vault-dependent, and forwards the call to it.
 */
using CyviRel.VAF.Configuration.JsonMapping;
using System;

namespace CyviRel.VaultSettingsManager
{
	public class JsonValueMapperProxy : IJsonValueMapper
	{
		/// <summary>
		/// The underlying vault connection.
		/// </summary>
		public CyviRelAPI.Vault Vault { get; private set; }

		public JsonValueMapperProxy(CyviRelAPI.Vault vault)
		{
			if (ReferenceEquals(vault, null))
				throw new ArgumentNullException(nameof(vault));

			this.Vault = vault;
		}

		public bool CanMap(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			return FindTargetMapperType(dm, mapAttr) != null;
		}
		public JsonValueMapping CreateMapping(DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping)
		{
			// FindTargetMapperType returns null when no attribute matches, so this call presumes
			// CanMap returned true for the same member and attribute.
			var mapper = (IJsonValueMapper)Activator.CreateInstance(FindTargetMapperType(dm, mapAttr));
			if (mapper is IVaultDependentJsonValueMapper)
				((IVaultDependentJsonValueMapper)mapper).Vault = Vault;
			return mapper.CreateMapping(dm, mapAttr, mapping);
		}

		/// <summary>
		/// Attempts to find a target mapper type in the target member or underlying type,
		/// null otherwise.
		/// </summary>
		public Type FindTargetMapperType(DataMemberInfo dm, JsonMappingAttribute mapAttr)
		{
			foreach (JsonValueMapperAttribute attr in dm.GetAttributes<JsonValueMapperAttribute>())
			{
				// An attribute with no Target matches every mapping, and the first match wins, so
				// member attributes take precedence over type attributes.
				if (attr.Target == null || attr.Target == mapAttr.Target)
					return attr.Mapper;
			}

			// Passing false skips attributes inherited from base classes.
			JsonValueMapperAttribute[] attrs = (JsonValueMapperAttribute[])dm.UnderlyingType.GetCustomAttributes(typeof(JsonValueMapperAttribute), false);
			if (attrs != null)
			{
				foreach (JsonValueMapperAttribute attr in attrs)
				{
					if (attr.Target == null || attr.Target == mapAttr.Target)
						return attr.Mapper;
				}
			}

			return null;
		}
	}
}
