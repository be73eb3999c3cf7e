// Stand-in for Aspose.Cells: the licence, which always refuses, and the few workbook members the
// project calls past it. A workbook is an Office Open XML package; its names are the defined
// names of xl/workbook.xml. The stand-in has no formula engine.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Aspose.Cells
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

	/// <summary>The file formats of workbooks.</summary>
	public enum FileFormatType
	{
		Excel2,
		Excel3,
		Excel4,
		Excel95,
		Excel97To2003,
		SpreadsheetML,
		Xlsx,
		Xlsm,
		Xltx,
		Xltm,
		Xlsb
	}

	/// <summary>A defined name of a workbook and the formula it refers to.</summary>
	public class Name
	{
		internal XElement Element;

		public string Text { get; internal set; }

		public string RefersTo { get; set; }
	}

	/// <summary>The defined names of a workbook.</summary>
	public class NameCollection : IEnumerable<Name>
	{
		internal readonly List<Name> Names = new List<Name>();

		/// <summary>The name of that text, or null.</summary>
		public Name this[ string text ]
		{
			get { return this.Names.FirstOrDefault( name => name.Text == text ); }
		}

		public IEnumerator<Name> GetEnumerator()
		{
			return this.Names.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}

	public class WorksheetCollection
	{
		public NameCollection Names { get; } = new NameCollection();
	}

	public class WorkbookSettings
	{
		public int CalcStackSize { get; set; } = 30;

		/// <summary>Whether the file asks to recalculate fully when it is opened.</summary>
		public bool ReCalculateOnOpen { get; set; }
	}

	public class Workbook
	{
		private const string WorkbookPart = "xl/workbook.xml";
		private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

		private readonly Package package;
		private readonly XDocument workbook;

		public Workbook( string file )
		{
			this.package = new Package( file );
			this.workbook = this.package.Read( WorkbookPart );
			foreach( var element in this.workbook.Descendants( Main + "definedName" ) )
				this.Worksheets.Names.Names.Add( new Name { Element = element, Text = (string)element.Attribute( "name" ), RefersTo = "=" + element.Value } );
			var calcPr = this.workbook.Root.Element( Main + "calcPr" );
			this.Settings.ReCalculateOnOpen = (string)calcPr?.Attribute( "fullCalcOnLoad" ) == "1";
		}

		public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

		public WorkbookSettings Settings { get; } = new WorkbookSettings();

		/// <summary>The stand-in has no formula engine: cells keep the results stored in the file.</summary>
		public void CalculateFormula()
		{
		}

		/// <summary>Saves a copy of the source with the names and the recalculation flag written into it.</summary>
		public void Save( string file )
		{
			foreach( var name in this.Worksheets.Names )
				name.Element.Value = name.RefersTo.StartsWith( "=" ) ? name.RefersTo.Substring( 1 ) : name.RefersTo;
			var calcPr = this.workbook.Root.Element( Main + "calcPr" );
			if( calcPr == null && this.Settings.ReCalculateOnOpen )
				( this.workbook.Root.Element( Main + "definedNames" ) ?? this.workbook.Root.Element( Main + "sheets" ) ).AddAfterSelf( calcPr = new XElement( Main + "calcPr" ) );
			calcPr?.SetAttributeValue( "fullCalcOnLoad", this.Settings.ReCalculateOnOpen ? "1" : null );
			this.package.SaveAs( file, new Dictionary<string, XDocument> { { WorkbookPart, this.workbook } } );
		}
	}
}
