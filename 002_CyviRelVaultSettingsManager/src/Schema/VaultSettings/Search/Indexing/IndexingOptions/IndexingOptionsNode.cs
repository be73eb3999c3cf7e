/*
 * Defines the data-contract node for one index's indexing options, as edited in a configuration
 * editor and serialized into vault settings. Most properties are also mapped to matching fields
 * under Indices in the IndexJson document. The JsPath constants drive the editor: they select
 * sibling values, mainly serviceType and indexedData, so that fields are shown, hidden or required
 * depending on the chosen search engine and data mode. The nested IConditionalRequirement classes
 * pair an editor-side JsPath with an IsRequired check on the object.
 */
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.JsonMapping;
using CyviRel.VAF.Configuration.Validation;
using CyviRel.VaultSettingsManager.Schema.Core;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions.AdditionalOptions;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IdolOptions;
using CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.SmartSearchOptions;
using System;
using System.Runtime.Serialization;

namespace CyviRel.VaultSettingsManager.Schema.VaultSettings.Search.Indexing.IndexingOptions
{
    /// <summary>
    /// Every member uses EmitDefaultValue = false, so default values (false, null, the zero enum
    /// value) are left out of serialized output; all share Order = 99.
    /// </summary>
    [DataContract]
    public class IndexingOptionsNode
    {
        /// <summary>
        /// Each expression matches the serviceType sibling by either its enum name or its numeric
        /// value, so both stored forms are recognized.
        /// </summary>
        public const string JsPathIdol = ".parent._children{.key == 'serviceType' && ( .value == 'Idol' || .value == 1 ) } ";
        public const string JsPathAzureSearch = ".parent._children{.key == 'serviceType' && ( .value == 'AzureSearch' || .value == 2 ) }";
        public const string JsPathSmartSearch = ".parent._children{.key == 'serviceType' && ( .value == 'SmartSearch' || .value == 3 ) }";
        /// <summary>
        /// These two expressions are exact complements on indexedData: one matches any value other
        /// than Combined, the other only Combined.
        /// </summary>
        public const string JsPathDtSearch = ".parent._children{.key == 'indexedData' && .value != 'Combined' }";
        public const string JsPathCombinedData = ".parent._children{.key == 'indexedData' && .value == 'Combined' }";
        public const string JsPathAzureOrSmartSearch = ".parent._children{.key == 'serviceType' && ( .value == 'AzureSearch' || .value == 2 || .value == 'SmartSearch' || .value == 3 ) }";
        /// <summary>
        /// Chained: the first filter requires indexedData to be Combined, then the second moves to
        /// that node's siblings and checks serviceType. The !.value branch also matches when
        /// serviceType is empty, so Combined with no engine chosen counts as Idol, in line with
        /// ServiceType's editor default.
        /// </summary>
        public const string JsPathIdolSelected = ".parent._children{.key == 'indexedData' && .value == 'Combined' }.parent._children{.key == 'serviceType' && (.value == 'Idol' || .value == 1 || !.value ) }";
        public const string JsPathSmartSearchSelected = ".parent._children{.key == 'indexedData' && .value == 'Combined' }.parent._children{.key == 'serviceType' && (.value == 'SmartSearch' || .value == 3 ) }";

        /// <summary>
        /// Marks a value as required when the engine is Smart Search.
        /// </summary>
        public class ServiceTypeIsSmartSearch : IConditionalRequirement
        {
            public string Description { get { return "\"Service Type\" is \"Smart Search\""; } }
            /// <summary>
            /// The editor-side expression also requires indexedData to be Combined, while
            /// IsRequired checks only ServiceType.
            /// </summary>
            public string JsPath { get { return JsPathSmartSearchSelected; } }

            public bool IsRequired(object conf)
            {
                // Any object that is not an IndexingOptionsNode, including null, yields false, so
                // the requirement never applies to it.
                if (conf is IndexingOptionsNode)
                    return ((IndexingOptionsNode)conf).ServiceType == SearchEngine.SmartSearch;
                return false;
            }
        }

        public class ServiceTypeIsAzure : IConditionalRequirement
        {
            public string Description { get { return "\"Service Type\" is \"Azure Search\""; } }
            public string JsPath { get { return JsPathAzureSearch; } }

