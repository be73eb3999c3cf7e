/*
 * Declares one node of the vault settings schema whose properties are edited through the
 * configuration editor attributes and serialized under DataContract rules. Each property also
 * carries a JsonMapping that names the IndexJson target, a path below $.Indices[*] and the
 * SetOnlyFirstElement list mode. Three of the five properties carry the ShowWhen condition held in
 * JsPathSmartSearch.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonMapping;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.AccessControlLists
{
	/// <summary>
	/// Node for Configuration/VaultSettings/Search/Indexing/IndexingOptions/AdditionalOptions/AccessControlLists
	/// </summary>
	[DataContract]
	public class AccessControlListsNode
	{
		/// <summary>
		/// Concatenates to .parent{.parent{.parent._children{...}}}. It climbs three parents from
		/// the property and checks whether a child there has key 'serviceType' with value
		/// 'SmartSearch' or the number 3, so both the string and the numeric form match. Placing
		/// this node at a different depth would change what the three parent steps reach.
		/// </summary>
		public const string JsPathSmartSearch = ".parent{" +
												".parent{" +
												".parent" +
												"._children{" +
												".key == 'serviceType' && " +
												"( .value == 'SmartSearch' || .value == 3 ) " +
												"}" +
												"}" +
												"}";

		/// <summary>
		/// Nullable, so an unset value stays null and, with EmitDefaultValue false, is left out of
		/// the serialized output. The DefaultValue of 3 is declared only on the editor attribute
		/// and is never assigned to the property.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxNumOfAclComponents",
			Min = 0,
			DefaultValue = 3)]
		[DataMember(Name = "maxNumOfAclComponents", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxNumOfACLComponents", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxNumOfAclComponents { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_IgnoreDeny",
			DefaultValue = true)]
		[DataMember(Name = "ignoreDeny", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].IgnoreDeny", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? IgnoreDeny { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_FlattenAcls",
			ShowWhen = JsPathSmartSearch)]
		[DataMember(Name = "flattenAcls", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].FlattenACLs", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? FlattenAcls { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseFlattenedAclsInSearch",
			DefaultValue = false,
			ShowWhen = JsPathSmartSearch)]
		[DataMember(Name = "useFlattenedAclsInSearch", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].UseFlattenedACLsInSearch", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? UseFlattenedAclsInSearch { get; set; }


		/// <summary>
		/// Initialized to an empty list so callers can add to it without a null check. An empty
		/// list is not a default value, so it is still emitted; only null is skipped.
		/// </summary>
		[MFUserGroup(AllowEmpty = true)]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UserGroupsToKeep",
			ShowWhen = JsPathSmartSearch)]
		[DataMember(Name = "userGroupsToKeep", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].UserGroupsToKeep", JsonListMappingMode.SetOnlyFirstElement)]
		public List<MFIdentifier> UserGroupsToKeep { get; set; } = new List<MFIdentifier>();
	}
}
