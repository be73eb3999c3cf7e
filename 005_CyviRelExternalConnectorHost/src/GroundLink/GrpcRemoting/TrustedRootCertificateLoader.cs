using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Reads the Windows trusted root store and writes its certificates as PEM text.
	/// </summary>
	public class TrustedRootCertificateLoader
	{
		/// <summary>
		/// Returns system root certificates in PEM format.
		/// </summary>
		/// <param name="includeMetadataComments"></param>
		/// <returns></returns>
		public string GetRootCertificatesAsPem( bool includeMetadataComments = false )
		{
			// Open a stream where we save the certificates.
#pragma warning disable CA2000 // Dispose objects before losing scope
			var buffer = new System.Text.StringBuilder();
#pragma warning restore CA2000 // Dispose objects before losing scope

			// Go through the certificates...
			foreach ( var cert in this.GetRootCertificates().Distinct() )
			{
				// Optional comment lines give a readable header before each certificate block.
				if ( includeMetadataComments )
				{
					// These lines begin with "#" so they sit outside the PEM markers.
					buffer.AppendLine( "# Issuer: " + cert.Issuer );
					buffer.AppendLine( "# Subject: " + cert.Subject );
					buffer.AppendLine( "# Label: " + cert.FriendlyName );
					buffer.AppendLine( "# Serial: " + cert.SerialNumber );
					buffer.AppendLine( "# SHA1 Fingerprint: " + cert.GetCertHashString() );
				}

				// Save to stream.
				buffer.AppendLine( this.ExportToPem( cert ) );
				// An empty line separates one certificate block from the next.
				buffer.AppendLine();
			}

			// Return to caller.
			return buffer.ToString();
		}

		/// <summary>
		/// Writes a single certificate in DER form as base64 between PEM markers.
		/// </summary>
		public string ExportToPem( X509Certificate cert )
		{
			var builder = new System.Text.StringBuilder();

			builder.AppendLine( "-----BEGIN CERTIFICATE-----" );
			// The base64 text is broken into lines of at most 76 characters.
			builder.AppendLine( Convert.ToBase64String( cert.Export( X509ContentType.Cert ), Base64FormattingOptions.InsertLineBreaks ) );
			builder.AppendLine( "-----END CERTIFICATE-----" );

			return builder.ToString();
		}
			

		/// <summary>
		/// Enumerates the root certificates known to Windows.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<X509Certificate2> GetRootCertificates()
		{
			// Open the store.
			var store = new X509Store( StoreName.Root );

			// Open as read only.
			store.Open( OpenFlags.ReadOnly );

			// Return the certificates.
			foreach ( var cert in store.Certificates )
				yield return cert;
		}
	}
}
