/*
 * Drives the ground agent application through the calls the admin client makes. The constructor
 * builds it with GroundApplicationFactory from the settings assembly's path and the class name,
 * and each test sends extension methods whose JSON input carries the node's domainPath. Written
 * configuration lands in the admin named value "GroundAgent" under "CyviRel.Settings", which
 * Stored reads back raw to check how the password is kept. The ServerAccess is shared:
 * applications the tests start on it observe reinitialization or publish the status extensions
 * that the dashboard renders. Results are checked as JSON or against HTML-encoded resource
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectorHost.GroundLink;
using CyviRel.ExternalConnectorHost.GroundLink.GroundAgent;
using CyviRel.Host;
using CyviRel.VAF.Configuration.AdminConfigurations;
using CyviRelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Strings = CyviRel.ExternalConnectorHost.Strings;

namespace CyviRel.Tests
{
	/// <summary>
	/// Part 005's ground agent admin: GroundAgentApplication created as the host creates it and
	/// called through its extension methods as the admin's client calls it.
	/// </summary>
	public class GroundAgentAdminTests
	{
		/// <summary>
		/// Full name of the class the factory creates from the assembly that holds
		/// GroundAgentSettings.
		/// </summary>
		const string AppClass = "CyviRel.ExternalConnectorHost.GroundLink.GroundAgent.GroundAgentApplication";
		/// <summary>
		/// Parsed as the application's GUID and sent as domainPath; GetDomain reports it back as
		/// the node id and as the read source's service and applicationGuid.
		/// </summary>
		const string DomainPath = "2d3b57a0-4f72-41dc-91ff-3302339aff09";
		const string CloudVaultGuid = "{0D2A1F3C-6B7E-4C5D-9A8B-1E2F3A4B5C6D}";

		readonly Vault vault = new Vault( "Ground", Guid.NewGuid() );
		/// <summary>
		/// One host for the agent and for every application the tests start, which is how published
		/// statuses and reinitialization reach the agent and the probe.
		/// </summary>
		readonly ServerAccess serverAccess = new ServerAccess( null );
		readonly IExtensionMethodTarget agent;

		public GroundAgentAdminTests()
		{
			var context = new ApplicationContext( Guid.Parse( DomainPath ), "Ground Link Proxy", this.vault, this.serverAccess );
			var factory = new GroundApplicationFactory( typeof( GroundAgentSettings ).Assembly.Location, AppClass );
			// The operation context is made fresh for each call; only the vault and the host tie
			// the calls together.
			this.agent = (IExtensionMethodTarget)factory.CreateAndInitializeApplication( new HostOperationContext( this.vault ), context );
		}

		/// <summary>Runs a method as the client does: the node reference with the method's own input.</summary>
		string Call( string method, object input = null )
		{
			// domainPath is added after FromObject, so it is present even for an empty input and
			// replaces any domainPath member the input had.
			var json = input == null ? new JObject() : JObject.FromObject( input );
			json[ "domainPath" ] = DomainPath;
			// The instance argument is empty; the node is chosen by domainPath alone.
			return this.agent.ExecuteExtensionMethod( new HostOperationContext( this.vault ), "", method, json.ToString() );
		}

		/// <summary>
		/// The defaults give a valid, enabled configuration; each parameter lets a test break one
		/// field, such as a null address, an endpoint of 0 or 70000, or an empty password.
		/// </summary>
		static JObject Settings( bool enabled = true, string address = "127.0.0.1", int? endpoint = 5000, string password = "pw1" )
		{
			return JObject.FromObject( new
			{
				Enabled = enabled,
				Channel = new { NetworkAddress = address, Endpoint = endpoint, VaultGuid = CloudVaultGuid, SharedSecret = "secret" },
				ConfigurationPassword = password
			} );
		}

		string Write( JObject settings )
		{
			// WriteConfiguration takes the settings as a JSON string in text, not as a nested
			// object.
			return this.Call( "WriteConfiguration", new { text = settings.ToString() } );
		}

		JObject Stored()
		{
			var values = this.vault.NamedValueStorageOperations.GetNamedValues( MFNamedValueType.MFSystemAdminConfiguration, "CyviRel.Settings" );
			// The stored value is the JSON text itself, so the unmasked password can be checked
			// here.
			return JObject.Parse( (string)values[ "GroundAgent" ] );
		}

		[Fact]
		public void WriteConfigurationStoresAndReinitializesAndReadConfigurationRedactsThePassword()
		{
			var probe = new ReinitializationProbe();
			// Starting the probe on the same host lets the write's request to reinitialize be
			// observed.
			this.serverAccess.Start( probe, new ApplicationContext( Guid.NewGuid(), "Connector", this.vault, this.serverAccess ) );

			var response = JObject.Parse( this.Write( Settings() ) );
			Assert.Equal( "updateStatus", (string)response[ "directives" ].Single()[ "type" ] );
			Assert.Equal( "pw1", (string)this.Stored()[ "ConfigurationPassword" ] );
			Assert.Equal( "127.0.0.1", (string)this.Stored()[ "Channel" ][ "NetworkAddress" ] );
			// Reinitialization is awaited on the probe's event with a ten-second limit.
			Assert.True( probe.Reinitialized.Wait( TimeSpan.FromSeconds( 10 ) ), "The host was not asked to reinitialize." );

			// Read back: the password is redacted; saved as read (with another address) it stays.
			var read = JObject.Parse( this.Call( "ReadConfiguration" ) );
			// ReadConfiguration replaces a non-empty password with eight asterisks.
			Assert.Equal( "********", (string)read[ "ConfigurationPassword" ] );
			Assert.Equal( 5000, (int)read[ "Channel" ][ "Endpoint" ] );
			read[ "Channel" ][ "NetworkAddress" ] = "ground.example";
			this.Write( read );
			// Writing back the masked value keeps pw1 while the changed address is saved, so the
			// asterisks count as no change to the password.
			Assert.Equal( "pw1", (string)this.Stored()[ "ConfigurationPassword" ] );
			Assert.Equal( "ground.example", (string)this.Stored()[ "Channel" ][ "NetworkAddress" ] );

			// A new password replaces it; an empty one reads back empty, not redacted.
			read[ "ConfigurationPassword" ] = "pw2";
			this.Write( read );
			Assert.Equal( "pw2", (string)this.Stored()[ "ConfigurationPassword" ] );
			this.Write( Settings( password: "" ) );
			// An empty password reads back as empty rather than as the mask.
			Assert.Equal( "", (string)JObject.Parse( this.Call( "ReadConfiguration" ) )[ "ConfigurationPassword" ] );
		}

		[Fact]
		public void ValidateReportsMissingAndOutOfRangeChannelFields()
		{
			// A null address and endpoint 70000, above 65535, should each give one Error finding.
			var invalid = Settings( address: null, endpoint: 70000 );
			var findings = JArray.Parse( this.Call( "Validate", new { configuration = invalid.ToString() } ) );
			// Paths are sorted descending before comparing, so the check does not depend on the
			// order of the findings: NetworkAddress sorts before Endpoint.
			Assert.Equal( new[] { "Channel.NetworkAddress", "Channel.Endpoint" }, findings.Select( f => (string)f[ "path" ] ).OrderByDescending( p => p ).ToArray() );
			Assert.All( findings, f => Assert.Equal( "Error", (string)f[ "type" ] ) );
			Assert.Contains( findings, f => ( (string)f[ "message" ] ).Contains( "from 1 to 65535" ) );

			Assert.Empty( JArray.Parse( this.Call( "Validate", new { configuration = Settings().ToString() } ) ) );

			// A vault GUID not in braces breaks its pattern; a text that is not the settings' JSON is one finding.
			var unbraced = Settings();
			// Trimming the braces leaves a bare GUID, which fails the VaultGuid pattern as the
			// only finding.
			unbraced[ "Channel" ][ "VaultGuid" ] = CloudVaultGuid.Trim( '{', '}' );
			Assert.Equal( "Channel.VaultGuid", (string)JArray.Parse( this.Call( "Validate", new { configuration = unbraced.ToString() } ) ).Single()[ "path" ] );
			// Truncated JSON gives exactly one finding instead of an exception.
			Assert.Single( JArray.Parse( this.Call( "Validate", new { configuration = "{ \"Enabled\": " } ) ) );

			// Without a configuration the stored one is validated: the defaults lack the channel.
			Assert.NotEmpty( JArray.Parse( this.Call( "Validate" ) ) );
		}

		[Fact]
		public void GetDomainDescribesTheNodeAndItsSources()
		{
			var domain = JObject.Parse( this.Call( "GetDomain" ) );
			Assert.Equal( DomainPath, (string)domain[ "id" ] );
			Assert.Equal( "Ground", (string)domain[ "name" ] );
			// Capabilities come as a flags string, joined by a comma and a space.
			Assert.Equal( "HasConfiguration, HasDashboard", (string)domain[ "capabilities" ] );
			Assert.Equal( Strings.GroundLinkTopDescription, (string)domain[ "description" ] );

			// The configuration source tells the client which methods read and write it; the write
			// input carries domainPath and a text slot that the client fills.
			var configuration = domain[ "sources" ][ "configuration" ][ "source" ];
			Assert.Equal( "ReadConfiguration", (string)configuration[ "read" ][ "method" ] );
			Assert.Equal( "WriteConfiguration", (string)configuration[ "write" ][ "method" ] );
			Assert.Equal( DomainPath, (string)configuration[ "write" ][ "input" ][ "domainPath" ] );
			Assert.True( ( (JObject)configuration[ "write" ][ "input" ] ).ContainsKey( "text" ) );
			Assert.Equal( DomainPath, (string)configuration[ "read" ][ "service" ] );
			Assert.Equal( DomainPath, (string)configuration[ "read" ][ "applicationGuid" ] );
			var validation = domain[ "sources" ][ "validation" ][ "source" ][ "read" ];
			Assert.Equal( "Validate", (string)validation[ "method" ] );
			Assert.True( ( (JObject)validation[ "input" ] ).ContainsKey( "configuration" ) );
			Assert.Equal( "GetDashboard", (string)domain[ "sources" ][ "dashboard" ][ "source" ][ "read" ][ "method" ] );
			Assert.Equal( "GetStatusSummary", (string)domain[ "sources" ][ "status" ][ "source" ][ "read" ][ "method" ] );

			var members = domain[ "schema" ][ "members" ];
			// Schema members are listed by name in alphabetical order and include CloudVault,
			// which the Settings helper does not set.
			Assert.Equal( new[] { "Channel", "CloudVault", "ConfigurationPassword", "Enabled" }, members.Select( m => (string)m[ "name" ] ).ToArray() );
			var endpoint = members.Single( m => (string)m[ "name" ] == "Channel" )[ "members" ].Single( m => (string)m[ "name" ] == "Endpoint" );
			// The schema's upper bound of 65535 is the same limit Validate reports.
			Assert.Equal( 65535, (int)endpoint[ "max" ] );

			// An unknown domain path names no node.
			var ex = Assert.Throws<DomainNodeNotFoundException>( () => this.agent.ExecuteExtensionMethod(
				new HostOperationContext( this.vault ), "", "GetDomain", "{\"domainPath\":\"" + DomainPath + ".nothing\"}" ) );
			// The message names the unknown segment; a path that does not begin with the node's id
			// fails in the same way.
			Assert.Contains( "nothing", ex.Message );
			Assert.Throws<DomainNodeNotFoundException>( () => this.agent.ExecuteExtensionMethod(
				new HostOperationContext( this.vault ), "", "GetDomain", "{\"domainPath\":\"other\"}" ) );
		}

		[Fact]
		public void DashboardWithoutStatusExtensionsSaysTheProxyNeverConnected()
		{
			// Nothing has been written or published, so the dashboard shows the never-connected
			// warning and a Transitive panel saying there are no repository services.
			var html = this.Call( "GetDashboard" );
			// The page asks the browser to refresh it every 10 seconds.
			Assert.Contains( "<meta http-equiv=\"refresh\" content=\"10\" />", html );
			// Resource strings are compared HTML-encoded, as they appear in the page.
			Assert.Contains( Html( Strings.GroundLink_ProxyNeverConnected ), html );
			Assert.Contains( "<div class=\"panel\" data-status=\"Warning\"><h3>" + Html( Strings.GroundLink_ProxyConnectionHeader ) + "</h3>", html );
			Assert.Contains( "<div class=\"panel\" data-status=\"Transitive\"><h3>" + Html( Strings.GroundLink_NoRepoServices ) + "</h3>", html );
			Assert.DoesNotContain( Html( Strings.GroundLink_ProxyIncompatibleAppsHeader ), html );
		}

		[Fact]
		public void DashboardShowsThePublishedStatusOfEachConnectorApplication()
		{
			this.Write( Settings() );
			var connected = new GroundLinkStatusInfo
			{
				Guid = Guid.NewGuid(),
				Name = "Files connector",
				VaultName = "Cloud",
				VaultGuid = CloudVaultGuid,
				Flags = GroundLinkStatusFlags.Created | GroundLinkStatusFlags.Connected,
				TimeOfConnectTry = new DateTime( 2026, 1, 2, 3, 4, 5 ),
				TimeOfDisconnect = DateTime.MinValue
			};
			connected.SetConnection( "b", "Beta", true, false );
			connected.SetConnection( "a", "Alpha", false, false );
			// This call passes null for the name and the first flag and true for the last; Beta
			// keeps its name, and the dashboard then shows its staged-configuration message.
			connected.SetConnection( "b", null, null, true );
			var incompatible = new GroundLinkStatusInfo
			{
				Guid = Guid.NewGuid(),
				Name = "Old connector",
				Flags = GroundLinkStatusFlags.Incompatible,
				LicenseError = "no licence installed",
				Errors = new List<string> { "not shown beside a licence error" }
			};
			// Each publish starts its own StatusPublisher on the shared host, under the status's
			// GUID and name.
			this.Publish( connected );
			this.Publish( incompatible );

			var html = this.Call( "GetDashboard" );
			Assert.Contains( Html( string.Format( Strings.GroundLink_ProxyConnected2, "Cloud", CloudVaultGuid, "127.0.0.1" ) ), html );
			Assert.Contains( Html( string.Format( Strings.GroundLink_ConnectedSince, connected.TimeOfConnectTry ) ), html );
			Assert.Contains( "<div class=\"panel\" data-status=\"Ok\"><h3>" + Html( Strings.GroundLink_ProxyConnectionHeader ), html );

			// The connections, by name; the staged configuration makes the connector Transitive.
			Assert.Contains( "<div class=\"panel\" data-status=\"Transitive\"><h3>Files connector</h3><ul><li><strong>Alpha</strong><p>"
				+ Html( Strings.GroundLink_ConnectionDisabled ) + "</p></li><li><strong>Beta</strong><p>" + Html( Strings.GroundLink_StagedConfProxyMsg ) + "</p></li></ul>", html );
			// Once a connector is published, the no-services panel is gone.
			Assert.DoesNotContain( Html( Strings.GroundLink_NoRepoServices ), html );

			// The incompatible application is in the error panel, with its licence error only.
			var errors = html.Substring( html.IndexOf( Html( Strings.GroundLink_ProxyIncompatibleAppsHeader ) ) );
			Assert.Contains( "<div class=\"panel\" data-status=\"Error\"><h3>Old connector</h3><p>"
				+ Html( string.Format( Strings.GroundLink_ConnectorGuid, incompatible.Guid ) ) + "<br />" + Html( string.Format( Strings.GroundLink_LicenceError, "no licence installed" ) ), errors );
			Assert.DoesNotContain( "not shown", html );
			Assert.DoesNotContain( "Old connector", html.Substring( 0, html.IndexOf( Html( Strings.GroundLink_ProxyIncompatibleAppsHeader ) ) ) );

			// Disconnected: offline since then, with the last attempt and error; a remote licence
			// error marks the connector.
			connected.TimeOfDisconnect = new DateTime( 2026, 1, 2, 4, 0, 0 );
			// The status objects are changed in place and the dashboard is rendered again without
			// publishing again; the test expects the new values to show.
			connected.LastConnectionError = "refused";
			connected.RemoteLicenseError = "expired in the cloud";
			// Clearing Beta's last flag leaves no staged connection; the connector panel stays
			// Transitive because of the remote licence error, which also becomes its title.
			connected.SetConnection( "b", null, null, false );
			html = this.Call( "GetDashboard" );
			// With a disconnect time set, the proxy panel turns to Error and shows the offline
			// label.
			Assert.Contains( "<div class=\"panel\" data-status=\"Error\"><h3>" + Html( Strings.GroundLink_ProxyConnectionHeader ) + "</h3><span class=\"status-label\">" + Html( Strings.GroundLink_OfflineStatus ), html );
			Assert.Contains( Html( string.Format( Strings.GroundLink_DisconnectedSince, connected.TimeOfDisconnect ) ), html );
			Assert.Contains( Html( string.Format( Strings.GroundLink_LastConnectAttempt, connected.TimeOfConnectTry ) ), html );
			Assert.Contains( Html( string.Format( Strings.GroundLink_LastError, "refused" ) ), html );
			Assert.Contains( "<div class=\"panel\" data-status=\"Transitive\" title=\"expired in the cloud\"><h3>Files connector</h3><span class=\"status-label\">"
				+ Html( Strings.GroundLink_InvalidLicenseStatus ), html );
		}

		[Fact]
		public void StatusSummaryFollowsTheSettings()
		{
			Func<JObject> summary = () => JObject.Parse( this.Call( "GetStatusSummary" ) );
			// With no configuration written, the agent reports disabled as a Warning.
			Assert.Equal( "Warning", (string)summary()[ "status" ] );
			Assert.Equal( Strings.GroundLink_ProxyStatus_Disabled, (string)summary()[ "label" ] );

			// Disabled settings stay a warning even when they are not valid.
			this.Write( Settings( enabled: false, endpoint: 0 ) );
			Assert.Equal( "Warning", (string)summary()[ "status" ] );

			// Enabled with endpoint 0 fails validation, so the summary is Error; the disabled case
			// above stays a Warning, so being disabled is checked before validity.
			this.Write( Settings( endpoint: 0 ) );
			Assert.Equal( "Error", (string)summary()[ "status" ] );
			Assert.Equal( Strings.GroundLink_ProxyStatus_Error, (string)summary()[ "label" ] );

			this.Write( Settings() );
			// Valid and enabled settings give Ok with the enabled label.
			Assert.Equal( "Ok", (string)summary()[ "status" ] );
			Assert.Equal( Strings.GroundLink_ProxyStatus_Enabled, (string)summary()[ "label" ] );
		}

		void Publish( GroundLinkStatusInfo status )
		{
			// The application context carries the status's GUID and name, so each publisher is a
			// separate application on the shared host.
			this.serverAccess.Start( new StatusPublisher( status ), new ApplicationContext( status.Guid, status.Name, this.vault, this.serverAccess ) );
		}

		static string Html( string text )
		{
			// Encodes text the way the dashboard's expected strings are checked, so resource
			// strings with quotes or angle brackets compare equal.
			return WebUtility.HtmlEncode( text );
		}

		/// <summary>A connector application that publishes its link status, as a GroundApplicationWrapper does.</summary>
		class StatusPublisher : ApplicationBase, IApplicationExtensionService
		{
			/// <summary>
			/// The extension type the dashboard asks for; GetExtension returns null for any other
			/// type.
			/// </summary>
			const string ExtensionType = "CyviRel.ExternalConnectorHost.GroundLink.GroundLinkStatusInfo";
			readonly GroundLinkStatusInfo status;

			public StatusPublisher( GroundLinkStatusInfo status )
			{
				this.status = status;
			}

			public override IEnumerable<IService> Services => Enumerable.Empty<IService>();

			public IEnumerable<ExtensionInfo> GetExtensionInfos( string extensionType )
			{
				// Returns one info describing the status extension, whatever type is asked for.
				return new[] { new ExtensionInfo( ExtensionType, null, "Connector Status", "Status", "STATUS" ) };
			}

			public ApplicationExtension GetExtension( string extensionType, string instanceId, object configuration )
			{
				return extensionType == ExtensionType ? this.status : null;
			}
		}

		/// <summary>An application of the host that notes when the host reinitializes it.</summary>
		class ReinitializationProbe : ApplicationBase
		{
			/// <summary>
			/// ManualResetEventSlim lets the test wait with a timeout for a set that may come from
			/// another thread.
			/// </summary>
			public readonly ManualResetEventSlim Reinitialized = new ManualResetEventSlim();

			public override IEnumerable<IService> Services => Enumerable.Empty<IService>();

			public override void Reinitialize( IOperationContext operationContext, IApplicationContext applicationContext )
			{
				this.Reinitialized.Set();
			}
		}
	}
}
