/*
 * Connects to a remote gRPC server as the client side of the remoting channel. Connect opens one
 * gRPC channel and wraps it in a single connection registered with the base class, and Disconnect
 * closes that connection and shuts the channel down. Both run under the same lock, and Connect
 * throws while a live connection exists. When the connection closes, the channel is torn down
 * before the base class cancels pending calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using Grpc.Core;
using Grpc.Core.Utils;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
    public class GrpcClientChannel : GrpcChannelBase
	{
		private readonly object statusLock = new object();

		public bool IsConnected => Connection != null && !Connection.IsClosed;

		public override string ChannelName => "grpc-client";
		protected Channel GrpcChannel { get; private set; }
		protected IRPCGroundLink.IRPCGroundLinkClient Client { get; private set; }
		public GrpcRemoteServerConnection Connection { get; private set; } = null;

		#region Construction

		~GrpcClientChannel()
		{
			StopListening(null);
		}

		#endregion

		/// <summary>
		/// Gets the channel URI.
		/// </summary>
		/// <returns>The channel URI.</returns>
		public override string GetChannelUri()
		{
			return "grpc://grpc-remoting";
		}

		public override void StartListening(object data)
		{
			Connect((GrpcClientChannelSettings)data);
		}

		public override void StopListening(object data)
		{
			Disconnect();
		}
		
		public virtual void Connect(GrpcClientChannelSettings settings, Dictionary<string, string> headers = null)
		{
			lock (statusLock)
			{
				if (IsConnected)
					throw new System.InvalidOperationException("Already connected!");

				// A non-empty shared secret is added to the caller's dictionary, and Add throws if
				// that key is already there.
				if (!string.IsNullOrEmpty(settings?.SharedSecret))
				{
					if (headers == null)
						headers = new Dictionary<string, string>();

					headers.Add(CustomHeaders.SharedKey, settings.SharedSecret);
				}

				try
				{
					ChannelCredentials creds = ChannelCredentials.Insecure;
					if (settings.Secure == true)
					{
						var certLoader = new TrustedRootCertificateLoader();
						creds = new SslCredentials(certLoader.GetRootCertificatesAsPem(false));
					}

					// Endpoint.Value throws when no endpoint is set; the catch below handles that
					// like any other failure.
					GrpcChannel = new Channel(settings.NetworkAddress, settings.Endpoint.Value, creds);
					Client = new IRPCGroundLink.IRPCGroundLinkClient(GrpcChannel);
					Connection = new GrpcRemoteServerConnection(Client, headers);
					RegisterConnection(Connection);
				}
				catch (Exception)
				{
					// Shuts down any channel or connection made before the failure, then rethrows.
					Disconnect();
					Connection = null;
					throw;
				}
			}
		}

		public virtual void Disconnect()
		{
			lock (statusLock)
			{
				DestroyAllConnections();
				GrpcChannel?.ShutdownAsync().Wait();

				GrpcChannel = null;
				Client = null;
			}
		}

		#region Overrides

		/// <summary>
		/// The id is ignored: this channel has at most one connection, and the result may be null
		/// or closed.
		/// </summary>
		public override IGrpcRemotingConnection GetConnection(string id)
		{
			return Connection;
		}

		/// <summary>
		/// Clearing Connection first makes IsConnected false before the channel shuts down and the
		/// base class cancels pending calls.
		/// </summary>
		protected override void OnConnectionClosed(GrpcConnectionEventArgs eventArgs)
		{
			Connection = null;
			Disconnect();
			base.OnConnectionClosed(eventArgs);
		}

		#endregion
	}
}