            public bool IsRequired(object conf)
            {
                if (conf is IndexingOptionsNode)
                    return ((IndexingOptionsNode)conf).ServiceType == SearchEngine.AzureSearch;
                return false;
            }
        }

        /// <summary>
        /// Requirement that depends only on the index name, not on the options object.
        /// </summary>
        public class RequireIndexedDataType : IConditionalRequirement
        {
            public string Description { get { return "user defined index"; } }
            public string JsPath
            {
                get
                {
                    // Selects the node when the name sibling of its parent does not both start and
                    // end with any of the three listed values; for those names the requirement
                    // does not apply in the editor.
                    return
                    ".parent{.parent._children{.key == 'name' && ( " +
                        "!(.value ^= 'M_DF8E37B7-D3CD-47bf-9464-FDF2DFF36DA3' && .value $= 'M_DF8E37B7-D3CD-47bf-9464-FDF2DFF36DA3' || " +
                        ".value ^= 'F_61061386-E847-4cd5-9E0B-C08D391755AD' && .value $= 'F_61061386-E847-4cd5-9E0B-C08D391755AD' || " +
                        ".value ^= 'C_B91D75EF-A924-4583-A7BA-2A8F3C5614C3' && .value $= 'C_B91D75EF-A924-4583-A7BA-2A8F3C5614C3') ) " +
                    "}}";
                }
            }

            public bool IsRequired(object conf)
            {
                // Unconditional on the object side; the filtering is carried by JsPath.
                return true;
            }
        }

