using System.Collections.Generic;
using MFAPI = CyviRelAPI;

using CyviRel.Common;
using CyviRel.Common.Settings;

namespace CyviRel.FileMetadataSync.FileFormats
{
	/// <summary>
	/// A basic interface for updating file metadata.
	/// </summary>
	internal interface IFileUpdater
	{
		/// <summary>
		/// Returns true only when metadata changed and the result was saved to dstFile. Settings
		/// may be null when the settings manager feature is off.
		/// </summary>
		bool UpdateDocumentMetadata(MFAPI.Vault vault, MFAPI.ObjVer objver, string srcFile, string dstFile, ImmutableNode settings);

		IEnumerable<string> GetSupportedExtensions();
	}
}
