// Stand-in for the Office Open XML package handling of Aspose.Cells and Aspose.Words: a document
// is read as a zip package of XML parts, and saved as a copy of its source with the changed parts
// written over. Other file formats are not read.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace Aspose
{
	internal class Package
	{
		private readonly string file;

		public Package( string file )
		{
			this.file = file;
		}

		/// <summary>The XML part at that path of the package, or null where there is none.</summary>
		public XDocument Read( string part )
		{
			using( var zip = ZipFile.OpenRead( this.file ) )
			{
				var entry = zip.GetEntry( part );
				if( entry == null )
					return null;
				using( var stream = entry.Open() )
					return XDocument.Load( stream );
			}
		}

		/// <summary>Copies the source package to the file and writes the parts given over their entries.</summary>
		public void SaveAs( string dstFile, IDictionary<string, XDocument> parts )
		{
			File.Copy( this.file, dstFile, true );
			using( var zip = ZipFile.Open( dstFile, ZipArchiveMode.Update ) )
			{
				foreach( var part in parts )
				{
					if( part.Value == null )
						continue;
					zip.GetEntry( part.Key )?.Delete();
					using( var stream = zip.CreateEntry( part.Key ).Open() )
						part.Value.Save( stream );
				}
			}
		}
	}
}
