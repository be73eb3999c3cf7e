// Stand-in for the vault server's ground link listener as the connector host sees it: a Grpc.Core
// server on a configured 127.0.0.1 port that relays each ground link stream, as raw bytes, to the
// host's MFServerRemotingService, and writes what the host hands it back on that stream.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ExternalConnectorHost;
using CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting;
using Grpc.Core;

namespace CyviRel.Host
{
	/// <summary>
	/// The vault server's ground link listener and the remoting service it reports to.
	/// </summary>
	public class ServerVaultDataAccess : IServerVaultDataAccess, IMFServerRemotingServiceProvider
	{
		/// <summary>
		/// The ground link call, carried as bytes: the server does not look into the messages.
		/// </summary>
		private static readonly Method<byte[], byte[]> openGroundLinkChannel = new Method<byte[], byte[]>(
			MethodType.DuplexStreaming, "CyviRel.IRPCGroundLink", "OpenGroundLinkChannel",
			Marshallers.Create( b => b, b => b ), Marshallers.Create( b => b, b => b ) );

		/// <summary>
		/// One open stream.
		/// </summary>
		private class Link
		{
			public IServerStreamWriter<byte[]> Writer;
			public readonly TaskCompletionSource<bool> Closed = new TaskCompletionSource<bool>();
		}

		private readonly ConcurrentDictionary<uint, Link> links = new ConcurrentDictionary<uint, Link>();
		private readonly MFServerRemotingService remotingService;
		private readonly object serverLock = new object();
		private Server server;
		private int lastConnectionId;

		/// <summary>
		/// The port the listener binds on 127.0.0.1.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// The message size limit the server gives each connection in its
		/// cyvirel-max-message-size header; -1 gives none.
		/// </summary>
		public int MaxMessageSize { get; private set; }

		/// <summary>
		/// Creates the listener (not yet active) for the port.
		/// </summary>
		public ServerVaultDataAccess( int port, int maxMessageSize = -1 )
		{
			this.Port = port;
			this.MaxMessageSize = maxMessageSize;
			this.remotingService = new MFServerRemotingService( this );
		}

		/// <summary>
		/// The remoting service the listener reports to.
		/// </summary>
		public MFServerRemotingService GetRemotingService() => this.remotingService;

		public void ActivateGroundLinkListener()
		{
			lock ( this.serverLock )
			{
				if ( this.server != null )
					throw new InvalidOperationException( "The ground link listener is already active." );

				var definition = ServerServiceDefinition.CreateBuilder()
					.AddMethod( openGroundLinkChannel, this.OnOpenGroundLinkChannel ).Build();
				var server = new Server { Services = { definition } };
				server.Ports.Add( new ServerPort( "127.0.0.1", this.Port, ServerCredentials.Insecure ) );
				server.Start();
				this.server = server;
			}
		}

		public void DeactivateGroundLinkListener()
		{
			Server server;
			lock ( this.serverLock )
			{
				server = this.server;
				this.server = null;
			}
			server?.KillAsync().Wait();
		}

		public void SendGroundLinkMessage( uint connectionId, byte[] messageData )
		{
			if ( !this.links.TryGetValue( connectionId, out var link ) )
				throw new InvalidOperationException( $"No ground link connection {connectionId}." );

			lock ( link )
				link.Writer.WriteAsync( messageData ).Wait();
		}

		public void CloseGroundLinkConnection( uint connectionId )
		{
			if ( this.links.TryGetValue( connectionId, out var link ) )
				link.Closed.TrySetResult( true );
		}

		/// <summary>
		/// Serves one stream: tells the service of it, relays its messages and its end.
		/// </summary>
		private async Task OnOpenGroundLinkChannel( IAsyncStreamReader<byte[]> requestStream, IServerStreamWriter<byte[]> responseStream, ServerCallContext context )
		{
			var connectionId = (uint) Interlocked.Increment( ref this.lastConnectionId );
			var link = new Link { Writer = responseStream };
			this.links[ connectionId ] = link;
			try
			{
				var headers = new Dictionary<string, string>();
				foreach ( var entry in context.RequestHeaders )
					if ( !entry.IsBinary )
						headers[ entry.Key ] = entry.Value;
				if ( this.MaxMessageSize >= 0 )
				{
					var size = this.MaxMessageSize.ToString( CultureInfo.InvariantCulture );
					headers[ CustomHeaders.MaxMessageSize ] = size;
					await context.WriteResponseHeadersAsync( new Metadata { { CustomHeaders.MaxMessageSize, size } } );
				}

				// A refusal (an RpcException) ends the call with its status.
				this.remotingService.NotifyConnectionOpen( connectionId, headers );

				var reading = this.RelayMessagesAsync( connectionId, requestStream );
				await Task.WhenAny( reading, link.Closed.Task );
			}
			finally
			{
				this.links.TryRemove( connectionId, out _ );
				this.remotingService.NotifyConnectionClosed( connectionId );
			}
		}

		/// <summary>
		/// Hands each message of the stream to the service until the stream ends.
		/// </summary>
		private async Task RelayMessagesAsync( uint connectionId, IAsyncStreamReader<byte[]> requestStream )
		{
			try
			{
				while ( await requestStream.MoveNext() )
					this.remotingService.NotifyMessageReceived( connectionId, requestStream.Current );
			}
			catch ( Exception )
			{
				// The call was canceled or failed: the stream has ended.
			}
		}
	}
}
