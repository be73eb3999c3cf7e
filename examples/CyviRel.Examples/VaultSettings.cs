using System;
using CyviRel.VaultSettingsManager;
using CyviRelAPI;

namespace CyviRel.Examples
{
	/// <summary>
	/// `vault-settings <request>...`: the server's part for part 002. A stand-in vault with a user who
	/// has a login account; CoVaultSettingsManager created as the server creates its COM class and
	/// registered as the vault's handler of the built-in extension method; each request, a JSON array
	/// [domain, command, args...], runs through ExecuteExtensionMethod under that user; then the
	/// settings JSON and the client settings.
	/// </summary>
	static class VaultSettings
	{
		const string ExtensionMethod = "CyviRel.VaultSettings.BuiltInVaultExtensionMethod";

		const int UserId = 1;

		public static int Run( string[] args )
		{
			var vault = new Vault();
			vault.UserOperations.SetLoginAccountOfUser( UserId, "admin" );

			// The server creates the COM class by its type and calls it through its interface.
			var manager = (IVaultSettingsManager)Activator.CreateInstance( typeof( CoVaultSettingsManager ) );
			vault.ExtensionMethodOperations.RegisterHandler( ExtensionMethod,
				input => manager.ExecuteExtensionMethod( vault, UserId, ExtensionMethod, input ) );

			int result = 0;
			foreach( string request in args )
			{
				Console.WriteLine( "> " + request );
				try
				{
					Console.WriteLine( vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod( ExtensionMethod, request ) );
				}
				catch( Exception e )
				{
					Console.WriteLine( e.GetType().Name + ": " + e.Message );
					result = 1;
				}
			}
			Console.WriteLine( "GetSettingsJson: " + manager.GetSettingsJson( vault, UserId ) );
			Console.WriteLine( "GetClientSettings: " + manager.GetClientSettings( vault, UserId ) );
			return result;
		}
	}
}
