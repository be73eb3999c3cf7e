// Stand-in for the configuration framework's settings helper: an application's settings of one
// type, held as JSON in one named value of the vault (a namespace and a key), loaded with the
// type's defaults where none is stored and checked by the rules of their editor attributes; read
// and saved by the admin as text with their passwords redacted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.JsonEditor;
using CyviRel.VAF.Configuration.JsonMapping;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

		/// <summary>
		/// What a password that is set reads as in the redacted text.
		/// </summary>
		public const string RedactedPassword = "********";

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
		/// The resources that the labels and help texts of the editor attributes name ("$$" and
		/// the resource's name).
		/// </summary>
		public ResourceManager ResourceManager { get; set; }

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
			return settings != null && !this.Check( settings, "" ).Any();
		}

		/// <summary>
		/// The findings on a settings text by the rules IsValid checks (one for a text that is not
		/// the settings' JSON); on the stored settings when no text is given.
		/// </summary>
		public virtual IEnumerable<ValidationFinding> ValidateSettings( Vault vault, string configuration )
		{
			T settings;
			try
			{
				settings = configuration == null ? this.Load( vault ) : JsonConvert.DeserializeObject<T>( configuration ) ?? new T();
			}
			catch( JsonException ex )
			{
				return new[] { new ValidationFinding( ValidationFindingType.Error, "", this.Name, this.Name, ex.Message ) };
			}
			return this.Check( settings, "" ).ToList();
		}

		/// <summary>
		/// The stored settings as the admin reads them: JSON text in which each password that is set
		/// reads as RedactedPassword.
		/// </summary>
		public virtual string LoadRedactedText( IConfigurationRequestContext context )
		{
			var json = JObject.FromObject( this.Load( context.Vault ) );
			VisitPasswords( json, typeof( T ), password =>
			{
				if( password.Value.Type == JTokenType.String && (string)password.Value != "" )
					password.Value = RedactedPassword;
			} );
			return json.ToString();
		}

		/// <summary>
		/// Stores the settings text that the admin saved and answers the settings stored. A password
		/// that comes back as RedactedPassword keeps the stored one.
		/// </summary>
		public virtual T SaveRedactedText( IConfigurationRequestContext context, string text )
		{
			var json = JObject.Parse( text );
			var stored = JObject.FromObject( this.Load( context.Vault ) );
			VisitPasswords( json, typeof( T ), password =>
			{
				if( password.Value.Type == JTokenType.String && (string)password.Value == RedactedPassword )
					password.Value = stored.SelectToken( password.Path )?.DeepClone() ?? JValue.CreateNull();
			} );
			var settings = json.ToObject<T>() ?? new T();
			var values = new NamedValues();
			values[ this.Key ] = JsonConvert.SerializeObject( settings );
			context.Vault.NamedValueStorageOperations.SetNamedValues( NamedValueType, this.Namespace, values );
			return settings;
		}

		/// <summary>
		/// The schema the admin's editor edits the settings by, its labels and help texts taken
		/// from the resources they name.
		/// </summary>
		public virtual Schema GetSchema( IConfigurationRequestContext context )
		{
			var schema = SchemaGenerator.Generate( typeof( T ), context );
			schema.Label = this.Name;
			this.Localize( schema );
			return schema;
		}

		private void Localize( Schema schema )
		{
			if( schema == null )
				return;
			schema.Label = this.Text( schema.Label );
			schema.HelpText = this.Text( schema.HelpText );
			this.Localize( schema.Items );
			foreach( var member in schema.Members ?? new List<Schema>() )
				this.Localize( member );
		}

		/// <summary>
		/// A label or help text: the resource that "$$" and a name name, or null where there is none;
		/// any other text as it is.
		/// </summary>
		private string Text( string text )
		{
			if( text == null || !text.StartsWith( "$$" ) )
				return text;
			try
			{
				return this.ResourceManager?.GetString( text.Substring( 2 ) );
			}
			catch( MissingManifestResourceException )
			{
				return null;
			}
		}

		/// <summary>
		/// Calls the action with each password member that the JSON of a value of the type holds,
		/// in its members and its lists' items too.
		/// </summary>
		private static void VisitPasswords( JObject json, Type type, Action<JProperty> visit )
		{
			foreach( var dm in DataMemberInfo.GetDataMembers( type ) )
			{
				var property = json.Property( dm.Name, StringComparison.OrdinalIgnoreCase );
				if( property == null )
					continue;
				if( dm.GetAttributes<SecurityAttribute>().Any( a => a.IsPassword ) )
					visit( property );
				else if( property.Value is JObject member )
					VisitPasswords( member, dm.UnderlyingType, visit );
				else if( property.Value is JArray items && dm.ElementType != null )
					foreach( var item in items.OfType<JObject>() )
						VisitPasswords( item, dm.ElementType, visit );
			}
		}

		/// <summary>
		/// The findings on a value: one for each member the editor shows that breaks its editor
		/// attribute's rules. The path is the JSON path of the value, ending in a dot.
		/// </summary>
		private IEnumerable<ValidationFinding> Check( object value, string path )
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
				var name = property.GetCustomAttribute<DataMemberAttribute>( true )?.Name ?? property.Name;
				foreach( var finding in this.CheckMember( property.GetValue( value ), editor, path + name, this.Text( editor?.Label ) ?? name ) )
					yield return finding;
			}
		}

		private IEnumerable<ValidationFinding> CheckMember( object member, JsonConfEditorAttribute editor, string path, string label )
		{
			if( member == null || member as string == "" )
			{
				if( editor != null && editor.IsRequired )
					yield return this.Finding( path, label, label + " is required." );
			}
			else if( editor is JsonConfIntegerEditorAttribute integer && member is int number &&
				( number < integer.Min || number > integer.Max ) )
				yield return this.Finding( path, label, label + " must be from " + integer.Min + " to " + integer.Max + "." );
			else if( member is string text )
			{
				if( !string.IsNullOrEmpty( editor?.RegExMask ) && !Regex.IsMatch( text, editor.RegExMask ) )
					yield return this.Finding( path, label, label + " is not in the form it must have." );
			}
			else if( member is IEnumerable items )
			{
				int index = 0;
				foreach( var item in items )
				{
					if( !( item == null || item is string || item.GetType().IsPrimitive ) )
						foreach( var finding in this.Check( item, path + "[" + index + "]." ) )
							yield return finding;
					index++;
				}
			}
			else if( member.GetType().IsClass )
				foreach( var finding in this.Check( member, path + "." ) )
					yield return finding;
		}

		private ValidationFinding Finding( string path, string label, string message )
		{
			return new ValidationFinding( ValidationFindingType.Error, path, label, this.Name, message );
		}
	}
}
