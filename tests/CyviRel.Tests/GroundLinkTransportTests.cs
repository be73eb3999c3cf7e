/*
 * Runs the ground link end to end: a CloudEnd registers a GrpcServerChannel and publishes a
 * Target, then a GroundEnd starts the LinkClient program, which connects with the shared secret
 * and prints its identity and a greeting. Each process then calls the other through remoting
 * proxies over the one link, so tests can exercise authentication, call timeouts and message size
 * limits across processes. Nested using blocks dispose the ground end first, so its process exits
 * before the cloud channel stops listening. The last tests drive MFServerRemotingService directly
 * with a VaultRecorder, checking header handling, connection ids and message routing without a
 * network.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using CyviRel.ExternalConnectorHost.RemotingServices;
using CyviRel.Host;
using CyviRel.Tests.LinkClient;
using Grpc.Core;
using Xunit;
using static CyviRel.Tests.LinkTestHelpers;

namespace CyviRel.Tests
{
	/// <summary>
	/// The ground link transport: .NET Remoting over one gRPC duplex stream, run as in use between
	/// two processes. This process is the cloud end (a registered GrpcServerChannel); the ground end
	/// is the LinkClient program. Tests that register a ground link channel share this collection.
	/// </summary>
	[Collection( "GroundLink channels" )]
	public class GroundLinkTransportTests
	{
		/// <summary>
		/// The cloud end accepts this as the second of its two shared secrets, and the ground end
		/// receives it on its command line.
		/// </summary>
		const string Secret = "s3cret";

		/// <summary>
		/// The object the ground end greets; it keeps the peer the ground end hands it.
		/// </summary>
		class Target : MarshalByRefObject, ILinkTarget
		{
			public ILinkPeer Peer;

			/// <summary>
			/// Calling peer.Echo here makes a call back to the ground end while the ground's own
			/// call still waits, so callbacks inside a call are exercised; keeping peer lets tests
			/// call the ground end later at will.
			/// </summary>
			public string Greet( ILinkPeer peer, string text )
			{
				this.Peer = peer;
				return text + " / " + peer.Echo( "cloud" );
			}
		}

		/// <summary>
		/// The cloud end: the server channel, registered and listening on a free port, either
		/// through its dedicated gRPC server or through the vault server's listener stand-in.
		/// </summary>
		sealed class CloudEnd : IDisposable
		{
			readonly RemotingServicesOperations ops = new RemotingServicesOperations();
			public readonly Target Target = new Target();
			public readonly int Port = FreePort();
			public readonly GrpcServerChannel Channel;

			/// <summary>
			/// With vaultListener false the channel runs its own gRPC server on Port; with true it
			/// goes through the vault server side. maxMessageSize is passed to
			/// ServerVaultDataAccess unchanged; the size test gives 16384.
			/// </summary>
			public CloudEnd( bool vaultListener, int maxMessageSize = -1 )
			{
				this.Channel = new GrpcServerChannel( new ServerVaultDataAccess( this.Port, maxMessageSize ).GetRemotingService() );
				// The channel is registered and the target published at "LinkTarget.rem" before
				// listening starts, so a ground end that connects can reach the target.
				this.ops.RegisterChannel( this.Channel, false );
				RemotingServices.Marshal( this.Target, "LinkTarget.rem" );
				this.Channel.StartListening( new GrpcRemotingServiceSettings
				{
					UseDedicatedVaultServer = !vaultListener,
					VaultServer = new GrpcServerSettings { Host = "127.0.0.1", Endpoint = this.Port },
					SharedSecrets = new[] { "other", Secret }
				} );
			}

			/// <summary>
			/// Undoes the constructor in reverse: stop listening, unpublish the target, unregister
			/// the channel, so a later test can register a channel again.
			/// </summary>
			public void Dispose()
			{
				this.Channel.StopListening( null );
				RemotingServices.Disconnect( this.Target );
				this.ops.UnregisterChannel( this.Channel );
			}
		}

		/// <summary>
		/// The ground end: the LinkClient program, linked to the cloud end until disposed.
		/// </summary>
		sealed class GroundEnd : IDisposable
		{
			readonly Process process;
			public string Identity;
			public string Greeting;

			public GroundEnd( int port, string secret )
			{
				// The client program sits beside the LinkClient assembly that holds Peer; under
				// Mono it is started through mono with its quoted path first, and the port and
				// secret follow as arguments.
				var exe = Path.Combine( Path.GetDirectoryName( typeof( Peer ).Assembly.Location ), "CyviRel.Tests.LinkClient.exe" );
				var mono = Type.GetType( "Mono.Runtime" ) != null;
				this.process = Process.Start( new ProcessStartInfo( mono ? "mono" : exe, ( mono ? "\"" + exe + "\" " : "" ) + port + " " + secret )
				{
					UseShellExecute = false,
					RedirectStandardInput = true,
					RedirectStandardOutput = true
				} );
				// The client's first output line is "identity " plus its id, the second is the
				// greeting; the constructor blocks on both, so a GroundEnd is fully linked once
				// built.
				this.Identity = this.ReadLine().Replace( "identity ", "" );
				this.Greeting = this.ReadLine();
			}

			public int Id => this.process.Id;

			string ReadLine()
			{
				// Waits at most 30 s per line and fails the test rather than hanging if the client
				// stays silent.
				var line = this.process.StandardOutput.ReadLineAsync();
				Assert.True( line.Wait( 30000 ), "The ground end did not answer." );
				return line.Result;
			}

			public void Dispose()
			{
				// Closes the client's standard input, then kills the process if it has not exited
				// within 15 s.
				this.process.StandardInput.Close();
				if ( !this.process.WaitForExit( 15000 ) )
					this.process.Kill();
				this.process.Dispose();
			}
		}

		/// <summary>
		/// The vault server's side of the listener, recorded.
		/// </summary>
		class VaultRecorder : IServerVaultDataAccess
		{
			/// <summary>
			/// Records each outgoing message with its connection id and each closed id, so tests
			/// can check what the service passed to the vault server side.
			/// </summary>
			public readonly List<Tuple<uint, byte[]>> Sent = new List<Tuple<uint, byte[]>>();
			public readonly List<uint> Closed = new List<uint>();
			public void ActivateGroundLinkListener() { }
			public void DeactivateGroundLinkListener() { }
			public void SendGroundLinkMessage( uint connectionId, byte[] messageData ) => this.Sent.Add( Tuple.Create( connectionId, messageData ) );
			public void CloseGroundLinkConnection( uint connectionId ) => this.Closed.Add( connectionId );
		}

		/// <summary>
		/// Escapes the message template, then turns its {0} into any number and its {1} into 16384,
		/// so the pattern matches the size error for any actual size at that limit.
		/// </summary>
		static readonly string SizeError = Regex.Escape( ErrorStrings.MessageSizeExceeded ).Replace( "\\{0}", "\\d+" ).Replace( "\\{1}", "16384" );

		[Theory]
		[InlineData( false )]
		[InlineData( true )]
		public void CallsCrossTheLinkBothWaysBetweenProcesses( bool vaultListener )
		{
			using ( var cloud = new CloudEnd( vaultListener ) )
			using ( var ground = new GroundEnd( cloud.Port, Secret ) )
			{
				// The ground end called our object, which called the ground's peer back inside the call.
				Assert.Equal( "greeted hello / " + ground.Id + ":cloud", ground.Greeting );
				// Exactly one connection exists, named by the identity the client reported.
				Assert.Equal( ground.Identity, cloud.Channel.GetConnections().Single().Id );
				Assert.Equal( ground.Id + ":later", cloud.Target.Peer.Echo( "later" ) );
			}
		}

		[Theory]
		[InlineData( false )]
		[InlineData( true )]
		public async Task WrongOrMissingSharedSecretIsRefusedWithPermissionDenied( bool vaultListener )
		{
			using ( var cloud = new CloudEnd( vaultListener ) )
				foreach ( var secret in new[] { "wrong", null } )
				{
					// A bare client channel is used so the refusal shows up as a Disconnected
					// event that carries the server's error.
					var client = new GrpcClientChannel();
					var closed = new TaskCompletionSource<Exception>();
					client.Disconnected += ( s, e ) => closed.TrySetResult( e.Exception );
					client.Connect( new GrpcClientChannelSettings { NetworkAddress = "127.0.0.1", Endpoint = cloud.Port, Secure = false, SharedSecret = secret } );

					// Waits up to 15 s; if the delay finishes first, the Same assertion fails.
					Assert.Same( closed.Task, await Task.WhenAny( closed.Task, Task.Delay( 15000 ) ) );
					Assert.Equal( StatusCode.PermissionDenied, Assert.IsType<RpcException>( ( await closed.Task ).GetBaseException() ).StatusCode );
					// No connection stays registered after a refused attempt.
					Assert.Empty( cloud.Channel.GetConnections() );
				}
		}

		[Fact]
		public void AConnectionOpensWithABinaryHeaderBesideItsTextHeaders()
		{
			using ( var cloud = new CloudEnd( false ) )
			{
				var channel = new Channel( "127.0.0.1", cloud.Port, ChannelCredentials.Insecure );
				// The "-bin" suffix and byte value make this binary gRPC metadata; the connection
				// must still register under the "ground" id.
				var call = new IRPCGroundLink.IRPCGroundLinkClient( channel ).OpenGroundLinkChannel( new Metadata
				{
					{ CustomHeaders.SharedKey, Secret },
					{ CustomHeaders.RemotingServerId, "ground" },
					{ "x-trace-bin", new byte[] { 1, 2 } }
				} );
				try
				{
					WaitUntil( () => cloud.Channel.GetConnection( "ground" ) != null, "the connection", 15 );
				}
				finally
				{
					// Disposing the call and shutting the channel down in finally releases the
					// stream even when the wait fails.
					call.Dispose();
					channel.ShutdownAsync().Wait();
				}
			}
		}

		[Fact]
		public void MessageHeadersHoldOnlyTheTypesOfTransportHeaders()
		{
			var headers = new TransportHeaders();
			headers[ "x-version" ] = new Version( 1, 2 );
			// The request is serialized and read back; the test expects RawHeaders then to throw
			// SerializationException for a header holding a Version.
			var request = GroundLinkMessage.Deserialize( GroundLinkMessage.CreateRequest( "ground/1.rem", headers, new MemoryStream() ).Serialize() );
			Assert.Throws<SerializationException>( () => request.RawHeaders );
		}

		[Fact]
		public void RemoteCallControlTimeoutsAreHonoured()
		{
			using ( var cloud = new CloudEnd( false ) )
			using ( var ground = new GroundEnd( cloud.Port, Secret ) )
			{
				var peer = cloud.Target.Peer;
				// Only the first value can yield the cut near one second: Sleep(5000) under Quick
				// must fail, and the 900 to 4000 ms range allows for scheduling.
				cloud.Channel.SetTimeouts( 1000, 60000, 60000 );
				var watch = Stopwatch.StartNew();
				Assert.Throws<TimeoutException>( () => RemoteCallControl.Quick( () => peer.Sleep( 5000 ) ) );
				Assert.InRange( watch.ElapsedMilliseconds, 900, 4000 );
				Assert.Equal( ground.Id + ":quick", RemoteCallControl.Quick( () => peer.Echo( "quick" ) ) );
				// Immediate makes even a fast Echo time out.
				Assert.Throws<TimeoutException>( () => RemoteCallControl.Call( () => peer.Echo( "now" ), RemoteCallTimeout.Immediate ) );

				// A method's own timeout wins over the default one.
				cloud.Channel.SetTimeouts( new TimeoutSettings { MethodTimeouts = new[] { new TimeoutSettings.MethodTimeout { Name = "Peer.Sleep()", Timeout = 1 } } } );
				watch.Restart();
				Assert.Throws<TimeoutException>( () => peer.Sleep( 5000 ) );
				Assert.InRange( watch.ElapsedMilliseconds, 900, 4000 );
				Assert.Equal( ground.Id + ":default", peer.Echo( "default" ) );
			}
		}

		[Fact]
		public void MessagesOverTheConnectionsSizeLimitAnswerTheSizeError()
		{
			// With a 16384-byte limit, 1000 bytes pass and 20000 do not, whichever side sends
			// them.
			using ( var cloud = new CloudEnd( true, 16384 ) )
			using ( var ground = new GroundEnd( cloud.Port, Secret ) )
			{
				var peer = cloud.Target.Peer;
				Assert.Equal( 1000, peer.Length( new byte[ 1000 ] ) );

				// Our request is stopped here; the ground's answer is replaced there by an error response.
				Assert.Matches( SizeError, Assert.ThrowsAny<Exception>( () => peer.Length( new byte[ 20000 ] ) ).Message );
				// Bytes(20000) asks the ground end for a reply over the limit; the cloud sees a
				// remote call failure that wraps the size error.
				var answer = Assert.ThrowsAny<Exception>( () => peer.Bytes( 20000 ) );
				Assert.Equal( ErrorStrings.GroundLink_RemoteCallFailed, answer.Message );
				Assert.Matches( SizeError, answer.InnerException.Message );
				// The link keeps working after both failures.
				Assert.Equal( 10, peer.Bytes( 10 ).Length );
			}

			// A test message is not dispatched, so nothing answers it.
			var vault = new VaultRecorder();
			var service = new MFServerRemotingService( vault );
			IGrpcRemotingConnection connection = null;
			service.ClientConnected += ( s, e ) => connection = e.Connection;
			// Opening connection 1 with no headers makes ClientConnected hand back the connection
			// that the sink is given.
			service.NotifyConnectionOpen( 1, new Dictionary<string, string>() );
			new GrpcInboundRequestSink( null ).OnRequestReceived( connection, GroundLinkMessage.CreateTestMessage( 64 ) );
			// Nothing reached the vault side, so no reply went out for the test message.
			Assert.Empty( vault.Sent );
		}

		[Fact]
		public void NotifyConnectionOpenUnescapesHeadersRefusesAnIdTwiceAndClosingRemovesIt()
		{
			var vault = new VaultRecorder();
			var service = new MFServerRemotingService( vault );
			var connected = new List<MFServerRemotingConnection>();
			service.ClientConnected += ( s, e ) => connected.Add( (MFServerRemotingConnection) e.Connection );
			Func<Dictionary<string, string>> headers = () => new Dictionary<string, string>
			{
				[ CustomHeaders.RemotingServerId ] = "ground",
				[ CustomHeaders.MaxMessageSize ] = "4096",
				[ "x-name" ] = "?",
				[ "x-name-pct" ] = "%C3%A5%20b"
			};

			service.NotifyConnectionOpen( 7, headers() );
			var connection = connected.Single();
			Assert.Equal( "ground", connection.Id );
			Assert.Equal( 4096, connection.MaxMessageSize );
			// "x-name" ends up holding the unescaped value of "x-name-pct" in place of its own
			// "?".
			Assert.Equal( "\u00e5 b", connection.Headers[ "x-name" ] );
			// A second open of id 7 while it is still open throws, and no second ClientConnected
			// is raised.
			Assert.ThrowsAny<Exception>( () => service.NotifyConnectionOpen( 7, headers() ) );
			Assert.Single( connected );

			// Messages go both ways by the connection id.
			var received = new List<GroundLinkMessage>();
			connection.MessageReceived += ( s, e ) => received.Add( e.Message );
			var message = GroundLinkMessage.CreateTestMessage( 8 );
			// Incoming bytes for id 7 reach this connection's MessageReceived, and SendMessage
			// hands the serialized bytes to the vault side under id 7.
			service.NotifyMessageReceived( 7, message.Serialize() );
			connection.SendMessage( message );
			Assert.Equal( message, received.Single() );
			Assert.Equal( message.Serialize(), vault.Sent.Single( m => m.Item1 == 7 ).Item2 );

			// The server closed it: it is removed, and the id may open again.
			service.NotifyConnectionClosed( 7 );
			// A close from the server side marks the connection closed without calling
			// CloseGroundLinkConnection, and later messages for id 7 are dropped.
			Assert.True( connection.IsClosed );
			service.NotifyMessageReceived( 7, message );
			Assert.Single( received );
			Assert.Empty( vault.Closed );
			// Reopening id 7 now succeeds.
			service.NotifyConnectionOpen( 7, headers() );

			// We closed it: the server is told, and it is removed.
			connected.Last().Close();
			// A close from our side reports id 7 once to the vault side and frees the id; three
			// opens have succeeded in all.
			Assert.Equal( new uint[] { 7 }, vault.Closed );
			service.NotifyConnectionOpen( 7, headers() );
			Assert.Equal( 3, connected.Count );
		}
	}
}
