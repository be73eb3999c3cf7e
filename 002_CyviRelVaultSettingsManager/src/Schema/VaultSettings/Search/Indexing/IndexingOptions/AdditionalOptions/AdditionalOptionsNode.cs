/*
 * Describes one index's additional indexing options as a data-contract node that an editor renders
 * and that is bound to two JSON documents. Each property has up to three roles. A DataMember name
 * sets its key in the node's own serialization. A JsonConfEditor or JsonConfIntegerEditor
 * attribute sets its label, help, default, minimum and show/hide rules. Most properties also carry
 * a JsonMapping that ties them to a key under every element of an Indices array in "IndexJson" or
 * in "ServerJson" ("$.MFServer.Indices[*]"). The show/hide rules split the options into one group
 * hidden when the serviceType two levels up is SmartSearch and another group shown only then,
 * while four nested nodes hold further option groups.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonMapping;
using System.Runtime.Serialization;
using System.Collections.Generic;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.PlainTextExtraction;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.AccessControlLists;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.Searches;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions.LimitsForIndexedData;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions
{
	/// <summary>
	/// Every member uses Order = 99 and EmitDefaultValue = false. The data contract therefore
	/// orders them alphabetically by their DataMember names rather than by their position here. It
	/// also leaves out any member equal to its type's default, which is null for the nullable and
	/// reference types and false for a plain bool.
	/// </summary>
	[DataContract]
	public class AdditionalOptionsNode
	{

		/// <summary>
		/// Bound to PredefinedIndexName on each entry of the IndexJson Indices array; with no
		/// editor default, it stays null until set and is then left out of the node's serialized
		/// form.
		/// </summary>
		[DataMember( Name="predefinedIndexName", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_PredefinedIndexName"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].PredefinedIndexName" )]
		public string PredefinedIndexName { get; set; }

		/// <summary>
		/// Hidden = true gives this property no editor control, while the JsonMapping still binds
		/// it to GeneratedIndexName in IndexJson.
		/// </summary>
		[DataMember( Name="generatedIndexName", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Hidden = true 
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].GeneratedIndexName" )]
		public string GeneratedIndexName { get; set; }

		/// <summary>
		/// Path expression that climbs two levels from a field to the node holding serviceType and
		/// matches when that value is the string 'SmartSearch' or the number 3. The HideWhen and
		/// ShowWhen arguments below spell out the same text as literals, so a change to this
		/// constant has to be repeated in each of them.
		/// </summary>
		public const string JsPathSmartSearch = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}";

		/// <summary>
		/// Nullable with EmitDefaultValue = false, so only null is dropped. An explicit 0, which
		/// Min = 0 accepts, is still written, while the editor starts an unset value at 1.
		/// </summary>
		[DataMember( Name="partitionCount", EmitDefaultValue = false, Order = 99 )]
		[JsonConfIntegerEditor(
			DefaultValue = 1 ,
			Min = 0 ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_PartitionCount"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].PartitionCount" )]
		public int? PartitionCount { get; set; }

		/// <summary>
		/// The data-contract name is useLanguageAnalysis, but the IndexJson key is the short UseLA.
		/// The two names are independent, so each must keep matching its own document.
		/// </summary>
		[DataMember( Name="useLanguageAnalysis", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseLanguageAnalysis"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].UseLA" )]
		public bool? UseLanguageAnalysis { get; set; }

		/// <summary>
		/// DefaultValue = 0 and Min = 0 make 0 both the starting value and the lowest accepted
		/// entry. Because the property is nullable, a stored 0 is still written, while an unset
		/// null is not.
		/// </summary>
		[DataMember( Name="minTermLength", EmitDefaultValue = false, Order = 99 )]
		[JsonConfIntegerEditor(
			DefaultValue = 0 ,
			Min = 0 ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MinTermLength"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].MinTermLength" )]
		public int? MinTermLength { get; set; }

		/// <summary>
		/// Unlike most options, this is a plain bool mapped into ServerJson. Since false equals the
		/// type default, EmitDefaultValue = false drops it: only true reaches the node's serialized
		/// form, and there is no unset state. The ShowWhen test checks this field's own sibling
		/// entry and shows it when the value is truthy, an empty string, false, 0, or has length 0.
		/// </summary>
		[DataMember( Name="singlePipeline", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_SinglePipeline",
			ShowWhen = ".parent._children{.key == 'singlePipeline' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }"
		)]

		[JsonMapping( "ServerJson", "$.MFServer.Indices[*].SinglePipeline" )]
		public bool SinglePipeline { get; set; }

		/// <summary>
		/// Editor default is true. Because the property is nullable, an explicit false is written
		/// rather than dropped, unlike the plain bool options in this node.
		/// </summary>
		[DataMember( Name="enableMetadataIndexing", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_EnableMetadataIndexing"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].EnableMetadataIndexing" )]
		public bool? EnableMetadataIndexing { get; set; }

		[DataMember( Name="enableFiledataIndexing", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_EnableFiledataIndexing"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].EnableFiledataIndexing" )]
		public bool? EnableFiledataIndexing { get; set; }

		/// <summary>
		/// Both this and the next batch size default to 1000 in the editor and map to their
		/// same-named IndexJson keys. A 0, which Min allows, is written and not treated as unset.
		/// </summary>
		[DataMember( Name="metadataIndexingBatchSize", EmitDefaultValue = false, Order = 99 )]
		[JsonConfIntegerEditor(
			DefaultValue = 1000 ,
			Min = 0 ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MetadataIndexingBatchSize"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].MetadataIndexingBatchSize" )]
		public int? MetadataIndexingBatchSize { get; set; }

        [DataMember(Name = "filedataIndexingBatchSize", EmitDefaultValue = false, Order = 99)]
        [JsonConfIntegerEditor(
            DefaultValue = 1000,
            Min = 0,
            Label = "$$$__Label",
            HelpText = "$$$__HelpText",
            ResourceIdPrefix = "Indexing_FiledataIndexingBatchSize"
        )]

        [JsonMapping("IndexJson", "$.Indices[*].FiledataIndexingBatchSize")]
        public int? FiledataIndexingBatchSize { get; set; }

        /// <summary>
        /// The IndexJson key ends in "KB", while the data-contract name ends in "Kb". Each spelling
        /// is matched on its own side, so keep both exactly as written.
        /// </summary>
        [DataMember( Name="filedataIndexingBatchSizeKb", EmitDefaultValue = false, Order = 99 )]
		[JsonConfIntegerEditor(
			DefaultValue = 1000 ,
			Min = 0 ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_FiledataIndexingBatchSizeKb"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].FiledataIndexingBatchSizeKB" )]
		public int? FiledataIndexingBatchSizeKb { get; set; }

        /// <summary>
        /// The editor default here is 100, not the 1000 used by the three batch sizes above.
        /// </summary>
        [DataMember(Name = "objectDeletionBatchSize", EmitDefaultValue = false, Order = 99)]
        [JsonConfIntegerEditor(
            DefaultValue = 100,
            Min = 0,
            Label = "$$$__Label",
            HelpText = "$$$__HelpText",
            ResourceIdPrefix = "Indexing_ObjectDeletionBatchSize"
        )]

        [JsonMapping("IndexJson", "$.Indices[*].ObjectDeletionBatchSize")]
        public int? ObjectDeletionBatchSize { get; set; }

		/// <summary>
		/// IndexObjectData and UseIndexedObjectData default to true in the editor. Being nullable
		/// with EmitDefaultValue = false, an unset value is left out of ServerJson, and an
		/// unchecked box is written as false.
		/// </summary>
		[DataMember( Name="indexObjectData", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_IndexObjectData"
		)]

		[JsonMapping( "ServerJson", "$.MFServer.Indices[*].IndexObjectData" )]
		public bool? IndexObjectData { get; set; }

		[DataMember( Name="useIndexedObjectData", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_UseIndexedObjectData"
		)]

		[JsonMapping( "ServerJson", "$.MFServer.Indices[*].UseIndexedObjectData" )]
		public bool? UseIndexedObjectData { get; set; }

		/// <summary>
		/// Same self-referencing ShowWhen pattern as SinglePipeline. The editor default is false,
		/// but as a nullable an explicit false is still written, while null is dropped.
		/// </summary>
		[DataMember( Name="doNotSend", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_DoNotSend",
			ShowWhen = ".parent._children{.key == 'doNotSend' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].DoNotSend" )]
		public bool? DoNotSend { get; set; }

		/// <summary>
		/// No editor default, and the same self-referencing ShowWhen applies: the field is shown
		/// only when its own entry holds a truthy value or one of the listed empty, false or zero
		/// values.
		/// </summary>
		[DataMember( Name="logPath", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_LogPath",
			ShowWhen = ".parent._children{.key == 'logPath' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].LogPath" )]
		public string LogPath { get; set; }

		/// <summary>
		/// First of the options hidden for SmartSearch: this HideWhen repeats the JsPathSmartSearch
		/// text, so the field disappears when the serviceType two levels up is 'SmartSearch' or 3.
		/// Its DataMember name uses "Dre", while the next option's uses "DRE"; the serialized names
		/// must stay exactly as written.
		/// </summary>
		[DataMember( Name="enableDreCompactDuringOptimizeVault", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_EnableDreCompactDuringOptimizeVault"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].EnableDRECompactDuringOptimizeVault" )]
		public bool? EnableDreCompactDuringOptimizeVault { get; set; }

		[DataMember( Name="enableDRECompactAfterPropagatingDailyToMain", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_EnableDRECompactAfterPropagatingDailyToMain"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].EnableDRECompactAfterPropagatingDailyToMain" )]
		public bool? EnableDreCompactAfterPropagatingDailyToMain { get; set; }

		/// <summary>
		/// The separator options hold character sets as strings. This one defaults to a single
		/// hyphen in the editor, and null means unset and is omitted.
		/// </summary>
		[DataMember( Name="hyphenSeparators", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = "-" ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_HyphenSeparators"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].HyphenSeparators" )]
		public string HyphenSeparators { get; set; }

		[DataMember( Name="augmentSeparators", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = "!\"#$&'()*+,./:;<=>?@[\\]^`{|}~\u007F_%¤" ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_AugmentSeparators"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].AugmentSeparators" )]
		public string AugmentSeparators { get; set; }

		/// <summary>
		/// Unlike the other two separator lists, this one has no editor default, so it stays null,
		/// and out of serialization, until set.
		/// </summary>
		[DataMember( Name="diminishSeparators", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_DiminishSeparators"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].DiminishSeparators" )]
		public string DiminishSeparators { get; set; }

		/// <summary>
		/// The three distributed-transfer options default to false, false and true in the editor.
		/// Each is nullable, so an explicit false is kept distinct from unset.
		/// </summary>
		[DataMember( Name="distributedTransferFromMainToChangeBlockingTransfer", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_DistributedTransferFromMainToChangeBlockingTransfer"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].DistributedTransferFromMainToChangeBlockingTransfer" )]
		public bool? DistributedTransferFromMainToChangeBlockingTransfer { get; set; }

		[DataMember( Name="distributedTransferFromChangeToMainBlockingTransfer", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_DistributedTransferFromChangeToMainBlockingTransfer"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].DistributedTransferFromChangeToMainBlockingTransfer" )]
		public bool? DistributedTransferFromChangeToMainBlockingTransfer { get; set; }

		[DataMember( Name="distributedTransferIntermediateSync", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_DistributedTransferIntermediateSync"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].DistributedTransferIntermediateSync" )]
		public bool? DistributedTransferIntermediateSync { get; set; }

		/// <summary>
		/// This and EnableCombinedOutput below are separate flags, each defaulting to false and
		/// each hidden for SmartSearch.
		/// </summary>
		[DataMember( Name="enableFullObjectCombinedOutput", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_EnableFullObjectCombinedOutput"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].EnableFullObjectCombinedOutput" )]
		public bool? EnableFullObjectCombinedOutput { get; set; }

		[DataMember( Name="enableCombinedOutput", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_EnableCombinedOutput"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].EnableCombinedOutput" )]
		public bool? EnableCombinedOutput { get; set; }

		[DataMember( Name="forceMainIndexAsTarget", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_ForceMainIndexAsTarget"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].ForceMainIndexAsTarget" )]
		public bool? ForceMainIndexAsTarget { get; set; }

		[DataMember( Name="forceSingleModeAfterRebuild", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			HideWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_ForceSingleModeAfterRebuild"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].ForceSingleModeAfterRebuild" )]
		public bool? ForceSingleModeAfterRebuild { get; set; }

		/// <summary>
		/// From here the condition is ShowWhen rather than HideWhen with the same expression, so
		/// these options appear only for SmartSearch and never together with the group above.
		/// SplitMfds is a plain bool mapped into ServerJson, so, as with SinglePipeline, a false
		/// value is never serialized.
		/// </summary>
		[DataMember( Name="splitMFDs", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = false ,
			ShowWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_SplitMFDs"
		)]

		[JsonMapping( "ServerJson", "$.MFServer.Indices[*].SplitMFDs" )]
		public bool SplitMfds { get; set; }

		/// <summary>
		/// Editor default is true; unlike SplitMFDs just above, it maps into IndexJson rather than
		/// ServerJson.
		/// </summary>
		[DataMember( Name="separateMetadataNode", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			DefaultValue = true ,
			ShowWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_SeparateMetadataNode"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].SeparateMetadataNode" )]
		public bool? SeparateMetadataNode { get; set; }

		/// <summary>
		/// The editor default 1048576 equals 1024 × 1024. Stored as int?, the value cannot exceed
		/// int.MaxValue (2147483647).
		/// </summary>
		[DataMember( Name="maxRecordLength", EmitDefaultValue = false, Order = 99 )]
		[JsonConfIntegerEditor(
			DefaultValue = 1048576 ,
			Min = 0 ,
			ShowWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_MaxRecordLength"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].MaxRecordLength" )]
		public int? MaxRecordLength { get; set; }

		/// <summary>
		/// No editor default, so it stays null until set; Min = 0 applies as for the other integer
		/// options.
		/// </summary>
		[DataMember( Name="recordSegmentSize", EmitDefaultValue = false, Order = 99 )]
		[JsonConfIntegerEditor(
			Min = 0 ,
			ShowWhen = ".parent{.parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }}",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_RecordSegmentSize"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].RecordSegmentSize" )]
		public int? RecordSegmentSize { get; set; }

		/// <summary>
		/// The nested option groups have no JsonMapping at this level and no initializer, so each
		/// starts null. A null child is dropped by EmitDefaultValue = false, and code reading their
		/// members must check for null first.
		/// </summary>
		[DataMember( Name="plainTextExtraction", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_PlainTextExtraction"
		 )]
		public PlainTextExtractionNode PlainTextExtraction { get; set; }

		[DataMember( Name="accessControlLists", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_AccessControlLists"
		 )]
		public AccessControlListsNode AccessControlLists { get; set; }

		[DataMember( Name="searches", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_Searches"
		 )]
		public SearchesNode Searches { get; set; }

		[DataMember( Name="limitsForIndexedData", EmitDefaultValue = false, Order = 99 )]
		[JsonConfEditor(
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_LimitsForIndexedData"
		 )]
		public LimitsForIndexedDataNode LimitsForIndexedData { get; set; }

		/// <summary>
		/// Unlike the nested nodes, this list is initialized empty, so a freshly constructed node
		/// never holds null here. EmitDefaultValue = false drops only null, so an empty list is
		/// still written. Its ShowWhen uses the same self-referencing pattern, in which
		/// .value.length === 0 matches an empty list.
		/// </summary>
		[DataMember( Name="propertyDefsAsFileFields", EmitDefaultValue = false, Order = 99 )]
		[MFPropertyDef(
			AllowEmpty = true
		)]

		[JsonConfEditor(
			ShowWhen = ".parent._children{.key == 'propertyDefsAsFileFields' && ( .value || .value === '' || .value === false || .value === 0 || .value.length === 0 ) }",
			Label = "$$$__Label",
			HelpText = "$$$__HelpText",
			ResourceIdPrefix = "Indexing_PropertyDefsAsFileFields"
		)]

		[JsonMapping( "IndexJson", "$.Indices[*].PropertyDefsAsFileFields" )]
		public List<MFIdentifier> PropertyDefsAsFileFields { get; set; } = new List<MFIdentifier> ();

	}
}
