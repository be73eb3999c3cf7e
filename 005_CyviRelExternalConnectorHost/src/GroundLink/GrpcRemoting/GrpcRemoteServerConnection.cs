using Grpc.Core;
using CyviRel.ExternalConnectorHost.RemotingServices;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// A client-side connection to a remote server.
	/// </summary>
	public class GrpcRemoteServerConnection : MarshalByRefObject, IGrpcRemotingConnection
	{
		#region private fields
		/// <summary>
		/// The underlying connection.
		/// </summary>
		private AsyncDuplexStreamingCall<GroundLinkMessage, GroundLinkMessage> connection;

		/// <summary>
		/// An object used to synchronize starting the message listener.
		/// </summary>
		private readonly object myTaskLock = new object();

		/// <summary>
		/// Stores any awaiting task.
		/// </summary>
		private Task newMessageTask;

		/// <summary>
		/// The token source for cancellation.
		/// </summary>
		private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

		/// <summary>
		/// The handlers for received messages.
		/// </summary>
		private EventHandler<RemoteMessageReceivedEventArgs> messageReceived;
		#endregion private fields

		#region properties
		public string Id { get; set; }

		/// <summary>
		/// This is true if the connection has been requested to close, or if it is actually closed.
		/// </summary>
		public bool IsClosed { get; private set; }

		/// <summary>
		/// The last time a message was received.
		/// </summary>
		public DateTime LastMessageReceived { get; private set; }

		/// <summary>
		/// Gets the response headers sent by the server.
		/// </summary>
		public IReadOnlyDictionary<string, string> Headers { get; protected set; }

		/// <summary>
		/// The maximum message size, or -1 if not known.
		/// </summary>
		public int MaxMessageSize { get; protected set; } = -1;
		#endregion properties
		#region events
		/// <summary>
		/// This event is raised whenever the underlying connection is closed.
		/// </summary>
		public event EventHandler<GrpcConnectionEventArgs> Closed;

		/// <summary>
		/// Wrap all add-remove operations for MessageReceived with the synchronized attribute
		/// in case something registers, unregisters or invokes it at the same time.
		/// </summary>
		public event EventHandler<RemoteMessageReceivedEventArgs>	MessageReceived
		{
			// Synchronized locks on the instance, the same lock that Close and SendMessage take.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				// Once closed, no handler can be added, so a closed connection cannot be revived.
				if (IsClosed)
					throw new ObjectDisposedException(this.ToString());

				this.messageReceived += value;
				// Start the next message listener if it's the first time.
				lock (this.myTaskLock)
				{
					// The listener starts only when the first handler arrives; after that each
					// received message starts the next read.
					if (this.messageReceived != null && this.newMessageTask == null)
						this.StartNextMessageListener();
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				// Removing the last handler closes the connection for good.
				this.messageReceived -= value;
				if (this.messageReceived == null)
					this.Close();
			}
		}
		#endregion events

		#region constructors
		/// <summary>
		/// Construct instance.
		/// </summary>
		public GrpcRemoteServerConnection(IRPCGroundLink.IRPCGroundLinkClient client,
			Dictionary<string, string> requestHeaders = null)
		{
			if (client == null)
				throw new ArgumentNullException(nameof(client));

			var metaData = new Metadata();
			if (requestHeaders != null)
			{
				foreach (var header in requestHeaders)
				{
					// Metadata keys must be ASCII, so a non-ASCII key is rejected.
					if (!this.IsAscii(header.Key))
						throw new Exception(string.Format(ErrorStrings.GroundLink_HeaderKeyNonAscii, header.Key));
					metaData.Add(new Metadata.Entry(header.Key, header.Value));
					// A non-ASCII value is kept under its key and also sent percent-encoded under
					// "<key>-pct", e.g. "é" under "name" adds "name-pct" = "%C3%A9".
					if (!this.IsAscii(header.Value))
						metaData.Add(new Metadata.Entry($"{header.Key}-pct", Uri.EscapeDataString(header.Value)));
				}
			}
			// The call uses this instance's token, so cancelling it in Close ends the stream.
			this.connection = client.OpenGroundLinkChannel(metaData, cancellationToken: this.cancellationSource.Token);
			// Headers stays null and MaxMessageSize stays -1 until the server's response headers
			// arrive. If that task faults, t.Result throws inside the continuation and neither is
			// set.
			this.connection.ResponseHeadersAsync.ContinueWith(
				t =>
				{
					this.Headers = CustomHeaders.MetadataToDictionary(t.Result);
					this.MaxMessageSize = CustomHeaders.GetMaxMessageSize(this.Headers);
				});
		}
		#endregion

		#region methods
		public void Close(Exception ex = null)
		{
			// Check and set under the lock so only the first caller cancels, disposes and raises
			// Closed.
			lock (this)
			{
				if (this.IsClosed)
					return;
				this.IsClosed = true;
			}

			// Cancelling makes a pending MoveNext complete as canceled; its handler then calls
			// Close again, which returns early.
			this.cancellationSource.Cancel();
			this.connection.Dispose();
			// ex is null for a normal close, or the listener's fault.
			this.Closed?.Invoke(this, new GrpcConnectionEventArgs(this, ex));
		}

		/// <summary>
		/// Sends a message.
		/// </summary>
		public void SendMessage(GroundLinkMessage message)
		{
			if (this.IsClosed)
				throw new ObjectDisposedException(this.ToString());
			lock (this)
			{
				// Writes are serialized under the instance lock because a gRPC stream allows only
				// one pending write. The call blocks until the write completes.
				this.connection.RequestStream.WriteAsync(message).Wait();
			}
		}

		/// <summary>
		/// Starts a task to listen for messages from the other side.
		/// </summary>
		private void StartNextMessageListener()
		{
			// No further read is issued once closed.
			if (this.IsClosed)
				return;

			// Create a task to receive all messages from the client.
			this.newMessageTask = this.connection.ResponseStream.MoveNext(this.cancellationSource.Token).ContinueWith(this.OnMoveNextRequestMessage);
		}

		/// <summary>
		/// Called when the next request message is received.
		/// </summary>
		/// <param name="nextMessageTask">Task that received the message.</param>
		private void OnMoveNextRequestMessage(Task<bool> nextMessageTask)
		{
			// Faulted, canceled and end-of-stream all close the connection and stop the read loop.
			if (nextMessageTask.IsFaulted)
			{
				// Abort due to error.
				this.Close(nextMessageTask.Exception);
				return;
			}
			else if (nextMessageTask.IsCanceled)
			{
				// It has been canceled, meaning a close request.
				this.Close();
				return;
			}
			else if (!nextMessageTask.Result)
			{
				// No more messages, close.
				this.Close();
				return;
			}

			// Gets the message.
			GroundLinkMessage message = this.connection.ResponseStream.Current;

			// Process the message.
			this.LastMessageReceived = DateTime.Now;
			// Handlers run on the continuation thread and the next read starts only after they
			// return, so messages are delivered one at a time, in order.
			this.messageReceived?.Invoke(this, new RemoteMessageReceivedEventArgs(message));
			this.StartNextMessageListener();
		}

		/// <summary>
		/// Returns true if the string is ASCII and doesn't need any escaping.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		private bool IsAscii(string s)
			=> System.Text.Encoding.UTF8.GetByteCount(s) == s.Length;
		#endregion methods
	}

	/// <summary>
	/// Represents the event arguments for a remote message received event.
	/// </summary>
	[Serializable]
	public class RemoteMessageReceivedEventArgs : EventArgs
	{
		#region properties
		/// <summary>
		/// Gets or sets the message that was received
		/// </summary>
		/// <value>A Message struct representing the message that was recieved.</value>
		public GroundLinkMessage Message { get; private set; }
		#endregion

		#region constructors
		/// <summary>
		/// Initializes a new instance of the RemoteMessageReceivedEventArgs class.
		/// </summary>
		/// <param name="message">The message that was received.</param>
		public RemoteMessageReceivedEventArgs(GroundLinkMessage message)
		{
			this.Message = message;
		}
		#endregion
	}
}
