// Stand-in for the configuration framework's JSON mapping engine: a settings type's data members
// carry [JsonMapping] attributes that say where each value goes in another JSON document (a
// "target", such as the server's own settings JSON); a map generated from them copies the values
// from the settings JSON to the target, or back, converting them on the way where a mapper says so.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Configuration.JsonMapping
{
	/// <summary>
	/// How the elements of a target path's lists pair with the source's.
	/// </summary>
	public enum JsonListMappingMode
	{
		/// <summary>
		/// The n-th list of the source path pairs with the n-th list of the target path, element by
		/// element; a target list without a source list to pair with takes the first element.
		/// </summary>
		Default
	}

	/// <summary>
	/// Maps a data member to a path in the JSON of a target, such as "$.Indices[*].Name".
	/// </summary>
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true )]
	public class JsonMappingAttribute : Attribute
	{
		public JsonMappingAttribute( string target, string path, JsonListMappingMode listMappingMode = JsonListMappingMode.Default )
		{
			this.Target = target;
			this.Path = path;
			this.ListMappingMode = listMappingMode;
		}

		/// <summary>The name of the target the mapping belongs to.</summary>
		public string Target { get; }

		/// <summary>The member's path in the target's JSON.</summary>
		public string Path { get; }

		public JsonListMappingMode ListMappingMode { get; }
	}

	/// <summary>
	/// A data member ([DataMember]) of a settings type: its JSON name, its type and its attributes.
	/// </summary>
	public class DataMemberInfo
	{
		public DataMemberInfo( MemberInfo member )
		{
			this.Member = member;
			var dataMember = member.GetCustomAttribute<DataMemberAttribute>( true );
			this.Name = dataMember?.Name ?? member.Name;
			this.Order = dataMember?.Order ?? -1;
			this.MemberType = member is PropertyInfo ? ( (PropertyInfo)member ).PropertyType : ( (FieldInfo)member ).FieldType;
			this.UnderlyingType = Nullable.GetUnderlyingType( this.MemberType ) ?? this.MemberType;
		}

		public MemberInfo Member { get; }

		/// <summary>The member's name in the JSON.</summary>
		public string Name { get; }

		public int Order { get; }

		/// <summary>The member's declared type.</summary>
		public Type MemberType { get; }

		/// <summary>The member's type, the value type where it is declared nullable.</summary>
		public Type UnderlyingType { get; }

		/// <summary>The element type where the member is a list (not a dictionary); null otherwise.</summary>
		public Type ElementType
		{
			get { return GetElementType( this.UnderlyingType ); }
		}

		/// <summary>The member's attributes of a type (or interface), inherited ones included.</summary>
		public IEnumerable<T> GetAttributes<T>()
		{
			return this.Member.GetCustomAttributes( true ).OfType<T>();
		}

		/// <summary>The data members of a type, ordered as a data contract orders them.</summary>
		public static IEnumerable<DataMemberInfo> GetDataMembers( Type type )
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			return type.GetProperties( flags ).Cast<MemberInfo>()
				.Concat( type.GetFields( flags ) )
				.Where( m => m.IsDefined( typeof( DataMemberAttribute ), true ) )
				.Select( m => new DataMemberInfo( m ) )
				.OrderBy( dm => dm.Order )
				.ThenBy( dm => dm.Name, StringComparer.Ordinal )
				.ToList();
		}

		internal static Type GetElementType( Type type )
		{
			if( type == typeof( string ) || typeof( IDictionary ).IsAssignableFrom( type ) )
				return null;
			if( type.IsArray )
				return type.GetElementType();
			var enumerable = type.GetInterfaces().Concat( new[] { type } )
				.FirstOrDefault( i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof( IEnumerable<> ) );
			return enumerable?.GetGenericArguments()[ 0 ];
		}
	}

	/// <summary>
	/// Converts one mapped value: from the source's form to the target's, and back.
	/// </summary>
	public interface IJsonValueConverter
	{
		JToken ToTarget( JToken value );

		JToken ToSource( JToken value );
	}

	/// <summary>
	/// Decides whether it maps a data member's values, and sets up the mapping where it does.
	/// </summary>
	public interface IJsonValueMapper
	{
		bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr );

		/// <summary>Sets up the mapping (usually its Converter) and answers it.</summary>
		JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping );
	}

	/// <summary>
	/// A mapper that needs the vault; whoever creates it hands the vault over.
	/// </summary>
	public interface IVaultDependentJsonValueMapper : IJsonValueMapper
	{
		Vault Vault { get; set; }
	}

	/// <summary>
	/// One value's way from a path in the source JSON to a path in the target JSON.
	/// </summary>
	public class JsonValueMapping
	{
		public string SourcePath { get; set; }

		public string TargetPath { get; set; }

		/// <summary>Converts the value on its way; null where it goes as it is.</summary>
		public IJsonValueConverter Converter { get; set; }

		/// <summary>Whether the mapping runs from a target back to a source.</summary>
		public bool IsReverse { get; set; }

		public JToken Convert( JToken value )
		{
			if( this.Converter == null )
				return value;
			return this.IsReverse ? this.Converter.ToSource( value ) : this.Converter.ToTarget( value );
		}

		public JsonValueMapping CreateReverse()
		{
			return new JsonValueMapping
			{
				SourcePath = this.TargetPath,
				TargetPath = this.SourcePath,
				Converter = this.Converter,
				IsReverse = !this.IsReverse
			};
		}
	}

	/// <summary>
	/// The mappings of a type to one target.
	/// </summary>
	public class JsonMap : IEnumerable<JsonValueMapping>
	{
		private readonly List<JsonValueMapping> mappings;

		public JsonMap( IEnumerable<JsonValueMapping> mappings )
		{
			this.mappings = mappings.ToList();
		}

		/// <summary>
		/// Copies each mapped value found in the source JSON to its place in the target JSON,
		/// making the objects and lists on the way that the target lacks.
		/// </summary>
		public void MapAllValues( JToken source, JToken target )
		{
			foreach( var mapping in this.mappings )
			{
				var targetPath = new JsonPathInfo( mapping.TargetPath );
				foreach( var match in new JsonPathInfo( mapping.SourcePath ).SelectMatches( source ) )
				{
					var value = mapping.Convert( match.Item1.DeepClone() );
					if( value != null )
						targetPath.SetValue( target, match.Item2, value );
				}
			}
		}

		/// <summary>The map that copies the values back, from the target to the source.</summary>
		public JsonMap CreateReverseMap()
		{
			return new JsonMap( this.mappings.Select( m => m.CreateReverse() ) );
		}

		public IEnumerator<JsonValueMapping> GetEnumerator()
		{
			return this.mappings.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}

	/// <summary>
	/// Generates a type's map to a target from the [JsonMapping] attributes of its data members
	/// and of the data members of the types below it.
	/// </summary>
	public class JsonMapGenerator
	{
		/// <summary>The mappers asked, in order, for each mapped member; the first that can map it does.</summary>
		public List<IJsonValueMapper> CustomMappers { get; } = new List<IJsonValueMapper>();

		public JsonMap Generate( Type type, string targetName )
		{
			var mappings = new List<JsonValueMapping>();
			this.AddMappings( type, "$", targetName, mappings, new HashSet<Type>() );
			return new JsonMap( mappings );
		}

		private void AddMappings( Type type, string path, string targetName, List<JsonValueMapping> mappings, HashSet<Type> typesOnPath )
		{
			// A type met again below itself maps nothing more.
			if( !typesOnPath.Add( type ) )
				return;
			foreach( var dm in DataMemberInfo.GetDataMembers( type ) )
			{
				string memberPath = path + "." + dm.Name;
				var attributes = dm.GetAttributes<JsonMappingAttribute>().Where( a => a.Target == targetName ).ToList();
				foreach( var attribute in attributes )
				{
					var mapping = new JsonValueMapping { SourcePath = memberPath, TargetPath = attribute.Path };
					var mapper = this.CustomMappers.FirstOrDefault( m => m.CanMap( dm, attribute ) );
					mappings.Add( mapper == null ? mapping : mapper.CreateMapping( dm, attribute, mapping ) );
				}

				// A member mapped as a whole is not looked into.
				if( attributes.Count > 0 )
					continue;
				var elementType = dm.ElementType;
				if( elementType != null )
					this.AddMappings( elementType, memberPath + "[*]", targetName, mappings, typesOnPath );
				else
					this.AddMappings( dm.UnderlyingType, memberPath, targetName, mappings, typesOnPath );
			}
			typesOnPath.Remove( type );
		}
	}

	/// <summary>
	/// A JSON path of property names and list selectors: "$.a.b[*].c", "a.b[0]"; the leading "$"
	/// may be left out, and the empty path is the root.
	/// </summary>
	public class JsonPathInfo
	{
		private class Segment
		{
			public string Name;

			/// <summary>The list selectors after the name: an index, or null for every element.</summary>
			public List<int?> Selectors = new List<int?>();
		}

		private readonly List<Segment> segments;

		public JsonPathInfo( string path )
		{
			this.Path = path;
			this.segments = GetSegments( path ).Select( Parse ).ToList();
		}

		public string Path { get; }

		/// <summary>The path's segments, each a name with its list selectors: "$.a.b[*]" gives "a", "b[*]".</summary>
		public static string[] GetSegments( string path )
		{
			path = ( path ?? "" ).Trim();
			if( path.StartsWith( "$" ) )
				path = path.Substring( 1 );
			return path.Split( new[] { '.' }, StringSplitOptions.RemoveEmptyEntries );
		}

		private static Segment Parse( string text )
		{
			int bracket = text.IndexOf( '[' );
			var segment = new Segment { Name = bracket < 0 ? text : text.Substring( 0, bracket ) };
			while( bracket >= 0 )
			{
				int end = text.IndexOf( ']', bracket );
				if( end < 0 )
					throw new FormatException( "The JSON path segment \"" + text + "\" has an unclosed '['." );
				string selector = text.Substring( bracket + 1, end - bracket - 1 ).Trim();
				segment.Selectors.Add( selector == "*" ? (int?)null : int.Parse( selector ) );
				bracket = text.IndexOf( '[', end );
			}
			return segment;
		}

		/// <summary>The tokens the path selects in a JSON document.</summary>
		public IEnumerable<JToken> SelectMatchingTokens( JToken root )
		{
			return this.SelectMatches( root ).Select( m => m.Item1 );
		}

		/// <summary>The tokens the path selects, each with the indices its "[*]" selectors took.</summary>
		internal IEnumerable<Tuple<JToken, int[]>> SelectMatches( JToken root )
		{
			IEnumerable<Tuple<JToken, int[]>> matches = new[] { Tuple.Create( root, new int[ 0 ] ) };
			foreach( var segment in this.segments )
			{
				var current = segment;
				if( current.Name != "" )
					matches = matches
						.Where( m => m.Item1 is JObject && ( (JObject)m.Item1 ).Property( current.Name ) != null )
						.Select( m => Tuple.Create( ( (JObject)m.Item1 )[ current.Name ], m.Item2 ) );
				foreach( int? selector in current.Selectors )
					matches = matches.SelectMany( m => Select( m, selector ) );
			}
			return matches.ToList();
		}

		private static IEnumerable<Tuple<JToken, int[]>> Select( Tuple<JToken, int[]> match, int? selector )
		{
			var list = match.Item1 as JArray;
			if( list == null )
				yield break;
			if( selector.HasValue )
			{
				if( selector.Value < list.Count )
					yield return Tuple.Create( list[ selector.Value ], match.Item2 );
				yield break;
			}
			for( int i = 0; i < list.Count; i++ )
				yield return Tuple.Create( list[ i ], match.Item2.Concat( new[] { i } ).ToArray() );
		}

		/// <summary>
		/// Sets the value at the path, the n-th "[*]" selector taking the n-th index given (the
		/// first element where there are fewer); makes the objects and lists the document lacks.
		/// </summary>
		internal void SetValue( JToken root, int[] indices, JToken value )
		{
			// Each step is a property name or a list index; a step's container is made to fit it.
			var steps = new List<object>();
			int wildcard = 0;
			foreach( var segment in this.segments )
			{
				if( segment.Name != "" )
					steps.Add( segment.Name );
				foreach( int? selector in segment.Selectors )
					steps.Add( selector ?? ( wildcard < indices.Length ? indices[ wildcard++ ] : 0 ) );
			}
			if( steps.Count == 0 )
				return;

			JToken current = root;
			for( int i = 0; i < steps.Count; i++ )
			{
				if( i == steps.Count - 1 )
				{
					Set( current, steps[ i ], value );
					return;
				}
				var next = Get( current, steps[ i ] );
				bool fits = steps[ i + 1 ] is int ? next is JArray : next is JObject;
				if( !fits )
				{
					next = steps[ i + 1 ] is int ? (JToken)new JArray() : new JObject();
					Set( current, steps[ i ], next );
				}
				current = next;
			}
		}

		private static JToken Get( JToken container, object step )
		{
			if( step is string )
				return ( (JObject)container )[ (string)step ];
			var list = (JArray)container;
			return (int)step < list.Count ? list[ (int)step ] : null;
		}

		private static void Set( JToken container, object step, JToken value )
		{
			if( step is string )
			{
				( (JObject)container )[ (string)step ] = value;
				return;
			}
			var list = (JArray)container;
			while( list.Count <= (int)step )
				list.Add( JValue.CreateNull() );
			list[ (int)step ] = value;
		}
	}
}
