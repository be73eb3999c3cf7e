// Stand-in for the configuration framework's schema generation: the admin's JSON editor edits a
// settings type through a schema generated from the type's data members and their editor
// attributes; a member's control attribute may leave it out of the schema for the request at hand.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.JsonMapping;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// An attribute of a settings member that decides, for each request, whether the member is in
	/// the generated schema.
	/// </summary>
	public interface ISchemaMemberControlAttribute
	{
		bool CanGenerateMember( MemberInfo member, IConfigurationRequestContext configurationRequestContext );
	}
}

namespace CyviRel.VAF.Configuration.JsonEditor
{
	/// <summary>
	/// The schema of a value: its kind ("object", "array", "enum", "string", "integer", "number",
	/// "boolean") and what the editor shows for it; an object lists its members, a list its items.
	/// </summary>
	public partial class Schema
	{
		[JsonProperty( "name", NullValueHandling = NullValueHandling.Ignore )]
		public string Name { get; set; }

		[JsonProperty( "type" )]
		public string Type { get; set; }

		[JsonProperty( "label", NullValueHandling = NullValueHandling.Ignore )]
		public string Label { get; set; }

		[JsonProperty( "helpText", NullValueHandling = NullValueHandling.Ignore )]
		public string HelpText { get; set; }

		[JsonProperty( "isRequired", DefaultValueHandling = DefaultValueHandling.Ignore )]
		public bool IsRequired { get; set; }

		[JsonProperty( "hidden", DefaultValueHandling = DefaultValueHandling.Ignore )]
		public bool Hidden { get; set; }

		[JsonProperty( "defaultValue", NullValueHandling = NullValueHandling.Ignore )]
		public object DefaultValue { get; set; }

		[JsonProperty( "min", NullValueHandling = NullValueHandling.Ignore )]
		public int? Min { get; set; }

		[JsonProperty( "max", NullValueHandling = NullValueHandling.Ignore )]
		public int? Max { get; set; }

		/// <summary>An enum's value names.</summary>
		[JsonProperty( "values", NullValueHandling = NullValueHandling.Ignore )]
		public List<string> Values { get; set; }

		/// <summary>A list's item schema.</summary>
		[JsonProperty( "items", NullValueHandling = NullValueHandling.Ignore )]
		public Schema Items { get; set; }

		/// <summary>An object's member schemas.</summary>
		[JsonProperty( "members", NullValueHandling = NullValueHandling.Ignore )]
		public List<Schema> Members { get; set; }

		public override string ToString()
		{
			return JsonConvert.SerializeObject( this, Formatting.Indented );
		}
	}

	/// <summary>
	/// Generates the schema of a settings type for a request.
	/// </summary>
	public static class SchemaGenerator
	{
		private static readonly Type[] integerTypes = { typeof( byte ), typeof( sbyte ), typeof( short ), typeof( ushort ), typeof( int ), typeof( uint ), typeof( long ), typeof( ulong ) };

		private static readonly Type[] numberTypes = { typeof( float ), typeof( double ), typeof( decimal ) };

		/// <summary>
		/// The type's schema: its data members, each with what its editor attribute says, leaving out
		/// each member that one of its ISchemaMemberControlAttribute attributes refuses.
		/// </summary>
		public static Schema Generate( Type type, IConfigurationRequestContext context )
		{
			return ForType( type, context, new HashSet<Type>() );
		}

		private static Schema ForType( Type type, IConfigurationRequestContext context, HashSet<Type> typesOnPath )
		{
			type = Nullable.GetUnderlyingType( type ) ?? type;
			if( type.IsEnum )
				return new Schema { Type = "enum", Values = Enum.GetNames( type ).ToList() };
			if( type == typeof( string ) || type == typeof( char ) || type == typeof( Guid ) || type == typeof( DateTime ) )
				return new Schema { Type = "string" };
			if( type == typeof( bool ) )
				return new Schema { Type = "boolean" };
			if( integerTypes.Contains( type ) )
				return new Schema { Type = "integer" };
			if( numberTypes.Contains( type ) )
				return new Schema { Type = "number" };
			var elementType = DataMemberInfo.GetElementType( type );
			if( elementType != null )
				return new Schema { Type = "array", Items = ForType( elementType, context, typesOnPath ) };

			// A type met again below itself is not described again.
			var schema = new Schema { Type = "object", Members = new List<Schema>() };
			if( !typesOnPath.Add( type ) )
				return schema;
			foreach( var dm in DataMemberInfo.GetDataMembers( type ) )
			{
				if( dm.GetAttributes<ISchemaMemberControlAttribute>().Any( a => !a.CanGenerateMember( dm.Member, context ) ) )
					continue;
				var member = ForType( dm.MemberType, context, typesOnPath );
				member.Name = dm.Name;
				var editor = dm.GetAttributes<JsonConfEditorAttribute>().FirstOrDefault();
				if( editor != null )
				{
					member.Label = editor.Label;
					member.HelpText = editor.HelpText;
					member.IsRequired = editor.IsRequired;
					member.Hidden = editor.Hidden;
					member.DefaultValue = editor.DefaultValue;
				}
				var integerEditor = editor as JsonConfIntegerEditorAttribute;
				if( integerEditor != null )
				{
					member.Min = integerEditor.Min == int.MinValue ? (int?)null : integerEditor.Min;
					member.Max = integerEditor.Max == int.MaxValue ? (int?)null : integerEditor.Max;
				}
				schema.Members.Add( member );
			}
			typesOnPath.Remove( type );
			return schema;
		}
	}
}
