using System.Runtime.InteropServices;
using MFAPI = CyviRelAPI;

namespace CyviRel.FileMetadataSync
{
	/// <summary>
	/// A basic interface for updating file metadata.
	/// </summary>
	[GuidAttribute("25B22F76-67CE-5674-BC47-F285CFFCA39B")]
	[ComVisible(true)]
	public interface IFileMetadataUpdater
	{
		/// <summary>
		/// Returns true only when a copy with updated metadata was written to dstFile. With
		/// failOnUnsupportedFile set, unknown extensions and update errors throw.
		/// </summary>
		bool UpdateFileMetadata(MFAPI.Vault vault, MFAPI.ObjVer objVer, string srcFile, string dstFile, bool failOnUnsupportedFile);
	}
}
