// Stand-in for the configuration framework's stock JSON value mappers: enums as names in the
// settings and numbers in the target, flags enums as objects of booleans, dictionaries as objects
// in the settings and lists of key and value in the target, and vault identifiers.
using System;
using System.Collections;
using System.Linq;
using CyviRelAPI;
using Newtonsoft.Json.Linq;

namespace CyviRel.VAF.Configuration.JsonMapping.Mappers
{
	/// <summary>
	/// Maps an enum member (not a flags enum): the settings hold the value's name, the target its number.
	/// </summary>
	public class EnumMapper : IJsonValueMapper
	{
		public bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr )
		{
			return dm.UnderlyingType.IsEnum && !dm.UnderlyingType.IsDefined( typeof( FlagsAttribute ), false );
		}

		public JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping )
		{
			mapping.Converter = new Converter( dm.UnderlyingType );
			return mapping;
		}

		private class Converter : IJsonValueConverter
		{
			private readonly Type enumType;

			public Converter( Type enumType )
			{
				this.enumType = enumType;
			}

			/// <summary>A defined name becomes its number; anything else goes as it is.</summary>
			public JToken ToTarget( JToken value )
			{
				if( value.Type == JTokenType.String && Enum.GetNames( this.enumType ).Contains( (string)value ) )
					return new JValue( Convert.ToInt64( Enum.Parse( this.enumType, (string)value ) ) );
				return value;
			}

			/// <summary>A number with a name becomes the name; anything else goes as it is.</summary>
			public JToken ToSource( JToken value )
			{
				if( value.Type != JTokenType.Integer )
					return value;
				string name = Enum.GetName( this.enumType, Enum.ToObject( this.enumType, (long)value ) );
				return name == null ? value : new JValue( name );
			}
		}
	}

	/// <summary>
	/// Maps a flags enum member: the settings hold an object with a boolean for each flag, the
	/// target the number of the flags set.
	/// </summary>
	public class FlagsObjectMapper : IJsonValueMapper
	{
		public bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr )
		{
			return dm.UnderlyingType.IsEnum && dm.UnderlyingType.IsDefined( typeof( FlagsAttribute ), false );
		}

		public JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping )
		{
			mapping.Converter = new Converter( dm.UnderlyingType );
			return mapping;
		}

		private class Converter : IJsonValueConverter
		{
			private readonly Type enumType;

			public Converter( Type enumType )
			{
				this.enumType = enumType;
			}

			public JToken ToTarget( JToken value )
			{
				var flags = value as JObject;
				if( flags == null )
					return value;
				long number = 0;
				foreach( var property in flags.Properties() )
				{
					if( property.Value.Type == JTokenType.Boolean && (bool)property.Value && Enum.GetNames( this.enumType ).Contains( property.Name ) )
						number |= Convert.ToInt64( Enum.Parse( this.enumType, property.Name ) );
				}
				return new JValue( number );
			}

			public JToken ToSource( JToken value )
			{
				if( value.Type != JTokenType.Integer )
					return value;
				long number = (long)value;
				var flags = new JObject();
				foreach( string name in Enum.GetNames( this.enumType ) )
				{
					long flag = Convert.ToInt64( Enum.Parse( this.enumType, name ) );
					if( flag != 0 )
						flags[ name ] = ( number & flag ) == flag;
				}
				return flags;
			}
		}
	}

	/// <summary>
	/// Maps a dictionary member: the settings hold an object, the target a list of
	/// { "Key": name, "Value": value } in the object's order.
	/// </summary>
	public class ObjectToArrayMapper : IJsonValueMapper
	{
		public bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr )
		{
			return typeof( IDictionary ).IsAssignableFrom( dm.UnderlyingType );
		}

		public JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping )
		{
			mapping.Converter = new Converter();
			return mapping;
		}

		private class Converter : IJsonValueConverter
		{
			public JToken ToTarget( JToken value )
			{
				var obj = value as JObject;
				if( obj == null )
					return value;
				return new JArray( obj.Properties().Select( p => new JObject { [ "Key" ] = p.Name, [ "Value" ] = p.Value } ) );
			}

			public JToken ToSource( JToken value )
			{
				var list = value as JArray;
				if( list == null )
					return value;
				var obj = new JObject();
				foreach( var entry in list.OfType<JObject>() )
				{
					if( entry[ "Key" ] != null )
						obj[ (string)entry[ "Key" ] ] = entry[ "Value" ];
				}
				return obj;
			}
		}
	}

	/// <summary>
	/// Maps a member that names an element of the vault's structure (an object type, a class, a
	/// property definition: by alias, GUID or ID) to the element's ID. The stand-in vault holds no
	/// structure and this stand-in has no identifier member type, so no member is one: CanMap
	/// answers false, and there is nothing to create a mapping for.
	/// </summary>
	public class MFIdentifierToIDMapper : IVaultDependentJsonValueMapper
	{
		public MFIdentifierToIDMapper( Vault vault )
		{
			this.Vault = vault;
		}

		public Vault Vault { get; set; }

		public bool CanMap( DataMemberInfo dm, JsonMappingAttribute mapAttr )
		{
			return false;
		}

		public JsonValueMapping CreateMapping( DataMemberInfo dm, JsonMappingAttribute mapAttr, JsonValueMapping mapping )
		{
			throw new NotSupportedException( "The member " + dm.Name + " is not a vault identifier." );
		}
	}
}
