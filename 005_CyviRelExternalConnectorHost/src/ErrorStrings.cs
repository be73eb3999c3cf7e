/*
 * Supplies the connector host's error messages as fixed English texts from static properties;
 * several are composite format strings whose numbered slots the caller fills, for example through
 * string.Format.
 */
namespace CyviRel.ExternalConnectorHost
{
	/// <summary>
	/// The error texts of the connector host, by resource name.
	/// </summary>
	public static class ErrorStrings
	{
		public static string GroundLink_AccessDenied => "Access denied: the ground link shared secret is missing or wrong.";
		public static string GroundLink_CannotForgetConnectedApp => "A connected ground application cannot be forgotten. Disconnect it first.";
		public static string GroundLink_ConnectionClosed => "The ground link connection is closed.";
		public static string GroundLink_ExtensionMethodsNotSupported => "The remote service does not support extension methods.";
		public static string GroundLink_FileSignatureError => "The file's signature could not be verified.";
		/// <summary>
		/// One slot, {0}, takes the header key the message names.
		/// </summary>
		public static string GroundLink_HeaderKeyNonAscii => "The ground link header key '{0}' contains non-ASCII characters.";
		public static string GroundLink_RemoteCallCanceled => "The remote call was canceled because its connection closed.";
		public static string GroundLink_RemoteCallFailed => "The remote call failed.";
		/// <summary>
		/// {0} takes the call and {1} the time in milliseconds: the arguments "Ping" and 5000 give
		/// "The remote call Ping timed out after 5000 ms."
		/// </summary>
		public static string GroundLink_RemoteCallTimedOut => "The remote call {0} timed out after {1} ms.";
		public static string GroundLink_ServiceUnavailable => "The remote service is not available.";
		public static string GroundLink_ValidationErrors => "The configuration has validation errors.";
		public static string GroundLink_ZombieApplication => "The cloud vault no longer knows this ground application.";
		/// <summary>
		/// {0} takes the message size and {1} the limit, both in bytes.
		/// </summary>
		public static string MessageSizeExceeded => "The message size {0} bytes exceeds the ground link limit of {1} bytes.";
		/// <summary>
		/// {1} comes before {0} in the text, so the arguments ("Vault", "Save") read "to call Save
		/// on Vault".
		/// </summary>
		public static string NoAdminRights => "Administrator rights are needed to call {1} on {0}.";
	}
}
