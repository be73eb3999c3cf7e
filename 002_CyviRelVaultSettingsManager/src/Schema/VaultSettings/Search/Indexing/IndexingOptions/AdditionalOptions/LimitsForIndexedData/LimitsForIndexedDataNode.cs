/*
 * Groups size and count limits for indexed data as nullable integers. Each is declared with an
 * integer editor of minimum 0 and mapped through JsonMapping to a key under $.Indices[*] in
 * IndexJson. A null value means the setting is unset, and because EmitDefaultValue is false it is
 * omitted when serialized. Only MaxPropertyValueLengthInCharacters is tied to the SmartSearch
 * condition.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonMapping;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.LimitsForIndexedData
{
	/// <summary>
	/// Node for Configuration/VaultSettings/Search/Indexing/IndexingOptions/AdditionalOptions/LimitsForIndexedData
	/// </summary>
	[DataContract]
	public class LimitsForIndexedDataNode
	{
		/// <summary>
		/// Performs the same three-parent serviceType test as the constant in the access control
		/// list node. The two copies are separate constants, so a change to one has to be repeated
		/// in the other to keep both nodes in step.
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
		/// The C# name ends in Kb while the mapped key ends in KB. The key used is the string in
		/// the mapping path, not the property name, so both spellings must stay as written.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxFieldLengthKb",
			DefaultValue = 100,
			Min = 0)]
		[DataMember(Name = "maxFieldLengthKb", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxFieldLengthKB", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxFieldLengthKb { get; set; }


		/// <summary>
		/// Unlike its neighbours, this limit declares no DefaultValue, so the editor attribute
		/// gives it only the minimum of 0.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_SamplingFieldLengthKb",
			Min = 0)]
		[DataMember(Name = "samplingFieldLengthKb", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].SamplingFieldLengthKB", JsonListMappingMode.SetOnlyFirstElement)]
		public int? SamplingFieldLengthKb { get; set; }


		/// <summary>
		/// Declares a default of 0, which is also the lowest value the editor allows.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxFileCount",
			Min = 0,
			DefaultValue = 0)]
		[DataMember(Name = "maxFileCount", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxFileCount", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxFileCount { get; set; }


		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxSubFileCount",
			Min = 0,
			DefaultValue = 1000)]
		[DataMember(Name = "maxSubFileCount", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxSubFileCount", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxSubFileCount { get; set; }


		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxTotalSubFileLengthKb",
			Min = 0,
			DefaultValue = 1000)]
		[DataMember(Name = "maxTotalSubFileLengthKb", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxTotalSubFileLengthKB", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxTotalSubFileLengthKb { get; set; }


		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxTotalFileDataLengthKb",
			DefaultValue = 900,
			Min = 0)]
		[DataMember(Name = "maxTotalFileDataLengthKb", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxTotalFileDataLengthKB", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxTotalFileDataLengthKb { get; set; }


		/// <summary>
		/// The only member in this node with a ShowWhen condition. It depends on JsPathSmartSearch
		/// reaching the serviceType sibling three levels up.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxPropertyValueLengthInCharacters",
			Min = 0,
			DefaultValue = 10000,
			ShowWhen = JsPathSmartSearch)]
		[DataMember(Name = "maxPropertyValueLengthInCharacters", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].MaxPropertyValueLengthInCharacters", JsonListMappingMode.SetOnlyFirstElement)]
		public int? MaxPropertyValueLengthInCharacters { get; set; }
	}
}
