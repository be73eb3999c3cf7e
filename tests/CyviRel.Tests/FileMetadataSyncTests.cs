/*
 * Exercises the file metadata updater's start, the remote vault settings manager, and the Word
 * options built from settings or from the registry. VaultWithSettings stores server JSON under
 * "configuration" and client JSON under "client" in one settings named value. The manager reads
 * either group from there, except that a client-only load asks the built-in extension method
 * instead. The tests register a handler for that method, which records its input and counts calls.
 * The registry test writes a key in the 32-bit local machine view and removes it in finally, so it
 * needs write access to that hive.
 */
using System;
using System.Globalization;
using System.IO;
using CyviRel.Common;
using CyviRel.Common.Settings;
using CyviRel.FileMetadataSync;
using CyviRel.FileMetadataSync.FileFormats;
using CyviRelAPI;
using Microsoft.Win32;
using Xunit;

namespace CyviRel.Tests
{
	/// <summary>
	/// Part 004: FileMetadataUpdater's start behind the Aspose licence, the settings it reads from
	/// the vault, and the registry path taken when the settings manager feature is off.
	/// </summary>
	public class FileMetadataSyncTests
	{
		/// <summary>
		/// Name of the extension method that a client-only load calls; handlers registered under it
		/// supply the answer and let the tests see the input and count the calls.
		/// </summary>
		const string Method = "CyviRel.VaultSettings.BuiltInVaultExtensionMethod";

		static Vault VaultWithSettings( string configuration, string client )
		{
			var vault = new Vault();
			var values = new NamedValues();
			values[ "configuration" ] = configuration;
			values[ "client" ] = client;
			// Both groups share the one named value "CyviRel.Settings", so a vault built by hand
			// can leave a group out by omitting its key, as serverOnly does below.
			vault.NamedValueStorageOperations.SetNamedValues( MFNamedValueType.MFSettingsNamedValue, "CyviRel.Settings", values );
			return vault;
		}

		[Fact]
		public void CreatingTheUpdaterStopsAtTheAsposeLicenceRefusal()
		{
			// Constructing the updater runs a type initializer that fails on the missing licence
			// file, so the FileNotFoundException arrives as the inner exception of a
			// TypeInitializationException.
			var e = Assert.Throws<TypeInitializationException>( () => new FileMetadataUpdater() );
			var refusal = Assert.IsType<FileNotFoundException>( e.InnerException );
			Assert.Equal( "Aspose.Total.lic", refusal.FileName );
			// The message names the licence path as resolved against the current directory, so the
			// lookup depends on the process's working folder.
			Assert.Contains( Path.GetFullPath( "Aspose.Total.lic" ), refusal.Message );
		}

		[Fact]
		public void SettingsComeFromNamedValuesOrForTheClientFromTheExtensionMethod()
		{
			var vault = VaultWithSettings(
				"{\"MFServer\":{\"PDFConverter\":{\"Excel\":{\"CalculationStackSize\":50},\"Word\":{\"FormattingLocale\":\"de-DE\",\"PreconvertNumbers\":null}}}}",
				"{\"Stored\":{}}" );
			string input = null;
			// The handler records its input; input staying null through the full load shows that
			// loading every group reads only the named values.
			vault.ExtensionMethodOperations.RegisterHandler( Method, i => { input = i; return "{\"Answered\":{\"A\":1}}"; } );

			// Every group at once, from the named values.
			var all = new RemoteVaultSettingsManager();
			all.LoadSettingsFromVault( vault );
			var pdf = (SettingsNode)all.GetNode( SettingsGroup.Server, "MFServer.PDFConverter" );
			// Asked for as long, the stored 50 wins over the default 30.
			Assert.Equal( 50L, ( (SettingsNode)pdf.GetNode( "Excel" ) ).GetValue<long>( "CalculationStackSize", 30 ) );
			Assert.NotNull( all.GetNode( SettingsGroup.Client, "Stored" ) );
			// A dotted path whose middle segment is missing yields null rather than throwing.
			Assert.Null( all.GetNode( SettingsGroup.Server, "MFServer.Missing.Deeper" ) );
			Assert.Null( pdf.GetNode( "Missing" ) );
			Assert.Null( input );

			// A null member has no value: the default is given, and Word's options fall back.
			var word = (SettingsNode)pdf.GetNode( "Word" );
			Assert.True( word.HasValue( "FormattingLocale" ) );
			Assert.False( word.HasValue( "PreconvertNumbers" ) );
			Assert.False( word.HasValue( "Missing" ) );
			// PreconvertNumbers is JSON null, so HasValue is false and GetValue returns the
			// default given, true.
			Assert.True( word.GetValue<bool>( "PreconvertNumbers", true ) );
			var options = new Word.Options { PreconvertNumbers = true };
			options.ReadFromSettings( word );
			Assert.Equal( "de-DE", options.PreconversionCulture.Name );
			// Preset to true, the option still ends false after ReadFromSettings: the null member
			// makes it fall back instead of keeping the preset, while FormattingLocale sets the
			// culture.
			Assert.False( options.PreconvertNumbers );

			// One group: the client's through the built-in extension method, the server's from
			// the named values; each load touches only its own group.
			var one = new RemoteVaultSettingsManager();
			one.LoadSettingsFromVault( vault, SettingsGroup.Client );
			// The client-only load sends a JSON array naming the class and the method as the
			// extension method's input.
			Assert.Equal( "[\"VaultSettings\",\"GetClientConfiguration\"]", input );
			Assert.Equal( 1, ( (SettingsNode)one.GetNode( SettingsGroup.Client, "Answered" ) ).GetValue( "A", 0 ) );
			// The answered JSON is the client group, so the named values' Stored node is absent,
			// and the server group stays empty until its own load.
			Assert.Null( one.GetNode( SettingsGroup.Client, "Stored" ) );
			Assert.Null( one.GetNode( SettingsGroup.Server, "MFServer" ) );
			one.LoadSettingsFromVault( vault, SettingsGroup.Server );
			Assert.NotNull( one.GetNode( SettingsGroup.Server, "MFServer.PDFConverter.Word" ) );
		}

