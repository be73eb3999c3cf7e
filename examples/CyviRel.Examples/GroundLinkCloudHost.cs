using System;
using System.Diagnostics;
using System.Linq;
using CyviRel.ExternalConnectorHost.ApplicationHosting;
using CyviRel.ExternalConnectorHost.GroundLink.CloudAgent;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.ExternalConnectorHost.RemotingServices;
using CyviRel.Host;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;

namespace CyviRel.Examples
{
	/// <summary>
	/// The cloud's connector host of the `groundlink` command, in a process of its own: the cloud
	/// vault (its server reached on 127.0.0.1) and CloudAgentApplication, listening for ground
	/// agents on a 127.0.0.1 port through its dedicated gRPC server or through the vault server's
	/// ground link listener. It prints "ready", then answers one line per line of standard input:
	/// "connected", "status", "call &lt;method&gt; &lt;input&gt;" and "quit".
	/// </summary>
	public sealed class GroundLinkCloudHost : IDisposable
	{
		private readonly Process process;

		private GroundLinkCloudHost( Process process )
		{
			this.process = process;
		}

		/// <summary>
		/// Starts the cloud host as a second process of this program and waits until it listens.
		/// </summary>
		public static GroundLinkCloudHost Start( Guid vaultGuid, int vaultServerPort, int linkPort, bool viaListener )
		{
			var self = typeof( GroundLinkCloudHost ).Assembly.Location;
			var arguments = "groundlink --cloud-host " + vaultGuid + " " + vaultServerPort + " " + linkPort + ( viaListener ? " --vault-listener" : "" );
			var underMono = Type.GetType( "Mono.Runtime" ) != null;
			var start = new ProcessStartInfo( underMono ? Process.GetCurrentProcess().MainModule.FileName : self, underMono ? "\"" + self + "\" " + arguments : arguments )
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			var cloud = new GroundLinkCloudHost( Process.Start( start ) );
			var ready = cloud.process.StandardOutput.ReadLine();
			if( ready != "ready" )
			{
				cloud.Dispose();
				throw new InvalidOperationException( "The cloud host did not start: " + ready );
			}
			return cloud;
		}

		/// <summary>
		/// Sends a request line and answers the cloud host's line.
		/// </summary>
		public string Ask( string request )
		{
			this.process.StandardInput.WriteLine( request );
			return this.process.StandardOutput.ReadLine();
		}

		public int WaitForExit()
		{
			this.process.WaitForExit();
			return this.process.ExitCode;
		}

		public void Dispose()
		{
			if( !this.process.HasExited )
				this.process.Kill();
			this.process.Dispose();
		}

		/// <summary>
		/// Runs the cloud host in this process until "quit" or the end of standard input.
		/// </summary>
		public static int Run( Guid vaultGuid, int vaultServerPort, int linkPort, bool viaListener, string sharedSecret )
		{
			var vault = new Vault( "Cloud Vault", vaultGuid );
			var vaultServer = VaultServer.Listen( vaultServerPort );
			var settings = new CloudAgentSettings
			{
				Enabled = true,
				ReinitializationDelaySeconds = 0,
				RemotingService = new GrpcRemotingServiceSettings
				{
					UseDedicatedVaultServer = !viaListener,
					VaultServer = new GrpcServerSettings { Host = "127.0.0.1", Endpoint = linkPort },
					SharedSecrets = new[] { sharedSecret }
				}
			};
			var values = new NamedValues();
			values[ "CloudAgent" ] = JsonConvert.SerializeObject( settings );
			vault.NamedValueStorageOperations.SetNamedValues( SettingsHelper<CloudAgentSettings>.NamedValueType, "CyviRel.Settings", values );

			// The vault server's ground link listener is on the same port; the cloud agent uses it
			// only when it does not run its dedicated server.
			var host = new ServerAccess( new ServerVaultDataAccess( linkPort ) );
			var agent = new CloudAgentApplication();
			host.Start( agent, new ApplicationContext( CloudAgentApplication.AppGuid, "Cloud Agent", vault, host ) );
			Console.WriteLine( "ready" );
			try
			{
				string line;
				while( ( line = Console.ReadLine() ) != null && line != "quit" )
				{
					try
					{
						Console.WriteLine( Answer( agent, vault, line ) );
					}
					catch( Exception e )
					{
						Console.WriteLine( "error: " + e.GetBaseException().Message.Replace( "\n", " " ) );
					}
				}
			}
			finally
			{
				host.Stop( agent );
				vaultServer.Stop();
			}
			Console.WriteLine( "stopped" );
			return 0;
		}

		private static string Answer( CloudAgentApplication agent, Vault vault, string line )
		{
			var words = line.Split( new[] { ' ' }, 3 );
			switch( words[ 0 ] )
			{
				case "connected":
					return agent.GetKnownServices().Any( s => s.IsConnected ) ? "true" : "false";
				case "status":
					return JsonConvert.SerializeObject( agent.GetStatusInfoForRemoteServices().ToArray() );
				case "call":
					var service = agent.GetKnownServices().First( s => s.IsConnected );
					var connectionId = service.GetRepositoryConnectionIds( null, false ).First();
					return service.ExecuteExtensionMethod( new OperationContext { TransactionVault = vault }, connectionId, words[ 1 ], words.Length > 2 ? words[ 2 ] : "" );
				default:
					return "error: unknown request " + words[ 0 ];
			}
		}
	}
}
