using System;
using CyviRel.GroundLink;

namespace CyviRel.ExternalConnectorHost.GroundLink.GroundAgent
{
	// Until GroundAgent/GroundApplicationWrapper.cs joins the build, this holds the one member of
	// it that the cloud agent calls; the file goes when that one comes in.
	public class GroundApplicationWrapper
	{
		public static string GetRealFileName( FileDownloadInfo fdi )
		{
			if ( fdi == FileDownloadInfo.Extensibility )
				return "CyviRel.Extensibility.dll";

			throw new ArgumentOutOfRangeException( "fdi" );
		}
	}
}
