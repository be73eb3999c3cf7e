using System;
using System.IO;
using CyviRel.FileMetadataSync;
using CyviRelAPI;

namespace CyviRel.Examples
{
	/// <summary>
	/// `metadata-sync <file>`: the server's part for part 004. A stand-in vault holds the settings
	/// and two properties of one object version; FileMetadataUpdater is created as the server
	/// creates it and writes the object's metadata into a copy of the file, file + ".out". Its
	/// Aspose licence check refuses here, which this prints, exiting 1.
	/// </summary>
	static class MetadataSync
	{
		public static int Run( string[] args )
		{
			if( args.Length != 1 )
			{
				Console.Error.WriteLine( "usage: metadata-sync <file>" );
				return 1;
			}
			string file = Path.GetFullPath( args[ 0 ] );

			var vault = new Vault();
			var settings = new NamedValues();
			settings[ "configuration" ] = "{\"MFServer\":{\"PDFConverter\":{\"Excel\":{\"CalculationStackSize\":30},\"Word\":{\"PreconvertNumbers\":false}}}}";
			vault.NamedValueStorageOperations.SetNamedValues( MFNamedValueType.MFSettingsNamedValue, "CyviRel.Settings", settings );

			var objVer = new ObjVer();
			objVer.SetIDs( 0, 1, 1 );
			var properties = new NamedValues();
			properties[ "CyviRel_Title" ] = "Sample document";
			properties[ "CyviRel_Amount" ] = 1234.5m;
			vault.ObjectPropertyOperations.SetPropertiesForMetadataSync( objVer, MFMetadataSyncFormat.MFMetadataSyncFormatWord, properties );
			vault.ObjectPropertyOperations.SetPropertiesForMetadataSync( objVer, MFMetadataSyncFormat.MFMetadataSyncFormatExcel, properties );

			IFileMetadataUpdater updater;
			try
			{
				updater = new FileMetadataUpdater();
			}
			catch( TypeInitializationException e ) when( e.InnerException is FileNotFoundException )
			{
				Console.WriteLine( "Aspose licence refused: " + e.InnerException.Message );
				return 1;
			}

			bool changed = updater.UpdateFileMetadata( vault, objVer, file, file + ".out", true );
			Console.WriteLine( changed ? "Metadata written to " + file + ".out" : "No metadata changed in " + file );
			return 0;
		}
	}
}