        /// <summary>
        /// Required, through RequireIndexedDataType, for indexes whose name falls outside the
        /// listed values.
        /// </summary>
        [DataMember(Name = "indexedData", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_IndexedData", DefaultValue = IndexedDataType.Undefined)]
        [RequireWhen(true, typeof(RequireIndexedDataType))]
        [JsonMapping("IndexJson", "$.Indices[*].IndexedData", JsonListMappingMode.FirstItemToSingleObject)]
        public IndexedDataType IndexedData { get; set; }

        /// <summary>
        /// With EmitDefaultValue = false, a false value is not written out, even though the editor
        /// default is true.
        /// </summary>
        [DataMember(Name = "enabledForSearching", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_EnabledForSearching", DefaultValue = true)]
        [JsonMapping("IndexJson", "$.Indices[*].EnabledForSearching", JsonListMappingMode.FirstItemToSingleObject)]
        public bool EnabledForSearching { get; set; }

        [DataMember(Name = "enabledForIndexing", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_EnabledForIndexing", DefaultValue = true)]
        [JsonMapping("IndexJson", "$.Indices[*].EnabledForIndexing", JsonListMappingMode.FirstItemToSingleObject)]
        public bool EnabledForIndexing { get; set; }

        [DataMember(Name = "priorityClass", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_PriorityClass", DefaultValue = PriorityClass.None)]
        [JsonMapping("IndexJson", "$.Indices[*].PriorityClass", JsonListMappingMode.FirstItemToSingleObject)]
        public PriorityClass PriorityClass { get; set; }

        /// <summary>
        /// Shown only when indexedData is Combined. The value mapper is applied only for the
        /// IndexJson mapping.
        /// </summary>
        [DataMember(Name = "serviceType", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_ServiceType", DefaultValue = SearchEngine.Idol, 
            ShowWhen = JsPathCombinedData)]
        [JsonMapping("IndexJson", "$.Indices[*].ServiceType", JsonListMappingMode.FirstItemToSingleObject)]
        [JsonValueMapper(typeof(EnumNameToNameMapper), "IndexJson")]
        public SearchEngine ServiceType { get; set; }

        /// <summary>
        /// Shown only for Combined data with Idol or no service type selected, per
        /// JsPathIdolSelected.
        /// </summary>
        [DataMember(Name = "idolOptions", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_IdolOptions",
            ShowWhen = JsPathIdolSelected)]
        public IdolOptionsNode IdolOptions { get; set; }

        /// <summary>
        /// Has no ShowWhen, so it stays visible; it becomes required when ServiceTypeIsSmartSearch
        /// applies.
        /// </summary>
        [DataMember(Name = "smartSearchOptions", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_SmartSearchOptions")]
        [RequireWhen(true, typeof(ServiceTypeIsSmartSearch))]
        public SmartSearchOptionsNode SmartSearchOptions { get; set; }

        /// <summary>
        /// Shown whenever serviceType is Azure Search, without the Combined check that
        /// ServiceType's own visibility uses.
        /// </summary>
        [DataMember(Name = "analyzer", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_Analyzer",
            ShowWhen = JsPathAzureSearch)]
        [JsonMapping("IndexJson", "$.Indices[*].Analyzer", JsonListMappingMode.FirstItemToSingleObject)]
        public string Analyzer { get; set; }

        /// <summary>
        /// Shown for Combined data only, the opposite of CommitAllowedOnShutdown and
        /// CanUseLanguageAnalyzer, which are hidden in that case.
        /// </summary>
        [DataMember(Name = "additionalOptions", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_AdditionalOptions", ShowWhen = JsPathCombinedData)]
        public AdditionalOptionsNode AdditionalOptions { get; set; }

        [DataMember(Name = "commitAllowedOnShutdown", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_CommitAllowedOnShutdown",
            DefaultValue = false, HideWhen = JsPathCombinedData)]
        [JsonMapping("IndexJson", "$.Indices[*].CommitAllowedOnShutdown", JsonListMappingMode.FirstItemToSingleObject)]
        public bool CommitAllowedOnShutdown { get; set; }

        /// <summary>
        /// Like EnabledForSearching, a false value is omitted from serialized output.
        /// </summary>
        [DataMember(Name = "managedIndex", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_ManagedIndex", DefaultValue = true)]
        [JsonMapping("IndexJson", "$.Indices[*].ManagedIndex", JsonListMappingMode.FirstItemToSingleObject)]
        public bool ManagedIndex { get; set; }

        [DataMember(Name = "canUseLanguageAnalyzer", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_CanUseLanguageAnalyzer",
            DefaultValue = true, HideWhen = JsPathCombinedData)]
        [JsonMapping("IndexJson", "$.Indices[*].CanUseLanguageAnalyzer", JsonListMappingMode.FirstItemToSingleObject)]
        public bool CanUseLanguageAnalyzer { get; set; }

        /// <summary>
        /// Nullable so that an unset value is distinct from zero: null is omitted, while an
        /// explicit 0 is still written because 0 is not the default of int?.
        /// </summary>
        [DataMember(Name = "indexingDelayLimitInSecondsForLaunchedIndexing", EmitDefaultValue = false, Order = 99)]
        [JsonConfIntegerEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_IndexingDelayLimitInSecondsForLaunchedIndexing")]
        [JsonMapping("IndexJson", "$.Indices[*].IndexingDelayLimitInSecondsForLaunchedIndexing", JsonListMappingMode.FirstItemToSingleObject)]
        public int? IndexingDelayLimitInSecondsForLaunchedIndexing { get; set; }

        [DataMember(Name = "indexingDelayInSecondsForLaunchedIndexing", EmitDefaultValue = false, Order = 99)]
        [JsonConfIntegerEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_IndexingDelayInSecondsForLaunchedIndexing")]
        [JsonMapping("IndexJson", "$.Indices[*].IndexingDelayInSecondsForLaunchedIndexing", JsonListMappingMode.FirstItemToSingleObject)]
        public int? IndexingDelayInSecondsForLaunchedIndexing { get; set; }

        /// <summary>
        /// Integer editor with no default value; null means the setting is left unset here.
        /// </summary>
        [DataMember(Name = "dataRetrievalChunkSize", EmitDefaultValue = false, Order = 99)]
        [JsonConfIntegerEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_DataRetrievalChunkSize")]
        [JsonMapping("IndexJson", "$.Indices[*].DataRetrievalChunkSize", JsonListMappingMode.FirstItemToSingleObject)]
        public int? DataRetrievalChunkSize { get; set; }

        /// <summary>
        /// Mapped like the other integers to its own field under each Indices entry of IndexJson.
        /// </summary>
        [DataMember(Name = "indexJobBatchSize", EmitDefaultValue = false, Order = 99)]
        [JsonConfIntegerEditor(Label = "$$$__Label", HelpText = "$$$__HelpText", ResourceIdPrefix = "Indexing_IndexJobBatchSize")]
        [JsonMapping("IndexJson", "$.Indices[*].IndexJobBatchSize", JsonListMappingMode.FirstItemToSingleObject)]
        public int? IndexJobBatchSize { get; set; }
    }
}
