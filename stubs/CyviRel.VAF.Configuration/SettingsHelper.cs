// Stand-in for the configuration framework's settings helper: an application's settings of one
// type, held as JSON in one named value of the vault (a namespace and a key), loaded with the
// type's defaults where none is stored and checked by the rules of their editor attributes.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.VAF.Configuration
{
	/// <summary>
	/// The settings of type <typeparamref name="T"/> in the vault's named-value storage.
	/// </summary>
	public class SettingsHelper<T> where T : class, new()
	{
		/// <summary>
		/// The kind of named-value storage the settings are held in.
		/// </summary>
		public const MFNamedValueType NamedValueType = MFNamedValueType.MFSystemAdminConfiguration;

		public SettingsHelper( string @namespace, string key, string name, SecurityAttribute.UserLevel userLevel )
		{
			this.Namespace = @namespace;
			this.Key = key;
			this.Name = name;
			this.UserLevel = userLevel;
		}

		/// <summary>The namespace of the named value.</summary>
		public string Namespace { get; }

		/// <summary>The name of the named value.</summary>
		public string Key { get; }

		/// <summary>The name the settings are shown by.</summary>
		public string Name { get; }

		/// <summary>The least user level that may change the settings.</summary>
		public SecurityAttribute.UserLevel UserLevel { get; }

		/// <summary>
		/// The stored settings; members the JSON leaves out, or all of them where nothing is
		/// stored, keep the type's defaults.
		/// </summary>
		public virtual T Load( Vault vault )
		{
			var values = vault.NamedValueStorageOperations.GetNamedValues( NamedValueType, this.Namespace );
			var json = values.Contains( this.Key ) ? values[ this.Key ] as string : null;
			if( string.IsNullOrWhiteSpace( json ) )
				return new T();
			return JsonConvert.DeserializeObject<T>( json ) ?? new T();
		}

		/// <summary>
		/// True when every member that the editor shows keeps its editor attribute's rules: a
		/// required member has a value, an integer lies within its minimum and maximum, and text
		/// matches its pattern. A member shown only when a boolean sibling is set is checked only
		/// then.
		/// </summary>
		public virtual bool IsValid( Vault vault, T settings )
		{
			return settings != null && IsValidObject( settings );
		}

		private static bool IsValidObject( object value )
		{
			var properties = value.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance )
				.Where( p => p.GetIndexParameters().Length == 0 ).ToArray();
			foreach( var property in properties )
			{
				var editor = property.GetCustomAttribute<JsonConfEditorAttribute>( true );
				if( editor == null && property.GetCustomAttribute<DataMemberAttribute>( true ) == null )
					continue;
				if( editor != null && !string.IsNullOrEmpty( editor.ShowWhen ) )
				{
					var condition = properties.FirstOrDefault( p => string.Equals( p.Name, editor.ShowWhen, StringComparison.OrdinalIgnoreCase ) );
					if( condition != null && condition.GetValue( value ) is bool shown && !shown )
						continue;
				}
				if( !IsValidMember( property.GetValue( value ), editor ) )
					return false;
			}
			return true;
		}

		private static bool IsValidMember( object member, JsonConfEditorAttribute editor )
		{
			if( member == null || member as string == "" )
				return editor == null || !editor.IsRequired;
			if( editor is JsonConfIntegerEditorAttribute integer && member is int number &&
				( number < integer.Min || number > integer.Max ) )
				return false;
			if( member is string text )
				return string.IsNullOrEmpty( editor?.RegExMask ) || Regex.IsMatch( text, editor.RegExMask );
			if( member is IEnumerable items )
				return items.Cast<object>().All( item => item == null || item is string || item.GetType().IsPrimitive || IsValidObject( item ) );
			if( member.GetType().IsClass )
				return IsValidObject( member );
			return true;
		}
	}
}