		[Fact]
		public void NothingIsCachedWithoutSettingsSupportNorFromAnEmptyAnswer()
		{
			var vault = VaultWithSettings( "{\"MFServer\":{}}", "{\"Stored\":{}}" );
			string answer = "{\"Answered\":{}}";
			int calls = 0;
			// calls counts every request that reaches the extension method, including ones whose
			// answer is empty.
			vault.ExtensionMethodOperations.RegisterHandler( Method, i => { calls++; return answer; } );

			var manager = new RemoteVaultSettingsManager();
			manager.LoadSettingsFromVault( vault, SettingsGroup.Client );
			// The second load still calls the method, but its empty answer leaves the Answered
			// node from the first load in place.
			answer = "";
			manager.LoadSettingsFromVault( vault, SettingsGroup.Client );
			Assert.Equal( 2, calls );
			Assert.NotNull( manager.GetNode( SettingsGroup.Client, "Answered" ) );

			// With the capability off, no load reaches the named values or the extension method:
			// calls stays at 2 and every lookup returns null.
			vault.SessionInfo.ServerVaultCapabilities.SettingsManagerSupported = false;
			var unsupported = new RemoteVaultSettingsManager();
			unsupported.LoadSettingsFromVault( vault, SettingsGroup.Server );
			unsupported.LoadSettingsFromVault( vault, SettingsGroup.Client );
			Assert.Null( unsupported.GetNode( SettingsGroup.Server, "MFServer" ) );
			Assert.Null( unsupported.GetNode( SettingsGroup.Client, "Answered" ) );
			unsupported.LoadSettingsFromVault( vault );
			Assert.Null( unsupported.GetNode( SettingsGroup.Server, "MFServer" ) );
			Assert.Null( unsupported.GetNode( SettingsGroup.Client, "Stored" ) );
			Assert.Equal( 2, calls );

			// A vault without the client's value: the server's settings load all the same, and a
			// vault without any value leaves the group out.
			var serverOnly = new Vault();
			var values = new NamedValues();
			values[ "configuration" ] = "{\"MFServer\":{}}";
			serverOnly.NamedValueStorageOperations.SetNamedValues( MFNamedValueType.MFSettingsNamedValue, "CyviRel.Settings", values );
			var partial = new RemoteVaultSettingsManager();
			// Only "configuration" is stored here, so the full load fills the server group and
			// leaves the client group empty without failing.
			partial.LoadSettingsFromVault( serverOnly );
			Assert.NotNull( partial.GetNode( SettingsGroup.Server, "MFServer" ) );
			Assert.Null( partial.GetNode( SettingsGroup.Client, "Stored" ) );
			var empty = new RemoteVaultSettingsManager();
			// A new vault with no named value at all leaves the server group empty instead of
			// throwing.
			empty.LoadSettingsFromVault( new Vault(), SettingsGroup.Server );
			Assert.Null( empty.GetNode( SettingsGroup.Server, "MFServer" ) );
		}

		[Fact]
		public void RegistryValuesAreReadOrNullAndSetWordsOptions()
		{
			// A fresh GUID per run keeps the key apart from other runs; DeleteSubKeyTree with
			// false does not throw if the key was never created.
			string key = "Software\\CyviRel.Tests." + Guid.NewGuid().ToString( "N" );
			using( var hklm = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 ) )
			{
				try
				{
					using( var written = hklm.CreateSubKey( key ) )
					{
						written.SetValue( "FormattingLocale", "fi-FI" );
						// Stored as DWORD 2; the options treat any nonzero number as true.
						written.SetValue( "PreconvertNumbers", 2, RegistryValueKind.DWord );
					}

					// ReadRegValue returns null both for a missing value and for a missing key,
					// rather than throwing.
					Assert.Equal( "fi-FI", RegistryHelper.ReadRegValue( RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.Reg32, key, "FormattingLocale" ).GetValue() );
					Assert.Null( RegistryHelper.ReadRegValue( RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.Reg32, key, "Missing" ) );
					Assert.Null( RegistryHelper.ReadRegValue( RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.Reg32, key + "\\Missing", "FormattingLocale" ) );

					// Any nonzero number turns preconversion on; a missing key changes nothing.
					var options = new Word.Options();
					options.ReadFromRegistry( key );
					Assert.Equal( "fi-FI", options.PreconversionCulture.Name );
					Assert.True( options.PreconvertNumbers );
					var defaults = new Word.Options();
					defaults.ReadFromRegistry( key + "\\Missing" );
					// A missing key leaves the defaults untouched: the current culture and no
					// preconversion.
					Assert.Equal( CultureInfo.CurrentCulture, defaults.PreconversionCulture );
					Assert.False( defaults.PreconvertNumbers );
				}
				finally
				{
					hklm.DeleteSubKeyTree( key, false );
				}
			}
		}
	}
}
