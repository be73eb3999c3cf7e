using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.GroundLink;
using CyviRel.ExternalConnectorHost.GroundLink.CloudAgent;
using CyviRel.ExternalConnectorHost.GroundLink.GroundAgent;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.ExternalConnectorHost.RemotingServices;
using CyviRel.Host;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.Examples
{
	/// <summary>
	/// The ground link (parts 001 and 005) in two processes, as it runs. This process is the
	/// ground's connector host: it starts the cloud's connector host as a second process (this
	/// program with --cloud-host), runs GroundAgentApplication and a GroundApplicationWrapper around
	/// the sample connector application, waits for the link, prints the ground status, the cloud's
	/// remote services, an extension method the cloud calls through the link and the ground
	/// agent's dashboard, and stops both hosts.
	/// </summary>
	public static class GroundLink
	{
		const string SharedSecret = "groundlink-example-secret";

		public static int Run( string[] args )
		{
			var viaListener = args.Contains( "--vault-listener" );
			if( args.Length > 0 && args[ 0 ] == "--cloud-host" )
				return GroundLinkCloudHost.Run( Guid.Parse( args[ 1 ] ), int.Parse( args[ 2 ] ), int.Parse( args[ 3 ] ), viaListener, SharedSecret );

			var cloudVaultGuid = Guid.NewGuid();
			var vaultServerPort = FreePort();
			var linkPort = FreePort();
			using( var cloud = GroundLinkCloudHost.Start( cloudVaultGuid, vaultServerPort, linkPort, viaListener ) )
			{
				var vault = new Vault( "Ground Vault", Guid.NewGuid() );
				WriteGroundAgentSettings( vault, cloudVaultGuid, vaultServerPort, linkPort );
				var host = new ServerAccess( null );

				// The connector host creates its applications by assembly and class name.
				var agent = (ApplicationBase) typeof( GroundApplicationWrapper ).Assembly.CreateInstance( "CyviRel.ExternalConnectorHost.GroundLink.GroundAgent.GroundAgentApplication" );
				var agentGuid = ( (IService) agent ).Guid;
				host.Start( agent, new ApplicationContext( agentGuid, "Ground Agent", vault, host ) );

				var sample = typeof( GroundLinkSampleApplication );
				var wrapper = new GroundApplicationWrapper( new GroundApplicationFactory( sample.Assembly.Location, sample.FullName ) );
				var appFolder = Path.Combine( Path.GetTempPath(), "cyvirel-groundlink-" + Process.GetCurrentProcess().Id );
				host.Start( wrapper, new ApplicationContext( GroundLinkSampleApplication.AppGuid, "Sample Connector", vault, host )
				{
					ApplicationInfo = new ApplicationInfo { Guid = GroundLinkSampleApplication.AppGuid, Version = "1.0.0.0", Description = "The ground link sample", Publisher = "CyviRel examples" },
					Path = Path.Combine( appFolder, "Extensions" ),
					TempPath = Path.GetTempPath()
				} );
				try
				{
					var status = WaitForLink( host, cloud );
					Console.WriteLine( "Ground status (GroundLinkStatusInfo):" );
					Console.WriteLine( JsonConvert.SerializeObject( status, Formatting.Indented ) );
					Console.WriteLine();
					Console.WriteLine( "Cloud's remote services (GetStatusInfoForRemoteServices):" );
					Console.WriteLine( JToken.Parse( cloud.Ask( "status" ) ).ToString( Formatting.Indented ) );
					Console.WriteLine();
					Console.WriteLine( "Extension method \"Hello\" called by the cloud on the remote service, answered through the link:" );
					Console.WriteLine( cloud.Ask( "call Hello {\"name\":\"cloud\"}" ) );
					Console.WriteLine();
					Console.WriteLine( "Ground agent's dashboard:" );
					Console.WriteLine( ( (IExtensionMethodTarget) agent ).ExecuteExtensionMethod( new OperationContext { TransactionVault = vault }, "", "GetDashboard",
						JsonConvert.SerializeObject( new Dictionary<string, string> { [ "domainPath" ] = agentGuid.ToString( "D" ) } ) ) );
				}
				finally
				{
					host.Stop( wrapper );
					host.Stop( agent );
					cloud.Ask( "quit" );
				}
				return cloud.WaitForExit();
			}
		}

		/// <summary>
		/// The ground agent's settings as its admin saves them: the link to the cloud host's port,
		/// and the cloud vault's server on this machine.
		/// </summary>
		static void WriteGroundAgentSettings( Vault vault, Guid cloudVaultGuid, int vaultServerPort, int linkPort )
		{
			var settings = new GroundAgentSettings
			{
				Enabled = true,
				Channel = new GrpcClientChannelSettings
				{
					NetworkAddress = "127.0.0.1",
					Endpoint = linkPort,
					Secure = false,
					VaultGuid = cloudVaultGuid.ToString( "B" ).ToUpperInvariant(),
					SharedSecret = SharedSecret,
					ReconnectIntervalSeconds = 5,
					KeepAliveIntervalSeconds = 30
				},
				CloudVault = new CyviRelConnectionConfiguration { ProtocolSequence = "ncacn_ip_tcp", NetworkAddress = "127.0.0.1", Endpoint = vaultServerPort },
				ConfigurationPassword = "groundlink"
			};
			var values = new NamedValues();
			values[ "GroundAgent" ] = JsonConvert.SerializeObject( settings );
			vault.NamedValueStorageOperations.SetNamedValues( SettingsHelper<GroundAgentSettings>.NamedValueType, "CyviRel.Settings", values );
		}

		/// <summary>
		/// Waits until the wrapper is registered with the cloud agent and the cloud lists its
		/// service as connected; answers the wrapper's status.
		/// </summary>
		static GroundLinkStatusInfo WaitForLink( ServerAccess host, GroundLinkCloudHost cloud )
		{
			var until = DateTime.Now.AddSeconds( 60 );
			while( true )
			{
				var status = (GroundLinkStatusInfo) host.ApplicationExtensions.GetApplicationExtension( GroundLinkSampleApplication.AppGuid, "CyviRel.ExternalConnectorHost.GroundLink.GroundLinkStatusInfo", null, null );
				if( status.HasFlag( GroundLinkStatusFlags.Connected ) && cloud.Ask( "connected" ) == "true" )
					return status;
				if( DateTime.Now > until )
					throw new TimeoutException( "The ground link did not come up: " + status.LastConnectionError + string.Join( "; ", status.Errors ) );
				Thread.Sleep( 200 );
			}
		}

		internal static int FreePort()
		{
			var listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			var port = ( (IPEndPoint) listener.LocalEndpoint ).Port;
			listener.Stop();
			return port;
		}
	}
}
