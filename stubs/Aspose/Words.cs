// Stand-in for Aspose.Words: the licence, which always refuses, and the few document members the
// project calls past it. A document is an Office Open XML package; its custom properties are those
// of docProps/custom.xml and its variables the docVars of word/settings.xml. The stand-in has no
// field engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Aspose.Words.Properties;

namespace Aspose.Words
{
	public class License
	{
		/// <summary>Refuses: FileNotFoundException naming the places it looked.</summary>
		[MethodImpl( MethodImplOptions.NoInlining )]
		public void SetLicense( string licenseName )
		{
			LicenseFile.Refuse( licenseName, Assembly.GetCallingAssembly() );
		}
	}

	/// <summary>The formats documents are loaded from.</summary>
	public enum LoadFormat
	{
		Doc,
		Dot,
		DocPreWord60,
		Docx,
		Docm,
		Dotx,
		Dotm,
		FlatOpc,
		WordML
	}

	public static class FileFormatUtil
	{
		/// <summary>The file extension of a format, with its dot; ArgumentException for a format without one.</summary>
		public static string LoadFormatToExtension( LoadFormat format )
		{
			switch( format )
			{
				case LoadFormat.Doc:
				case LoadFormat.DocPreWord60:
					return ".doc";
				case LoadFormat.Dot:
					return ".dot";
				case LoadFormat.Docx:
					return ".docx";
				case LoadFormat.Docm:
					return ".docm";
				case LoadFormat.Dotx:
					return ".dotx";
				case LoadFormat.Dotm:
					return ".dotm";
				case LoadFormat.FlatOpc:
				case LoadFormat.WordML:
					return ".xml";
				default:
					throw new ArgumentException( "The format " + format + " has no file extension." );
			}
		}
	}

	public class FieldOptions
	{
		/// <summary>The culture that field values are formatted in.</summary>
		public CultureInfo PreProcessCulture { get; set; }
	}

	/// <summary>The document variables: names and string values.</summary>
	public class VariableCollection : IEnumerable<KeyValuePair<string, string>>
	{
		private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

		private readonly XDocument settings;

		internal VariableCollection( XDocument settings )
		{
			this.settings = settings;
		}

		private IEnumerable<XElement> Elements
		{
			get { return this.settings?.Descendants( W + "docVar" ) ?? Enumerable.Empty<XElement>(); }
		}

		/// <summary>The variable's value, or null where there is none; setting adds a missing one.</summary>
		public string this[ string name ]
		{
			get { return (string)this.Elements.FirstOrDefault( e => (string)e.Attribute( W + "name" ) == name )?.Attribute( W + "val" ); }
			set
			{
				var element = this.Elements.FirstOrDefault( e => (string)e.Attribute( W + "name" ) == name );
				if( element == null )
				{
					var docVars = this.settings.Root.Element( W + "docVars" );
					if( docVars == null )
						this.settings.Root.Add( docVars = new XElement( W + "docVars" ) );
					docVars.Add( element = new XElement( W + "docVar", new XAttribute( W + "name", name ) ) );
				}
				element.SetAttributeValue( W + "val", value );
			}
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return this.Elements.Select( e => new KeyValuePair<string, string>( (string)e.Attribute( W + "name" ), (string)e.Attribute( W + "val" ) ) ).ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}

	public class Document
	{
		private const string CustomPart = "docProps/custom.xml";
		private const string SettingsPart = "word/settings.xml";

		private readonly Package package;
		private readonly XDocument custom;
		private readonly XDocument settings;

		public Document( string file )
		{
			this.package = new Package( file );
			this.custom = this.package.Read( CustomPart );
			this.settings = this.package.Read( SettingsPart );
			this.CustomDocumentProperties = new CustomDocumentProperties( this.custom );
			this.Variables = new VariableCollection( this.settings );
		}

		public CustomDocumentProperties CustomDocumentProperties { get; }

		public VariableCollection Variables { get; }

		public FieldOptions FieldOptions { get; } = new FieldOptions();

		/// <summary>The stand-in has no field engine: fields keep the results stored in the file.</summary>
		public void UpdateFields()
		{
		}

		/// <summary>Saves a copy of the source with the properties and variables written into it.</summary>
		public void Save( string file )
		{
			this.CustomDocumentProperties.Write();
			this.package.SaveAs( file, new Dictionary<string, XDocument> { { CustomPart, this.custom }, { SettingsPart, this.settings } } );
		}
	}
}

namespace Aspose.Words.Properties
{
	/// <summary>A custom property: a name and a string, int, double, bool or DateTime value.</summary>
	public class DocumentProperty
	{
		internal XElement Element;

		public string Name { get; internal set; }

		public object Value { get; set; }
	}

	/// <summary>The custom properties of a document.</summary>
	public class CustomDocumentProperties : IEnumerable<DocumentProperty>
	{
		private static readonly XNamespace VT = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";

		private readonly List<DocumentProperty> properties = new List<DocumentProperty>();

		internal CustomDocumentProperties( XDocument custom )
		{
			if( custom == null )
				return;
			foreach( var element in custom.Root.Elements() )
			{
				var value = element.Elements().First();
				object typed;
				switch( value.Name.LocalName )
				{
					case "i4": typed = XmlConvert.ToInt32( value.Value ); break;
					case "r8": typed = XmlConvert.ToDouble( value.Value ); break;
					case "bool": typed = value.Value == "1" || value.Value == "true"; break;
					case "filetime": typed = XmlConvert.ToDateTime( value.Value, XmlDateTimeSerializationMode.Local ); break;
					default: typed = value.Value; break;
				}
				this.properties.Add( new DocumentProperty { Element = element, Name = (string)element.Attribute( "name" ), Value = typed } );
			}
		}

		/// <summary>The property of that name, or null.</summary>
		public DocumentProperty this[ string name ]
		{
			get { return this.properties.FirstOrDefault( p => p.Name == name ); }
		}

		/// <summary>Writes each property's value into its element, typed by the value.</summary>
		internal void Write()
		{
			foreach( var property in this.properties )
			{
				XElement value;
				switch( property.Value )
				{
					case int i: value = new XElement( VT + "i4", XmlConvert.ToString( i ) ); break;
					case double d: value = new XElement( VT + "r8", XmlConvert.ToString( d ) ); break;
					case bool b: value = new XElement( VT + "bool", b ? "true" : "false" ); break;
					case DateTime t: value = new XElement( VT + "filetime", t.ToUniversalTime().ToString( "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture ) ); break;
					default: value = new XElement( VT + "lpwstr", Convert.ToString( property.Value, CultureInfo.InvariantCulture ) ); break;
				}
				property.Element.ReplaceNodes( value );
			}
		}

		public IEnumerator<DocumentProperty> GetEnumerator()
		{
			return this.properties.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
