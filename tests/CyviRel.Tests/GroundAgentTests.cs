/*
 * Tests the ground side of the link: GroundApplicationWrapper hosting connector test doubles
 * loaded by path and class name, and GroundLinkRemotingClient talking to a cloud host run as a
 * separate process from the examples executable. Ground stores the agent settings in a vault and
 * starts the wrapper with a ClientDouble, so a test can link it to an in-process cloud double;
 * disposing it stops the wrapper and deletes its temporary folder. The remoting tests start
 * CloudProcess, wait on Connected and Disconnected counts through WaitUntil, and stop the client
 * in finally. The collection attribute keeps these tests from running in parallel with others of
 * that xUnit collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.Common.Types;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.GroundLink;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.GroundLink;
using CyviRel.ExternalConnectorHost.GroundLink.GroundAgent;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.GroundLink;
using CyviRel.Host;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static CyviRel.Tests.LinkTestHelpers;
using Strings = CyviRel.ExternalConnectorHost.Strings;

namespace CyviRel.Tests
{
	/// <summary>
	/// The ground agent as the ground's connector host runs it: GroundApplicationWrapper around a
	/// connector application (test doubles loaded by assembly path and class name), and
	/// GroundLinkRemotingClient linking to a cloud host in another process (the `groundlink`
	/// example's, which the end-to-end test runs whole).
	/// </summary>
	[Collection( "GroundLink channels" )]
	public class GroundAgentTests
	{
		/// <summary>
		/// Configuration password written into the ground's settings; Apply and Remove compare what
		/// they are given against it.
		/// </summary>
		const string Password = "pw";
		const string StatusType = "CyviRel.ExternalConnectorHost.GroundLink.GroundLinkStatusInfo";

		/// <summary>
		/// Climbs five folders from the test binaries and descends into the examples' Debug build
		/// for net48, which has to exist before these tests run.
		/// </summary>
		static readonly string Examples = Path.GetFullPath( Path.Combine( Path.GetDirectoryName( typeof( GroundAgentTests ).Assembly.Location ),
			"..", "..", "..", "..", "..", "examples", "CyviRel.Examples", "bin", "Debug", "net48", "CyviRel.Examples.exe" ) );

		/// <summary>Runs the examples' program with the arguments; the process is killed when disposed.</summary>
		static Process RunExamples( string arguments, bool input )
		{
			// Starts the current process's executable with the examples path as the first
			// argument; standard output is always redirected for the caller to read, standard
			// input only when asked.
			return Process.Start( new ProcessStartInfo( Process.GetCurrentProcess().MainModule.FileName, "\"" + Examples + "\" " + arguments )
			{
				UseShellExecute = false,
				RedirectStandardInput = input,
				RedirectStandardOutput = true
			} );
		}

		#region Test doubles

		/// <summary>A repository connector service recording the extension methods it runs.</summary>
		public class ServiceDouble : MarshalByRefObject, IRepositoryConnectorService, IService, IExtensionMethodTarget, IServiceCustomCommands
		{
			public Guid Guid { get; set; } = Guid.NewGuid();
			public string Name => "Service double";
			/// <summary>
			/// Access answers CheckExtensionMethodAccess, Validation is what ValidateConfiguration
			/// returns, and Calls keeps one "method input" entry per call, which the tests search
			/// by prefix.
			/// </summary>
			public bool Access = true;
			public string Validation = "[]";
			public readonly List<string> Calls = new List<string>();

			public IEnumerable<string> GetRepositoryConnectionIds( IOperationContext operationContext, bool refresh ) => new[] { "c1" };
			public IRepositoryConnection CreateRepositoryConnection( IOperationContext operationContext, string connectionId ) => throw new NotSupportedException();
			public bool CheckExtensionMethodAccess( IOperationContext operationContext, string instance, string method ) => this.Access;
			public List<object> GetServiceSubDomainCommandsAsObjects( string instance ) => new List<object>();

			public string ExecuteExtensionMethod( IOperationContext operationContext, string instance, string method, string input )
			{
				// A method name, a space and the raw input; for SaveConfiguration the JSON starts
				// at index 18.
				this.Calls.Add( method + " " + input );
				switch( method )
				{
					case "ValidateConfiguration": return this.Validation;
					case "GetConfiguration": return "stored";
					case "GetCommands": return "[]";
					// Any other method answers with one fromService directive, which leads the
					// wrapper's merged directives after an apply.
					default: return "{\"directives\":[{\"type\":\"fromService\"}]}";
				}
			}
		}

		/// <summary>A connector application that the ground link supports.</summary>
		public class SupportedApp : ApplicationBase, IAlternateVaultConfigurable
		{
			/// <summary>
			/// Returning true, together with offering a service, is what the wrapper needs; each of
			/// the three subclasses below breaks one condition.
			/// </summary>
			public bool IsAlternateVaultConfigurable => true;
			public void SetConfigurationVault( Vault vault ) { }
			public override IEnumerable<IService> Services => new IService[] { new ServiceDouble() };
		}

		public class NotAlternateVaultConfigurableApp : ApplicationBase
		{
			public override IEnumerable<IService> Services => new IService[] { new ServiceDouble() };
		}

		public class NoSupportedServicesApp : SupportedApp
		{
			public override IEnumerable<IService> Services => new IService[0];
		}

		public class UnlicensedApp : SupportedApp, ILicensedApplication
		{
			public void SetApplicationLicense( string license ) { }
			/// <summary>
			/// Reports an invalid licence, and the details string is expected as the status's
			/// LicenseError.
			/// </summary>
			public MFApplicationLicenseStatus GetApplicationLicenseStatus( string license = null ) => MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid;
			public string GetApplicationLicenseDetails( string license = null ) => "No licence key.";
		}

		/// <summary>A cloud agent in this process that offers a newer library.</summary>
		class CloudDouble : ICloudAgentV1
		{
			public byte[] File;
			public int Downloads;
			public CloudAgentPingResponse Ping( GroundClientPingInfo clientInfo = null ) => new CloudAgentPingResponse { RemoteApplicationFound = true };
			/// <summary>
			/// A version far above the ground's own makes the wrapper treat the cloud library as
			/// newer and download it.
			/// </summary>
			public string VersionRequest() => "99.0.0.0";
			public BinaryResponse FileDownload( FileDownloadInfo downloadInfo )
			{
				// Counts requests, so a test can tell whether a lock stopped the download before
				// it was asked for.
				this.Downloads++;
				return new BinaryResponse { Content = this.File };
			}
			public CallInformation[] RegisterGroundApplication( RemoteApplicationInfo info, GroundApplication groundApplication ) => new CallInformation[ 0 ];
			public void Disconnect( RemoteApplicationInfo info ) { }
		}

		/// <summary>A remoting client that records its starts and is linked by the test.</summary>
		class ClientDouble : GroundLinkRemotingClient
		{
			public int Starts;
			public override bool IsRunning { get; set; }
			public override event EventHandler<GrpcConnectionEventArgs> Connected;
			public override void Start( GrpcClientChannelSettings settings )
			{
				// Only records the start and marks the client running; no channel is opened.
				this.Starts++;
				this.IsRunning = true;
			}
			public override void Stop() => this.IsRunning = false;
			/// <summary>
			/// Sets CloudAgent and raises Connected by hand, so the wrapper's connect handling runs
			/// without any network.
			/// </summary>
			public void Link( ICloudAgentV1 agent )
			{
				this.CloudAgent = new CloudAgent( agent );
				this.Connected?.Invoke( this, new GrpcConnectionEventArgs( null ) );
			}
		}

		/// <summary>
		/// A ground host running a GroundApplicationWrapper around the application class, with the
		/// ground agent's settings stored in its vault.
		/// </summary>
		sealed class Ground : IDisposable
		{
			public readonly Vault Vault = new Vault( "Ground Vault", Guid.NewGuid() );
			public readonly ServerAccess Host = new ServerAccess( null );
			public readonly Guid AppGuid = Guid.NewGuid();
			public readonly string Folder = Path.Combine( Path.GetTempPath(), "groundagent-" + Guid.NewGuid().ToString( "N" ) );
			public readonly GroundApplicationWrapper Wrapper;
			public readonly ClientDouble Client = new ClientDouble();

			public Ground( Type application, GrpcClientChannelSettings channel = null )
			{
				var settings = new GroundAgentSettings
				{
					Enabled = true,
					Channel = channel ?? new GrpcClientChannelSettings { NetworkAddress = "127.0.0.1", Endpoint = 1, Secure = false, VaultGuid = Guid.NewGuid().ToString( "B" ), SharedSecret = "s" },
					ConfigurationPassword = Password
				};
				// Serialized into the GroundAgent value under the named value type that
				// SettingsHelper uses for these settings.
				var values = new NamedValues();
				values[ "GroundAgent" ] = JsonConvert.SerializeObject( settings );
				this.Vault.NamedValueStorageOperations.SetNamedValues( SettingsHelper<GroundAgentSettings>.NamedValueType, "CyviRel.Settings", values );

				Directory.CreateDirectory( this.Folder );
				// The wrapper gets the ClientDouble as its remoting client, so link starts are
				// counted instead of opening a channel.
				this.Wrapper = new GroundApplicationWrapper( new GroundApplicationFactory( application.Assembly.Location, application.FullName ), null, this.Client );
				// The application path sits inside the temporary folder; the cached cloud library
				// is expected in that folder, beside Extensions.
				this.Host.Start( this.Wrapper, new ApplicationContext( this.AppGuid, "Connector", this.Vault, this.Host )
				{
					ApplicationInfo = new ApplicationInfo { Guid = this.AppGuid, Version = "1.0" },
					Path = Path.Combine( this.Folder, "Extensions" )
				} );
			}

			/// <summary>
			/// Fetched from the host anew on every read.
			/// </summary>
			public GroundLinkStatusInfo Status => (GroundLinkStatusInfo) this.Host.ApplicationExtensions.GetApplicationExtension( this.AppGuid, StatusType, null, null );

			public void Dispose()
			{
				// The wrapper is stopped before its folder is deleted.
				this.Host.Stop( this.Wrapper );
				Directory.Delete( this.Folder, true );
			}
		}

		#endregion

		[Theory]
		[InlineData( "" )]
		[InlineData( " --vault-listener" )]
		public async Task TheLinkRunsEndToEndAcrossTwoProcesses( string listener )
		{
			// An empty argument runs the plain groundlink example; the other case adds
			// --vault-listener.
			using( var run = RunExamples( "groundlink" + listener, false ) )
			{
				var output = run.StandardOutput.ReadToEndAsync();
				// ReadToEndAsync finishes when the process closes its output; if the 120-second
				// delay finishes first, the process is killed and the test fails.
				var finished = await Task.WhenAny( output, Task.Delay( 120 * 1000 ) ) == output;
				if( !finished )
					run.Kill();
				Assert.True( finished, "groundlink did not finish." );
				var text = await output;
				run.WaitForExit();
				// The whole output is the failure message, so a nonzero exit shows the example's
				// log.
				Assert.True( run.ExitCode == 0, text );

				// Registered with the cloud, which lists the sample's service as connected and
				// reaches its extension method on the ground.
				Assert.Contains( "\"Flags\": 3", text );
				// [^}]* cannot cross a closing brace, so IsConnected true has to be in the same
				// JSON object as the service's name.
				Assert.Matches( "\"Name\": \"Sample repository connector\",[^}]*\"IsConnected\": true", text );
				// The process id in the greeting shows the answer came from the example's own
				// process.
				Assert.Contains( "Hello cloud, from the sample connector in process " + run.Id, text );
				Assert.Contains( "called in \"Cloud Vault\"", text );
			}
		}

		[Fact]
		public void SavingStagesTheConfigurationWhichReadsBackAndAddsCommandsAndAWarning()
		{
			using( var ground = new Ground( typeof( SupportedApp ) ) )
			{
				var service = new ServiceDouble();
				// Calls through the access check with instance c1, serializing the input or
				// passing null when there is none.
				string Call( string method, object input = null ) => ground.Wrapper.ExecuteExtensionMethodWithAccessCheck( null, service, "c1", method, input == null ? null : JsonConvert.SerializeObject( input ) );

				// Before anything is staged, reads and commands are the service's own but Apply.
				Assert.Equal( "stored", Call( "GetConfiguration" ) );
				// Before staging only GroundApply is offered; GroundDiscard is added once
				// something is staged.
				Assert.Equal( new[] { "GroundApply" }, JArray.Parse( Call( "GetCommands" ) ).Select( c => (string) c[ "id" ] ) );

				// A configuration with validation errors is refused and not staged.
				service.Validation = "[{\"type\":\"Error\"}]";
				// An Error finding from the service's validation makes the save throw; a Warning,
				// as below, still lets it stage.
				Assert.Throws<ApplicationException>( () => Call( "SaveConfiguration", new { text = "bad" } ) );
				service.Validation = "[{\"type\":\"Warning\"}]";
				var saved = JObject.Parse( Call( "SaveConfiguration", new { text = "staged" } ) );
				Assert.Equal( new[] { "updateCommands", "refreshDashboard" }, saved[ "directives" ].Select( d => (string) d[ "type" ] ) );
				// The save is staged in the wrapper and not forwarded: the service saw no
				// SaveConfiguration call.
				Assert.DoesNotContain( service.Calls, c => c.StartsWith( "SaveConfiguration" ) );
				Assert.True( ground.Status.Connections[ "c1" ].HasStagedConfig );

				Assert.Equal( "staged", Call( "GetConfiguration" ) );
				Assert.Equal( new[] { "GroundApply", "GroundDiscard" }, JArray.Parse( Call( "GetCommands" ) ).Select( c => (string) c[ "id" ] ) );
				var findings = JArray.Parse( Call( "ValidateConfiguration" ) );
				// Two findings: the service's warning, then the wrapper's staged-configuration
				// notice appended last.
				Assert.Equal( 2, findings.Count );
				Assert.Equal( Strings.GroundLink_StagedConfigurationIssue, (string) findings[ 1 ][ "message" ] );

				// Without access nothing runs.
				service.Access = false;
				// With access denied even a read throws UnauthorizedAccessException.
				Assert.Throws<UnauthorizedAccessException>( () => Call( "GetConfiguration" ) );
			}
		}

		[Fact]
		public void ApplyDiscardAndRemoveKeepTheStagingAndPasswordRules()
		{
			using( var ground = new Ground( typeof( SupportedApp ) ) )
			{
				var service = new ServiceDouble();
				JObject Call( string method, object input = null ) => JObject.Parse( ground.Wrapper.ExecuteExtensionMethodWithAccessCheck( null, service, "c1", method, input == null ? null : JsonConvert.SerializeObject( input ) ) );
				string Message( JObject response ) => (string) response[ "directives" ].Single( d => (string) d[ "type" ] == "showMessage" )[ "message" ];

				// With nothing staged, even the right password only shows a message.
				Assert.Equal( Strings.GroundLink_NothingToApply, Message( Call( "GroundApply", new { password = Password } ) ) );
				Call( "SaveConfiguration", new { text = "staged" } );

				// The password is asked for with the prompt page, and a wrong one is refused.
				var prompt = (string) Call( "GroundApply" )[ "directives" ].Single( d => (string) d[ "type" ] == "showModalDashboard" )[ "content" ];
				// The prompt page has its %SRCDATA% placeholder filled with JSON that asks for a
				// password and calls GroundApply back.
				Assert.DoesNotContain( "%SRCDATA%", prompt );
				Assert.Contains( "\"Password\":true", prompt );
				Assert.Contains( "\"method\":\"GroundApply\"", prompt );
				Assert.Equal( Strings.GroundLink_IncorrectPassword, Message( Call( "GroundApply", new { password = "wrong" } ) ) );
				// A wrong password leaves the service untouched.
				Assert.DoesNotContain( service.Calls, c => c.StartsWith( "SaveConfiguration" ) );

				// The right one saves the staged text through the service and clears the staging.
				var applied = Call( "GroundApply", new { password = Password } );
				// Substring(18) skips the 17-letter "SaveConfiguration" and the space, leaving the
				// JSON input whose text should be the staged text.
				Assert.Contains( service.Calls, c => c.StartsWith( "SaveConfiguration" ) && JObject.Parse( c.Substring( 18 ) )[ "text" ].ToString() == "staged" );
				// The service's own directive comes first, then the wrapper's command update,
				// dashboard refresh and configuration reload.
				Assert.Equal( new[] { "fromService", "updateCommands", "refreshDashboard", "loadConfiguration" }, applied[ "directives" ].Select( d => (string) d[ "type" ] ) );
				// After applying, reads go to the service again, which answers "stored".
				Assert.Equal( "stored", ground.Wrapper.ExecuteExtensionMethodWithAccessCheck( null, service, "c1", "GetConfiguration", null ) );
				Assert.False( ground.Status.Connections[ "c1" ].HasStagedConfig );

				// Discarding clears the staging and loads the service's configuration.
				Call( "SaveConfiguration", new { text = "staged again" } );
				var discarded = Call( "GroundDiscard" );
				// Discarding answers with the service's configuration for the client to load.
				Assert.Equal( "stored", (string) discarded[ "directives" ].Single( d => (string) d[ "type" ] == "loadConfiguration" )[ "configuration" ] );
				Assert.Equal( Strings.GroundLink_NothingToApply, Message( Call( "GroundApply", new { password = Password } ) ) );

				// Removing asks for the password, refuses a wrong one and clears the staging with the right one.
				Call( "SaveConfiguration", new { text = "staged once more" } );
				// Without a password, RemoveConfiguration answers with a prompt page that calls
				// RemoveConfiguration back.
				Assert.Contains( "\"method\":\"RemoveConfiguration\"", (string) Call( "RemoveConfiguration" )[ "directives" ][ 0 ][ "content" ] );
				Assert.Equal( Strings.GroundLink_IncorrectPassword, Message( Call( "RemoveConfiguration", new { password = "wrong" } ) ) );
				Call( "RemoveConfiguration", new { password = Password } );
				Assert.Contains( service.Calls, c => c.StartsWith( "RemoveConfiguration" ) );
				Assert.Equal( Strings.GroundLink_NothingToApply, Message( Call( "GroundApply", new { password = Password } ) ) );
			}
		}

		[Fact]
		public void AnUnsupportedApplicationIsIncompatibleAndTheLinkStaysClosed()
		{
			using( var ground = new Ground( typeof( SupportedApp ) ) )
			{
				// A supported application starts the link once.
				Assert.Equal( 1, ground.Client.Starts );
				Assert.False( ground.Status.HasFlag( GroundLinkStatusFlags.Incompatible ) );
			}
			// Each unsupported type is paired with the specific error expected after the general
			// not-supported one.
			foreach( var unsupported in new[] {
				Tuple.Create( typeof( NotAlternateVaultConfigurableApp ), Strings.GroundLink_IAlternateVaultConfigurableNotImplemented ),
				Tuple.Create( typeof( NoSupportedServicesApp ), Strings.GroundLink_AppHasNoSupportedServices ),
				Tuple.Create( typeof( UnlicensedApp ), Strings.GroundLink_InvalidAppLicense ) } )
			{
				using( var ground = new Ground( unsupported.Item1 ) )
				{
					// An incompatible application never starts the link.
					Assert.Equal( 0, ground.Client.Starts );
					var status = ground.Status;
					Assert.True( status.HasFlag( GroundLinkStatusFlags.Incompatible ) );
					Assert.Equal( new[] { Strings.GroundLink_AppNotSupported, unsupported.Item2 }, status.Errors );
					// Only the unlicensed application reports its licence details as LicenseError.
					Assert.Equal( unsupported.Item1 == typeof( UnlicensedApp ) ? "No licence key." : null, status.LicenseError );
				}
			}
		}

		[Fact]
		public void ANewerCloudVersionIsDownloadedOnceAndAsksForARestart()
		{
			using( var ground = new Ground( typeof( SupportedApp ) ) )
			{
				// Where the wrapper keeps a downloaded cloud library.
				var cached = Path.Combine( ground.Folder, "cloud.Extensibility.dll" );
				var cloud = new CloudDouble();

				// A file signed with another key is removed again.
				cloud.File = File.ReadAllBytes( typeof( JsonConvert ).Assembly.Location );
				// Linking runs the version check; the downloaded Newtonsoft.Json bytes are signed
				// with another key, so the file is deleted and no restart is requested.
				ground.Client.Link( cloud );
				Assert.False( File.Exists( cached ) );
				Assert.Equal( 0, ground.Host.RestartRequests );

				// One with the ground's key stays, and the host is asked to restart.
				cloud.File = File.ReadAllBytes( typeof( IAlternateVaultConfigurable ).Assembly.Location );
				// The bytes of the ground's own Extensibility assembly carry the expected key, so
				// they are kept and one restart is requested.
				ground.Client.Link( cloud );
				Assert.Equal( cloud.File, File.ReadAllBytes( cached ) );
				Assert.Equal( 1, ground.Host.RestartRequests );
				// The download's lock file is removed once the download is done.
				Assert.False( File.Exists( cached + ".lock" ) );

				// While another download's lock is fresh, none starts.
				File.Delete( cached );
				// A lock holding the current UTC file time counts as fresh.
				File.WriteAllText( cached + ".lock", DateTime.UtcNow.ToFileTimeUtc().ToString() );
				ground.Client.Link( cloud );
				// Three links but two downloads: the fresh lock stops the third before
				// FileDownload is called.
				Assert.Equal( 2, cloud.Downloads );
				Assert.False( File.Exists( cached ) );
				Assert.Equal( 1, ground.Host.RestartRequests );
			}
		}

		/// <summary>A cloud host of the groundlink example, in its own process.</summary>
		sealed class CloudProcess : IDisposable
		{
			readonly Process process;

			public CloudProcess( Guid vaultGuid, int vaultServerPort, int linkPort )
			{
				// The cloud host gets the vault GUID and both ports on its command line, with its
				// input redirected.
				this.process = RunExamples( "groundlink --cloud-host " + vaultGuid + " " + vaultServerPort + " " + linkPort, true );
				// Blocks until the host prints ready, so the link port is listening before the
				// client starts.
				Assert.Equal( "ready", this.process.StandardOutput.ReadLine() );
			}

			public void Dispose()
			{
				if( !this.process.HasExited )
					this.process.Kill();
				// Waiting for exit after the kill lets the next CloudProcess reuse the same ports.
				this.process.WaitForExit();
				this.process.Dispose();
			}
		}

		/// <summary>
		/// One-second reconnect and keep-alive intervals make drops and reconnects show quickly.
		/// </summary>
		static GrpcClientChannelSettings Channel( Guid vaultGuid, int port ) => new GrpcClientChannelSettings
		{
			NetworkAddress = "127.0.0.1",
			Endpoint = port,
			Secure = false,
			VaultGuid = vaultGuid.ToString( "B" ),
			SharedSecret = "groundlink-example-secret",
			ReconnectIntervalSeconds = 1,
			KeepAliveIntervalSeconds = 1
		};

		[Fact]
		public void TheRemotingClientReconnectsAfterTheCloudDropsTheConnection()
		{
			var vaultGuid = Guid.NewGuid();
			// The same two ports are used for both cloud processes, so the client's unchanged
			// settings reach the second one.
			int vaultServerPort = FreePort(), linkPort = FreePort(), connects = 0, disconnects = 0;
			var client = new GroundLinkRemotingClient();
			// The counters use Interlocked because the handlers may run on threads other than the
			// test's.
			client.Connected += ( s, e ) => Interlocked.Increment( ref connects );
			client.Disconnected += ( s, e ) => Interlocked.Increment( ref disconnects );
			try
			{
				using( new CloudProcess( vaultGuid, vaultServerPort, linkPort ) )
				{
					// Keep-alive pings would find no application registered: none is sent here.
					var settings = Channel( vaultGuid, linkPort );
					settings.KeepAliveIntervalSeconds = 60;
					client.Start( settings );
					WaitUntil( () => connects == 1, "the link" );
					Assert.False( string.IsNullOrEmpty( client.CloudAgent.VersionRequest() ) );
				}
				// Leaving the using kills the cloud process; the client then reports one
				// disconnect and a last error.
				WaitUntil( () => disconnects == 1 && client.LastError != null, "the drop" );
				Assert.False( client.IsConnected );

				using( new CloudProcess( vaultGuid, vaultServerPort, linkPort ) )
				{
					WaitUntil( () => connects == 2, "the reconnect" );
					// Reconnecting clears LastError.
					Assert.Null( client.LastError );
					Assert.False( string.IsNullOrEmpty( client.CloudAgent.VersionRequest() ) );
					// Stopped inside the using so the client is down before the cloud process is
					// killed; finally stops it again if anything failed earlier.
					client.Stop();
				}
			}
			finally
			{
				client.Stop();
			}
		}

		/// <summary>Runs at once what is scheduled without a delay.</summary>
		class AtOnce : Debouncer
		{
			/// <summary>
			/// Work scheduled with a delay is dropped, so only immediate work runs, synchronously
			/// on the caller's thread.
			/// </summary>
			public override void Schedule( Action action, int delayMilliseconds )
			{
				if( delayMilliseconds == 0 )
					action();
			}
		}

		/// <summary>Stops the client while it makes the cloud agent, which then answers in this process.</summary>
		class StoppingOperations : RemotingServicesOperations
		{
			public GroundLinkRemotingClient Client;

			public override T CreateRemoteObject<T>( string uri )
			{
				// Stopping the client here, while it is creating the cloud agent, races Stop
				// against a connect in progress.
				this.Client.Stop();
				// The agent answers in this process, so no network is needed.
				return (T) (object) new CyviRel.ExternalConnectorHost.GroundLink.CloudAgent.CloudAgentApplication();
			}
		}

		[Fact]
		public void TheRemotingClientStoppedWhileConnectingKeepsNoCloudAgent()
		{
			var operations = new StoppingOperations();
			// With AtOnce, Start makes its connect attempt synchronously, so the asserts come
			// after the whole attempt.
			var client = operations.Client = new GroundLinkRemotingClient( null, null, operations, new AtOnce() );
			client.Start( Channel( Guid.NewGuid(), FreePort() ) );
			Assert.False( client.IsRunning );
			Assert.False( client.IsConnected );
		}

		[Fact]
		public void TheRemotingClientKeepsALinkWhosePingTimedOutWhileMessagesArrive()
		{
			var vaultGuid = Guid.NewGuid();
			int vaultServerPort = FreePort(), linkPort = FreePort(), connects = 0, disconnects = 0;
			var client = new GroundLinkRemotingClient();
			client.Connected += ( s, e ) => Interlocked.Increment( ref connects );
			client.Disconnected += ( s, e ) => Interlocked.Increment( ref disconnects );
			try
			{
				using( new CloudProcess( vaultGuid, vaultServerPort, linkPort ) )
				{
					var settings = Channel( vaultGuid, linkPort );
					// A 60-second reconnect interval keeps a closed link from reopening during the
					// test.
					settings.ReconnectIntervalSeconds = 60;
					client.Start( settings );
					WaitUntil( () => connects == 1, "the link" );

					// From now on every ping times out at once.
					settings.Timeouts = new TimeoutSettings { MethodTimeouts = new[] { new TimeoutSettings.MethodTimeout { Name = "CloudAgentApplication.Ping()", Timeout = 0 } } };
					// A zero timeout for Ping makes every keep-alive ping fail at once;
					// UpdateSafeSettings applies it to the running client.
					client.UpdateSafeSettings( settings );
					// For 3.5 seconds a call every 100 ms keeps messages arriving, so failed pings
					// across several one-second keep-alive intervals must not close the link.
					var until = DateTime.Now.AddSeconds( 3.5 );
					while( DateTime.Now < until )
					{
						client.CloudAgent.VersionRequest();
						Thread.Sleep( 100 );
					}
					Assert.Equal( 0, disconnects );
					Assert.True( client.IsConnected );

					// Once nothing arrives within the keep-alive interval, the link is closed.
					WaitUntil( () => disconnects == 1 && client.LastError != null, "the close", 10 );
					// The last error names the ping that closed the link.
					Assert.Contains( "Ping", client.LastError );
				}
			}
			finally
			{
				// Stops the client however the test ended.
				client.Stop();
			}
		}
	}
}
