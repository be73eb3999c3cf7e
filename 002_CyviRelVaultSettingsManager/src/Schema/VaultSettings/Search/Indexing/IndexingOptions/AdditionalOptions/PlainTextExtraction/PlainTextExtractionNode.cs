/*
 * Holds plain text extraction settings that are split across two JSON targets. UseCfs maps into
 * ServerJson under $.MFServer.Indices[*], while every other property maps into IndexJson under
 * $.Indices[*]. Five of the remaining properties carry a ShowWhen condition that reads the sibling
 * with key 'useCfs' under the same parent and requires its value to be strictly true. The queue
 * name carries its own condition, which looks at its own value.
 */
using System.Runtime.Serialization;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonMapping;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.PlainTextExtraction
{
	/// <summary>
	/// Node for Configuration/VaultSettings/Search/Indexing/IndexingOptions/AdditionalOptions/PlainTextExtraction
	/// </summary>
	[DataContract]
	public class PlainTextExtractionNode
	{
		/// <summary>
		/// A plain bool, not nullable, so it can never be null and false is its default. With
		/// EmitDefaultValue false, false is dropped from the serialized output and only true is
		/// written.
		/// </summary>
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseCFS")]
		[DataMember(Name = "useCfs", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("ServerJson", "$.MFServer.Indices[*].UseCFS", JsonListMappingMode.SetOnlyFirstElement)]
		public bool UseCfs { get; set; }


		/// <summary>
		/// The condition uses ===, so only the boolean true satisfies it; a string 'true' or the
		/// number 1 does not match.
		/// </summary>
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_CfsHost",
			DefaultValue = "localhost",
			ShowWhen = ".parent._children{ .key == 'useCfs' && .value === true }")]
		[DataMember(Name = "cfsHost", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].CFSHost", JsonListMappingMode.SetOnlyFirstElement)]
		public string CfsHost { get; set; }


		/// <summary>
		/// The only member here with both bounds. Min 1 and Max 65535 span the range of a port
		/// number, with 7000 as the default.
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_CfsPort",
			DefaultValue = 7000,
			ShowWhen = ".parent._children{ .key == 'useCfs' && .value === true }", Min = 1, Max = 65535)]
		[DataMember(Name = "cfsPort", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].CFSPort", JsonListMappingMode.SetOnlyFirstElement)]
		public int? CfsPort { get; set; }


		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_ImportOriginalEncodingForAnsi",
			DefaultValue = "NORTHERNEUROPEAN",
			ShowWhen = ".parent._children{ .key == 'useCfs' && .value === true }")]
		[DataMember(Name = "importOriginalEncodingForAnsi", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].ImportOriginalEncodingForANSI", JsonListMappingMode.SetOnlyFirstElement)]
		public string ImportOriginalEncodingForAnsi { get; set; }


		/// <summary>
		/// The value is in seconds, so the default of 10800 is 3 hours (10800 / 3600 = 3).
		/// </summary>
		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_CfsBatchTimeoutInSeconds",
			DefaultValue = 10800,
			Min = 0,
			ShowWhen = ".parent._children{ .key == 'useCfs' && .value === true }")]
		[DataMember(Name = "cfsBatchTimeoutInSeconds", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].CFSBatchTimeoutInSeconds", JsonListMappingMode.SetOnlyFirstElement)]
		public int? CfsBatchTimeoutInSeconds { get; set; }


		[JsonConfIntegerEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_FiledataIndexingCfsOutputMonitoringDelayCount",
			DefaultValue = 4,
			Min = 0,
			ShowWhen = ".parent._children{ .key == 'useCfs' && .value === true }")]
		[DataMember(Name = "filedataIndexingCfsOutputMonitoringDelayCount", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].FiledataIndexingCFSOutputMonitoringDelayCount", JsonListMappingMode.SetOnlyFirstElement)]
		public int? FiledataIndexingCfsOutputMonitoringDelayCount { get; set; }


		/// <summary>
		/// The condition tests the sibling keyed 'ingestionQueueName', which is this member itself.
		/// It passes for any truthy value and for '', false, 0 or a value of zero length.
		/// </summary>
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_IngestionQueueName",
			DefaultValue = "INGEST",
			ShowWhen = ".parent._children{.key == 'ingestionQueueName' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }")]
		[DataMember(Name = "ingestionQueueName", EmitDefaultValue = false, Order = 99)]
		[JsonMapping("IndexJson", "$.Indices[*].IngestionQueueName", JsonListMappingMode.SetOnlyFirstElement)]
		public string IngestionQueueName { get; set; }
	}
}
