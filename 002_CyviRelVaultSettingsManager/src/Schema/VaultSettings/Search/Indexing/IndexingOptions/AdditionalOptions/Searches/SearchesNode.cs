/*
 * Collects search behaviour settings for the index: nullable integer and boolean properties plus
 * one list of object type identifiers. Each is mapped through JsonMapping into IndexJson under
 * $.Indices[*] with the SetOnlyFirstElement mode. None of these properties has a ShowWhen
 * condition, so nothing here depends on the serviceType check. Null values mean unset and are
 * omitted on serialization because EmitDefaultValue is false, and the editor DefaultValue settings
 * are never assigned to the properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonMapping;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.Searches
{
	/// <summary>
	/// Node for Configuration/VaultSettings/Search/Indexing/IndexingOptions/AdditionalOptions/Searches
	/// </summary>
	[DataContract]
	public class SearchesNode
	{
		/// <summary>
		/// The value is in milliseconds, as both the suffix and the mapped key state, so the
		/// default of 15000 is 15 seconds.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_QueryTimeoutMs",
			DefaultValue = 15000,
			Min = 0)]
		[DataMember(Name = "queryTimeoutMs", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].QueryTimeoutMS", JsonListMappingMode.SetOnlyFirstElement)]
		public int? QueryTimeoutMs { get; set; }


		/// <summary>
		/// Declares a minimum of 0, as do the other integer editors here except
		/// MaxThreadCountQueryAllObjectTypes, which requires at least 1.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxValuesPerFacet",
			Min = 0,
			DefaultValue = 20)]
		[DataMember(Name = "maxValuesPerFacet", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxValuesPerFacet", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxValuesPerFacet { get; set; }


		/// <summary>
		/// The boolean options are nullable, so three states reach the serializer: true, false, and
		/// null. Null is omitted, but false is written because it is not the default of bool?.
		/// </summary>
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseTotalResults",
			DefaultValue = false)]
		[DataMember(Name = "useTotalResults", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].UseTotalResults", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? UseTotalResults { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseCombinedRelevanceSort",
			DefaultValue = false)]
		[DataMember(Name = "useCombinedRelevanceSort", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].UseCombinedRelevanceSort", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? UseCombinedRelevanceSort { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_LegacyAnalysisModeForPhrases",
			DefaultValue = false)]
		[DataMember(Name = "legacyAnalysisModeForPhrases", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].LegacyAnalysisModeForPhrases", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? LegacyAnalysisModeForPhrases { get; set; }


		/// <summary>
		/// This DataMember name starts with a capital P, unlike every other member name in these
		/// nodes. It is matched exactly, so changing its case would stop existing stored values
		/// from being read into this member.
		/// </summary>
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_PhrasifyTermsContainingHyphensAndWildcards",
			DefaultValue = true)]
		[DataMember(Name = "PhrasifyTermsContainingHyphensAndWildcards", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].PhrasifyTermsContainingHyphensAndWildcards", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? PhrasifyTermsContainingHyphensAndWildcards { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_ForceOnlySpecificObjectTypesSearchedSeparately",
			DefaultValue = false)]
		[DataMember(Name = "forceOnlySpecificObjectTypesSearchedSeparately", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].ForceOnlySpecificObjectTypesSearchedSeparately", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? ForceOnlySpecificObjectTypesSearchedSeparately { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_LookOtherObjectTypesAfterPrimaryObjectTypes",
			DefaultValue = false)]
		[DataMember(Name = "lookOtherObjectTypesAfterPrimaryObjectTypes", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].LookOtherObjectTypesAfterPrimaryObjectTypes", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? LookOtherObjectTypesAfterPrimaryObjectTypes { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseSynonymSearch",
			DefaultValue = true)]
		[DataMember(Name = "useSynonymSearch", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].UseSynonymSearch", JsonListMappingMode.SetOnlyFirstElement)]
		public bool? UseSynonymSearch { get; set; }


		/// <summary>
		/// The minimum is 1 rather than 0. The mapped key abbreviates ObjectTypes as OTs, so the
		/// DataMember name and the IndexJson key differ.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxThreadCountQueryAllObjectTypes",
			Min = 1,
			DefaultValue = 4)]
		[DataMember(Name = "maxThreadCountQueryAllObjectTypes", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxThreadCountQueryAllOTs", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxThreadCountQueryAllObjectTypes { get; set; }


		/// <summary>
		/// The mapped key spells Db as DB; the strings in the attributes decide the names used, not
		/// the property name.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxResultsWithMixedPureDbConditions",
			DefaultValue = 50000,
			Min = 0)]
		[DataMember(Name = "maxResultsWithMixedPureDbConditions", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxResultsWithMixedPureDBConditions", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxResultsWithMixedPureDbConditions { get; set; }


		/// <summary>
		/// Declares 0 as both default and minimum, as does SurplusForMaxResults below, so the
		/// editor's default is also its lowest allowed entry.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MultiplierForMaxResults",
			DefaultValue = 0,
			Min = 0)]
		[DataMember(Name = "multiplierForMaxResults", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MultiplierForMaxResults", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MultiplierForMaxResults { get; set; }


		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_SurplusForMaxResults",
			DefaultValue = 0,
			Min = 0)]
		[DataMember(Name = "surplusForMaxResults", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].SurplusForMaxResults", JsonListMappingMode.SetOnlyFirstElement)]
		public int? SurplusForMaxResults { get; set; }


		/// <summary>
		/// The list starts empty rather than null, so it is emitted as an empty list. MFObjType
		/// with AllowEmpty true sits beside the editor attribute, in the same way as MFUserGroup on
		/// the user group list in the access control list node.
		/// </summary>
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_ObjectTypesSearchedSeparately")]
		[MFObjType(AllowEmpty = true)]
		[DataMember(Name = "objectTypesSearchedSeparately", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].ObjectTypesSearchedSeparately", JsonListMappingMode.SetOnlyFirstElement)]
		public List<MFIdentifier> ObjectTypesSearchedSeparately { get; set; } = new List<MFIdentifier>();
	}
}
