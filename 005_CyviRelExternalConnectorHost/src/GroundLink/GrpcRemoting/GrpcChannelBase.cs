using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using Grpc.Core;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Represents a remoting channel.
	/// </summary>
	public abstract class GrpcChannelBase : IChannelSender, IChannelReceiver
	{
		public abstract string ChannelName { get; }
		public int ChannelPriority { get; set; } = 1;

		#region Connection events

		public virtual event EventHandler<GrpcConnectionEventArgs> Connected;
		public virtual event EventHandler<GrpcConnectionEventArgs> Disconnected;

		#endregion

		#region Properties

		protected IChannelDataStore DataStore { get; set; }
		protected IClientChannelSinkProvider ClientSinkProviderChain { get; set; }
		protected IServerChannelSinkProvider ServerSinkProviderChain { get; set; }

		#endregion

		protected readonly List<IGrpcRemotingConnection> connections = new List<IGrpcRemotingConnection>();
		private readonly Dictionary<string, RemoteCall> pendingRequests = new Dictionary<string, RemoteCall>();

		protected int quickTimeout = 15000;
		protected int defaultTimeout = 60000;
		protected int extendedTimeout = 600000;
		protected Dictionary<string, int> methodTimeouts;


		/// <summary>
		/// Both sink provider chains are built here through virtual calls, so overrides run before
		/// any derived constructor body has executed.
		/// </summary>
		protected GrpcChannelBase()
		{
			CreateInboundRequestSinkProviderChain();
			CreateOutboundRequestSinkProviderChain();
		}

		/// <summary>
		/// Parses the url to contain an authority and an object uri.
		/// </summary>
		/// <param name="url">The url.</param>
		/// <param name="objectUri">The object uri.</param>
		/// <returns>The authority.</returns>
		public virtual string Parse(string url, out string objectUri)
		{
			objectUri = null;
			string authority = null;
			try
			{
				var uri = new Uri(url);
				authority = uri.Authority;
				objectUri = uri.AbsolutePath;
			}
			catch (Exception)
			{
				// invalid uri
				objectUri = null;
				authority = null;
			}
			return authority;
		}

		/// <summary>
		/// Creates the message sink for remote communications.
		/// </summary>
		/// <param name="url">The url of object.</param>
		/// <param name="remoteChannelData">The remote channel data.</param>
		/// <param name="objectUri">The object uri.</param>
		/// <returns>The message sink.</returns>
		public virtual IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectUri)
		{
			objectUri = null;

			if (url != null)
			{
				Parse(url, out objectUri);
			}
			else if (remoteChannelData != null)
			{
				IChannelDataStore data = remoteChannelData as IChannelDataStore;
				if (data != null)
				{
					// Only the first channel URI is used. The url is replaced only when that URI
					// parses.
					if (Parse(data.ChannelUris[0], out objectUri) != null)
					{
						url = data.ChannelUris[0];
					}
				}
			}

			// The client chain ends in GrpcOutboundRequestSinkProvider, so the sink returned
			// always forwards to the shared outbound request sink.
			return (IMessageSink)ClientSinkProviderChain.CreateSink(this, url, remoteChannelData);
		}

		public object ChannelData
		{
			get
			{
				return DataStore;
			}
		}

		public virtual string[] GetUrlsForUri(string objectUri)
		{
			// A leading slash is added, so "obj" and "/obj" yield the same URL.
			if (!objectUri.StartsWith("/"))
				objectUri = "/" + objectUri;
			return new[] { GetChannelUri() + objectUri };
		}

		public virtual void StartListening(object data)
		{
			// only clients
			throw new NotSupportedException();
		}

		public virtual void StopListening(object data)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the channel URI.
		/// </summary>
		/// <returns>The channel URI.</returns>
		public virtual string GetChannelUri()
		{
			return "grpc://" + ChannelName;
		}

		/// <summary>
		/// Gets the parameters for message formatters.
		/// </summary>
		/// <returns>The parameters.</returns>
		protected virtual Dictionary<string, string> GetProviderProperties()
		{
			// Provider properties are string-valued, so the filter level is passed by its enum
			// name ("Full").
			return new Dictionary<string, string>
			{
				{ "typeFilterLevel", Enum.GetName(typeof(TypeFilterLevel), TypeFilterLevel.Full) }
			};
		}

		/// <summary>
		/// Creates the inbound request sink provider chain.
		/// </summary>
		protected virtual void CreateInboundRequestSinkProviderChain()
		{
			ServerSinkProviderChain = new BinaryServerFormatterSinkProvider(GetProviderProperties(), null);
			// Every provider in the server chain is offered the channel data store.
			for (var provider = ServerSinkProviderChain; provider != null; provider = provider.Next)
			{
				provider.GetChannelData(DataStore);
			}
		}

		/// <summary>
		/// Creates the outbound request sink provider chain.
		/// </summary>
		protected virtual void CreateOutboundRequestSinkProviderChain()
		{
			ClientSinkProviderChain = new BinaryClientFormatterSinkProvider(GetProviderProperties(), null);

			var provider = ClientSinkProviderChain;
			// Walks to the tail so the gRPC provider comes after the binary formatter. Messages
			// are therefore serialized before they reach the transport sink.
			for (; provider.Next != null; provider = provider.Next) { }
			provider.Next = new GrpcOutboundRequestSinkProvider();
		}

		#region Sink management

		private GrpcOutboundRequestSink outboundSink = null;
		/// <summary>
		/// Gets the outbound request sink.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <param name="remoteChannelData">The remote channel data.</param>
		/// <returns>The sink.</returns>
		public GrpcOutboundRequestSink GetOutboundRequestSink(string url, object remoteChannelData)
		{
			// One outbound sink is shared by every URL. The url and remoteChannelData arguments do
			// not select a different sink.
			if (outboundSink == null)
			{
				outboundSink = new GrpcOutboundRequestSink(this);
			}
			return outboundSink;
		}

		private GrpcInboundRequestSink inboundSink = null;
		/// <summary>
		/// Gets the inbound request sink.
		/// </summary>
		/// <returns>The sink.</returns>
		private GrpcInboundRequestSink GetInboundRequestSink()
		{
			if (inboundSink == null)
			{
				// The server sink chain is built on the first inbound request, not in the
				// constructor.
				var sinkChain = ChannelServices.CreateServerChannelSinkChain(ServerSinkProviderChain, this);

				inboundSink = new GrpcInboundRequestSink(sinkChain);
			}
			return inboundSink;
		}

		#endregion

		#region IGroundLinkChannel


		public virtual IGrpcRemotingConnection[] GetConnections()
		{
			lock (connections)
			{
				// Returns a snapshot, so callers can enumerate it without holding the lock.
				return connections.ToArray();
			}
		}

		public virtual IGrpcRemotingConnection GetConnection(string id)
		{
			lock (connections)
			{
				// Closed connections never match, even when their id is equal.
				return connections.FirstOrDefault(c => c.Id == id && !c.IsClosed);
			}
		}

		protected void DestroyAllConnections()
		{
			lock (connections)
			{
				// Iterates a copy so the list can change while connections are closing without
				// breaking the enumeration.
				foreach (var con in connections.ToArray())
					con.Close();
					
				connections.Clear();
			}
		}

		/// <summary>
		/// Registers a connection for this channel.
		/// This enables events and message handling for the connection.
		/// </summary>
		/// <param name="connection">The connection</param>
		protected void RegisterConnection(IGrpcRemotingConnection connection)
		{
			lock (connections)
			{
				// The connection is listed before handlers are attached. A message arriving at
				// once can therefore already find it through GetConnection.
				connections.Add(connection);
			}
			connection.Closed += (sender, e) =>
			{
				// Should be done async to not to block the response sent above in OnRequestReceived
				Task.Run(() => OnConnectionClosed(e));
			};
			// Subscribing here may start the connection's read loop, so this must come after the
			// Closed handler is attached.
			connection.MessageReceived += (sender, e) =>
			{
				// Should be done async to not to block the response sent above in OnRequestReceived
				Task.Run(() => OnMessageReceived((IGrpcRemotingConnection)sender, e.Message));
			};
			// Raised only after both handlers are attached, so Connected subscribers can already
			// send and receive.
			Connected?.Invoke(this, new GrpcConnectionEventArgs(connection));
		}

        /// <summary>
        /// Handles connection closes.
        /// </summary>
        protected virtual void OnConnectionClosed(GrpcConnectionEventArgs eventArgs)
        {
            // Removed before Disconnected is raised, so its handlers no longer see this connection
            // in GetConnections.
            RemoveConnection(eventArgs.Connection);
            Disconnected?.Invoke(this, eventArgs);
        }

        protected void RemoveConnection(IGrpcRemotingConnection connection)
		{
			lock (connections)
			{
				connections.RemoveAll(c => c == connection);
			}
			lock (pendingRequests)
			{
				// Calls still waiting on the lost connection are cancelled instead of waiting for
				// their timeout.
				foreach (var pending in pendingRequests.Values)
				{
					if (pending.Connection == connection)
					{
						pending.Cancel();
					}
				}
			}
		}

        

		public void RegisterRemoteCall(RemoteCall remoteCall)
		{
			// A call that has already finished cannot be registered. A duplicate Id makes Add
			// throw.
			if (remoteCall.IsFinished) throw new ArgumentException();
			// The entry is removed once the call's task ends, whatever the outcome.
			remoteCall.Task.ContinueWith(t => DequeuePendingRequest(remoteCall.Id));
			lock (pendingRequests)
			{
				pendingRequests.Add(remoteCall.Id, remoteCall);
			}
		}

		#endregion

		#region Message handling

		private void OnMessageReceived(IGrpcRemotingConnection connection, GroundLinkMessage msg)
		{
			// Messages of any other type are ignored.
			if (msg.Type == GroundLinkMessageType.Request)
			{
				OnRequestReceived(connection, msg);
			}
			else if (msg.Type == GroundLinkMessageType.Response)
			{
				OnResponseReceived(connection, msg);
			}
		}

        private void OnRequestReceived(IGrpcRemotingConnection connection, GroundLinkMessage request)
		{
			var sink = GetInboundRequestSink();
			sink.OnRequestReceived(connection, request);
		}

		private void DequeuePendingRequest(string requestId)
		{
			lock (pendingRequests)
			{
				pendingRequests.Remove(requestId);
			}
		}

		private void OnResponseReceived(IGrpcRemotingConnection connection, GroundLinkMessage response)
		{
			lock (pendingRequests)
			{
				RemoteCall call;
				// Responses with no pending entry, for example after a timeout or cancellation,
				// are dropped.
				if (pendingRequests.TryGetValue(response.Id, out call))
				{
					call.Complete(response);
				}
			}
		}

		#endregion

		#region Timeouts

		/// <summary>
		/// Sets all timeouts.
		/// </summary>
		/// <param name="timeoutSettings"></param>
		public virtual void SetTimeouts(TimeoutSettings timeoutSettings)
		{
			// Settings are in seconds and stored in milliseconds: Quick = 15 becomes 15000. Any
			// negative value collapses to -1, meaning infinite, and 0 stays 0.
			if (timeoutSettings == null)
			{
				timeoutSettings = new TimeoutSettings();
			}

			var methodTimeouts = new Dictionary<string, int>();
			if (timeoutSettings.MethodTimeouts != null)
			{
				foreach (var methodTimeout in timeoutSettings.MethodTimeouts)
				{
					// Entries without a value or a name are skipped. For a repeated name the last
					// entry wins.
					if (methodTimeout.Timeout.HasValue && !String.IsNullOrEmpty(methodTimeout.Name))
					{
						methodTimeouts[methodTimeout.Name] = 
							Math.Max(-1, methodTimeout.Timeout.Value * 1000);
					}
				}
			}

			quickTimeout = Math.Max(-1, timeoutSettings.Quick * 1000);
			defaultTimeout = Math.Max(-1, timeoutSettings.Default * 1000);
			extendedTimeout = Math.Max(-1, timeoutSettings.Extended * 1000);
			// The map is filled first and then swapped in as a whole, so GetTimeout never reads a
			// partly built map.
			this.methodTimeouts = methodTimeouts;
		}

		/// <summary>
		/// Sets all timeouts.
		/// </summary>
		/// <param name="quick"></param>
		/// <param name="normal"></param>
		/// <param name="extended"></param>
		/// <param name="methodTimeouts"></param>
		public virtual void SetTimeouts(int quick, int normal, int extended, Dictionary<string, int> methodTimeouts = null)
		{
			// These values are already milliseconds. Negatives become -1 (infinite).
			quickTimeout = Math.Max(-1, quick);
			defaultTimeout = Math.Max(-1, normal);
			extendedTimeout = Math.Max(-1, extended);
			// Copied so later changes to the caller's dictionary have no effect.
			this.methodTimeouts = methodTimeouts == null 
				? new Dictionary<string, int>() : new Dictionary<string, int>(methodTimeouts);
		}

		/// <summary>
		/// Gets the time in milliseconds while the server should wait for an answer to a request.
		/// </summary>
		/// <returns>The time in milliseconds. Negative values indicate an infinite timeout.</returns>
		public virtual int GetTimeout(string methodName = null)
		{
			int timeout;
			// A per-method timeout overrides the RemoteCallControl.Timeout mode.
			if (!String.IsNullOrEmpty(methodName) && methodTimeouts != null && methodTimeouts.TryGetValue(methodName, out timeout))
			{
				return timeout;
			}

			switch (RemoteCallControl.Timeout)
			{
				case RemoteCallTimeout.Default:
					return defaultTimeout;
				case RemoteCallTimeout.Quick:
					return quickTimeout;
				case RemoteCallTimeout.Extended:
					return extendedTimeout;
				case RemoteCallTimeout.None:
					return -1;
				case RemoteCallTimeout.Immediate:
					return 0;
				default:
					return defaultTimeout;
			}
		}

		#endregion
	}
}
