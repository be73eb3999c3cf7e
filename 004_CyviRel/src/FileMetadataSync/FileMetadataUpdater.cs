/*
 * Provides a COM-visible entry point that picks a file-format updater by the file's extension and
 * runs it. The constructor installs an assembly-resolve handler and registers the Excel and Word
 * updaters in a map keyed by extension. Each call normalizes the extension, loads the server
 * settings on first use when the settings manager flag is on, and then dispatches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CyviRel.FileMetadataSync.FileFormats;

using MFAPI = CyviRelAPI;
using MV = CyviRel.Common.FlaggedFeatures;
using ST = CyviRel.Common.Settings;

namespace CyviRel.FileMetadataSync
{
	[GuidAttribute("D37BAD27-B57B-52CC-B726-5C5389E2FFEA")]
	[ComVisible(true)]
	public class FileMetadataUpdater : IFileMetadataUpdater
	{
		public FileMetadataUpdater()
		{
			// Resolves a requested assembly by its simple name to a DLL in this assembly's folder,
			// or returns this assembly itself when the full names match. Each constructed instance
			// adds one more handler.
			AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
			{
				string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string assemblyName = args.Name.Split(',')[0];
				string assemblyPath = Path.Combine(folderPath, assemblyName + ".dll");

				if (System.IO.File.Exists(assemblyPath))
				{
					return Assembly.LoadFrom(assemblyPath);
				}
				else if (Assembly.GetExecutingAssembly().FullName == args.Name)
				{
					return Assembly.GetExecutingAssembly();
				}
				return null;
			};

			AddUpdater(new Excel());
			AddUpdater(new Word());
		}

		private void AddUpdater(IFileUpdater updater)
		{
			foreach (string extension in updater.GetSupportedExtensions())
				updaters[extension] = updater;
		}

		private ST.RemoteVaultSettingsManager rvsm = null;
		private IDictionary<string, IFileUpdater> updaters = new Dictionary<string, IFileUpdater>();

		public bool UpdateFileMetadata(MFAPI.Vault vault, MFAPI.ObjVer objVer, string srcFile, string dstFile, bool failOnUnsupportedFile)
		{
			// Path.GetExtension returns an empty string for a name without an extension, and that
			// matches no updater. Case is folded, so "Report.XLSX" looks up ".xlsx".
			string extension = Path.GetExtension(srcFile);
			if (0 < extension.Length && extension[0] != '.')
				extension = "." + extension;
			extension = extension.ToLower();

			ST.ImmutableNode settings = null;
			if (MV.Server.SettingsManager)
			{
				// Settings are loaded once per instance, from the vault of the first call, and
				// later calls reuse them.
				if (null == rvsm)
				{
					rvsm = new ST.RemoteVaultSettingsManager();
					rvsm.LoadSettingsFromVault(vault, ST.SettingsGroup.Server);
				}
				settings = rvsm.GetNode(ST.SettingsGroup.Server, "MFServer.PDFConverter");
			}

			if (updaters.ContainsKey(extension))
			{
				bool bChanges = false;

				try
				{
					bChanges = updaters[extension].UpdateDocumentMetadata(vault, objVer, srcFile, dstFile, settings);
				}
				catch (Exception)
				{
					// When failOnUnsupportedFile is false, an updater exception is swallowed and
					// the call returns false.
					if (failOnUnsupportedFile)
						throw;
				}

				return bChanges;
			}

			if (failOnUnsupportedFile)
				throw new ApplicationException("Unrecognized extension: " + extension);

			return false;
		}
	}
}
