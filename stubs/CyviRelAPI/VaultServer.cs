// Stand-in for the vault server as another process reaches it: the server listens on a configured
// 127.0.0.1 port (.NET Remoting over TCP) and opens there again the vault of a login session; the
// other process gets the vault as a remote object and calls it through that port.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;

namespace CyviRelAPI
{
	/// <summary>
	/// The vault server's listener for other processes.
	/// </summary>
	/// <remarks>
	/// The server's channel is not registered with the remoting services, so the objects this
	/// process hands out through other channels do not point back at it; the vault and its
	/// operations are marshaled under URIs that name the server ("cyvirel-vault/address/port/..."),
	/// and the other process's <see cref="VaultServerClientChannel"/> sends the calls on them here.
	/// </remarks>
	public class VaultServer : MarshalByRefObject
	{
		private readonly TcpServerChannel channel;

		private VaultServer( string address, int port )
		{
			this.Address = address;
			this.Port = port;
			var properties = new Hashtable
			{
				[ "name" ] = "cyvirel-vault-server-" + port,
				[ "port" ] = port,
				[ "bindTo" ] = address
			};
			this.channel = new TcpServerChannel( properties, new BinaryServerFormatterSinkProvider { TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full } );
			RemotingServices.Marshal( this, UriPrefix( address, port ) + "server.rem" );
		}

		public string Address { get; }

		public int Port { get; }

		/// <summary>Starts listening on the port of 127.0.0.1.</summary>
		public static VaultServer Listen( int port )
		{
			return new VaultServer( "127.0.0.1", port );
		}

		/// <summary>Stops listening.</summary>
		public void Stop()
		{
			this.channel.StopListening( null );
			RemotingServices.Disconnect( this );
		}

		/// <summary>Opens the vault of a login session of this process, for the caller.</summary>
		public Vault OpenVault( string loginSessionID )
		{
			var vault = Vault.FindSession( loginSessionID );
			var prefix = UriPrefix( this.Address, this.Port ) + loginSessionID + "/";
			MarshalOnce( vault, prefix + "vault.rem" );
			foreach( var property in typeof( Vault ).GetProperties().Where( p => typeof( MarshalByRefObject ).IsAssignableFrom( p.PropertyType ) && p.GetIndexParameters().Length == 0 ) )
			{
				if( property.GetValue( vault ) is MarshalByRefObject operations )
					MarshalOnce( operations, prefix + property.Name + ".rem" );
			}
			return vault;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>A proxy of the vault server at the address and port.</summary>
		internal static VaultServer Connect( string address, int port )
		{
			VaultServerClientChannel.Register();
			return (VaultServer) RemotingServices.Connect( typeof( VaultServer ), UriPrefix( address, port ) + "server.rem" );
		}

		private static string UriPrefix( string address, int port )
		{
			return VaultServerClientChannel.Scheme + "/" + address + "/" + port + "/";
		}

		/// <summary>Marshals the object under the URI unless it already has one.</summary>
		private static void MarshalOnce( MarshalByRefObject obj, string uri )
		{
			if( RemotingServices.GetObjectUri( obj ) == null )
				RemotingServices.Marshal( obj, uri );
		}
	}

	/// <summary>
	/// The client channel that sends calls on a vault server's objects to that server over TCP; it
	/// answers only their URIs, and is asked before the process's other channels.
	/// </summary>
	public class VaultServerClientChannel : IChannelSender
	{
		public const string Scheme = "cyvirel-vault";

		private static readonly object registerLock = new object();
		private static bool registered;

		private readonly TcpClientChannel tcp = new TcpClientChannel( "cyvirel-vault-tcp", new BinaryClientFormatterSinkProvider() );

		public string ChannelName => "cyvirel-vault-client";

		public int ChannelPriority => 100;

		/// <summary>Registers the channel in this AppDomain once.</summary>
		public static void Register()
		{
			lock( registerLock )
			{
				if( registered )
					return;
				ChannelServices.RegisterChannel( new VaultServerClientChannel(), false );
				registered = true;
			}
		}

		public IMessageSink CreateMessageSink( string url, object remoteChannelData, out string objectURI )
		{
			objectURI = null;
			var tcpUrl = ToTcpUrl( url );
			return tcpUrl == null ? null : this.tcp.CreateMessageSink( tcpUrl, null, out objectURI );
		}

		public string Parse( string url, out string objectURI )
		{
			objectURI = null;
			var tcpUrl = ToTcpUrl( url );
			return tcpUrl == null ? null : this.tcp.Parse( tcpUrl, out objectURI );
		}

		/// <summary>"cyvirel-vault/address/port/..." as "tcp://address:port/cyvirel-vault/address/port/..."; null for another URI.</summary>
		private static string ToTcpUrl( string url )
		{
			var uri = url?.TrimStart( '/' );
			if( uri == null || !uri.StartsWith( Scheme + "/", StringComparison.Ordinal ) )
				return null;
			var parts = uri.Split( '/' );
			if( parts.Length < 4 || !int.TryParse( parts[ 2 ], out int port ) )
				return null;
			return "tcp://" + parts[ 1 ] + ":" + port + "/" + uri;
		}
	}
}
