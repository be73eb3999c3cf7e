using CyviRel.VAF.Configuration.JsonMapping;
using CyviRel.VAF.Configuration.JsonMapping.Mappers;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace CyviRel.VaultSettingsManager.JsonTargets
{
	public abstract class JsonTarget<TSource>
	{
		/// <summary>
		/// Name's type
		/// </summary>
		public const MFNamedValueType Type = MFNamedValueType.MFSettingsNamedValue;

		/// <summary>
		/// Name's namespace
		/// </summary>
		public const string Namespace = "CyviRel.Settings";

		/// <summary>
		/// Name's name
		/// </summary>
		public abstract string Name
		{
			get;
		}

		/// <summary>
		/// Name's key
		/// </summary>
		public abstract string Key
		{
			get;
		}

		/// <summary>
		/// The underlying vault connection.
		/// </summary>
		public Vault Vault { get; private set; }

		/// <summary>
		/// The cached JSON after the first load from the CyviRel.
		/// </summary>
		public string CachedJson { get; protected set; }

		public JsonTarget(Vault vault)
		{
			if (ReferenceEquals(vault, null))
				throw new ArgumentNullException(nameof(vault));

			this.Vault = vault;
		}

		public virtual string LoadJson()
		{
			return this.LoadJsonInternal();
		}

		/// <summary>
		/// Whitespace or missing stored values normalize to "{}", and the result is cached for this
		/// instance, so later changes to the stored value are not seen.
		/// </summary>
		private string LoadJsonInternal()
		{
			// If already cached use the cache
			if (!string.IsNullOrWhiteSpace(this.CachedJson))
				return this.CachedJson;

			string json = null;
			var values = Vault.NamedValueStorageOperations.GetNamedValues(Type, Namespace);
			if (values.Contains(Key))
				json = values[Key] as string;

			if (string.IsNullOrWhiteSpace(json))
				json = "{}";

			this.CachedJson = json;

			return json;
		}

		/// <summary>
		/// Special handling for loading data.
		/// </summary>
		protected virtual string LoadJsonWithBackwardCompatibility()
		{
			// If already cached use the cache
			if (!string.IsNullOrWhiteSpace(this.CachedJson))
				return this.CachedJson;

			// LoadJsonInternal has just cached "{}" here, so the check above is non-empty from now
			// on; only a non-blank legacy value replaces it, otherwise "{}" is returned.
			if (this.LoadJsonInternal() == "{}")
			{
				// BACKWARD COMPATIBILITY:
				// Load and migrate MF Server settings
				var values = Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSettingsNamedValue, "MFServerSettings");
				if (values.Contains(Key))
				{
					string serverSettings = values[Key] as string;
					if (!string.IsNullOrWhiteSpace(serverSettings))
						this.CachedJson = serverSettings;
				}
			}

			return this.CachedJson;
		}

		public virtual JObject LoadTarget(string json = null)
		{
			if (json == null)
				json = this.LoadJson();
			// Throws if the stored value is not a JSON object.
			return JObject.Parse(json);
		}

		/// <summary>
		/// Populate the settings from the given source object to the default configuration object.
		/// </summary>
		public virtual JObject PopulateSourceValues (JObject source, JObject target = null)
		{
			if (ReferenceEquals(source, null))
				throw new ArgumentNullException(nameof(source));

			if (ReferenceEquals(target, null))
				target = LoadTarget();

			var map = GetTargetToSourceMap();
			
			// Create a target object and populate
			// the loader with all of the settings.
			// We must clone it since the source can be cached and modified.
			var finalSource = (JObject)source.DeepClone();
			map.MapAllValues(target, finalSource);
			return finalSource;
		}


		public virtual string GetTargetJson(JObject source)
		{
			return PopulateTargetValues(source).ToString(Formatting.Indented);
		}

		/// <summary>
		/// Populate the settings from the given source object to the default configuration object.
		/// </summary>
		/// <param name="source">The source object.</param>
		public virtual JObject PopulateTargetValues(JObject source, JObject target = null)
		{
			if (ReferenceEquals(source, null))
				throw new ArgumentNullException(nameof(source));

			JObject result;
			if (target != null)
				result = (JObject)target.DeepClone();
			else
				result = new JObject();

			GetSourceToTargetMap().MapAllValues(source, result);

			// BACKWARD COMPATIBILITY: Check that the ID's are fine at every load
			var cachedSettings = JObject.Parse(this.CachedJson);
			var sections = cachedSettings.GetValue("_Sections");
			result.Add("_Sections", sections);

			// Return the target.
			return result;
		}

		/// <summary>
		/// Generates missing array element guids required for diff
		/// </summary>
		public virtual bool GenerateMissingArrayElementGuids(JObject configurationJson)
		{
			bool generated = false;
			// Generate missing guids for ensuring versioning works
			foreach (JsonValueMapping mapping in GetSourceToTargetMap())
			{
				// Compares exact types, so subclasses of ArrayElementGuidMapper are not treated as
				// GUID mappings.
				if (mapping.Converter != null &&
					mapping.Converter.GetType() == typeof(CyviRel.VaultSettingsManager.Schema.VaultSettings.ArrayElementGuidMapper))
				{
					// Must use JsonPathInfo since we need the segments
					// to be converted from C# camel case etc..
					var segments = JsonPathInfo.GetSegments(mapping.SourcePath);
					// The last path segment is the GUID property and the rest selects the array
					// elements; for example a.b.Guid checks each element under a.b for Guid.
					var missGuidArrayPropPath = string.Join(".", segments.Take(segments.Length - 1));
					var guidPropertyName = segments.Last();
					var missGuidArrayJPath = new JsonPathInfo(missGuidArrayPropPath);
					var arrayTokens = missGuidArrayJPath.SelectMatchingTokens(configurationJson);
					foreach (var arrayToken in arrayTokens)
					{
						if (arrayToken.Type == JTokenType.Object)
						{
							var arrayTokenObj = (JObject)arrayToken;
							var guidProperty = arrayTokenObj.Property(guidPropertyName);
							// Missing, non-string or empty GUIDs are replaced, and a true return
							// tells the caller the JSON changed.
							if (guidProperty == null ||
								guidProperty.Value.Type != JTokenType.String ||
								guidProperty.Value.Value<string>() == string.Empty)
							{
								arrayTokenObj[guidPropertyName] = new JValue(Guid.NewGuid().ToString());
								generated = true;
							}
						}
					}
				}
			}
			return generated;
		}

		/// <summary>
		/// Creates a map generator.
		/// </summary>
		protected virtual JsonMapGenerator GetMapGenerator()
		{
			// Custom mappers are listed in a fixed order, with the attribute-driven proxy first.
			return new JsonMapGenerator()
			{
				CustomMappers =
				{
					new JsonValueMapperProxy(Vault),
					new MFIdentifierToIDMapper(Vault),
					new CyviRel.VAF.Configuration.JsonMapping.Mappers.FlagsObjectMapper(),
					new CyviRel.VAF.Configuration.JsonMapping.Mappers.EnumMapper(),
					new CyviRel.VAF.Configuration.JsonMapping.Mappers.ObjectToArrayMapper()
				}
			};
		}

		/// <summary>
		/// Gets a JsonMap for mapping from <typeparamref name="TSource"/> to the underlying JSON target.
		/// </summary>
		protected virtual JsonMap GetSourceToTargetMap()
		{
			// Create the map and populate the values.
			var generator = this.GetMapGenerator();
			return generator.Generate(typeof(TSource), this.Name);
		}


		/// <summary>
		/// Gets a JsonMap for mapping from the underlying JSON target to <typeparamref name="TSource"/>.
		/// </summary>
		protected virtual JsonMap GetTargetToSourceMap()
		{
			// Create the map and populate the values.
			var map = GetSourceToTargetMap();
			// Built from the forward map each time, so both directions always share the same
			// mapping definition.
			return map.CreateReverseMap();
		}
	}
}
