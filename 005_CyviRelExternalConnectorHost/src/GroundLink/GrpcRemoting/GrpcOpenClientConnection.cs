using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Utils;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Represents a connection for an open client.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Most of the methods and properties implemented by this class are thread safe.
	/// </para>
	/// </remarks>
	public class GrpcOpenClientConnection : MarshalByRefObject, IGrpcRemotingConnection
    {
        private readonly object myTaskLock = new object();
        private readonly TaskCompletionSource<bool> closeTaskSource = new TaskCompletionSource<bool>();
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private IAsyncStreamReader<GroundLinkMessage> requestStream;
        private IServerStreamWriter<GroundLinkMessage> responseStream;
        public ServerCallContext Context { get; private set; }
        private EventHandler<RemoteMessageReceivedEventArgs> messageReceived;
        private Task newMessageTask;

        public virtual int MaxMessageSize { get; protected set; } = -1;

		/// <summary>
		/// Gets the identifier for the client (to uniquely identify information passed to callbacks).
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Gets a value indicating if the client has closed the connection.
		/// </summary>
		public bool IsClosed => closeTaskSource.Task.IsCompleted;

		/// <summary>
		/// Gets the timestamp of last message received.
		/// </summary>
		public DateTime LastMessageReceived { get; private set; }

		/// <summary>
		/// Gets the headers passed when this connection was initialized.
		/// </summary>
		public IReadOnlyDictionary<string, string> Headers { get; protected set; }

		#region Events

		/// <summary>
		/// Notifies when a message is received.
		/// </summary>
		public event EventHandler<RemoteMessageReceivedEventArgs> MessageReceived
		{
			// Synchronized locks on this instance, the same lock used by Close and SendMessage.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				if (IsClosed)
					throw new InvalidOperationException(ErrorStrings.GroundLink_ConnectionClosed);
				messageReceived += value;

				lock (myTaskLock)
				{
					// The read loop is started only once, when the first handler is attached.
					if (messageReceived != null
						&& newMessageTask == null)
						StartNextMessageListener();
				}
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				messageReceived -= value;

				// Removing the last handler closes the connection, because nothing would read
				// further messages.
				if (messageReceived == null)
				{
					Close();
				}
			}
		}

		/// <summary>
		/// Notifies when the connection is closed by either side.
		/// </summary>
		public event EventHandler<GrpcConnectionEventArgs> Closed;

		#endregion

		#region Construction

		public GrpcOpenClientConnection(IAsyncStreamReader<GroundLinkMessage> requestStream, IServerStreamWriter<GroundLinkMessage> responseStream, ServerCallContext context)
		{
			this.requestStream = requestStream;
			this.responseStream = responseStream;
			Context = context;

			// Context may be null. The connection id is taken from the request headers.
			Headers = CustomHeaders.MetadataToDictionary(Context?.RequestHeaders);
			Id = CustomHeaders.GetRemotingServerId(Headers);
		}

		#endregion

		public void Close(Exception ex = null)
		{
			// Calling Close multiple times is allowed -> do nothing if already closed.
			lock (this)
			{
				// Close is idempotent. Cancelling also ends a pending read.
				if (IsClosed) return;
				cancellationSource.Cancel();
				closeTaskSource.SetResult(true);
			}
			// Runs outside the lock. Closed is raised at most once, since only the first Close
			// gets past the IsClosed check.
			requestStream = null;
			responseStream = null;
			Context = null;
			Closed?.Invoke(this, new GrpcConnectionEventArgs(this, ex));
		}

		public async Task ClosedAsync()
		{
			// With no subscribers nothing reads, so the connection is closed rather than awaited
			// forever.
			if (messageReceived == null)
				Close();
			await closeTaskSource.Task;
		}

		public void SendMessage(GroundLinkMessage message)
		{
			lock (this)
			{
				if (IsClosed)
					throw new InvalidOperationException(ErrorStrings.GroundLink_ConnectionClosed);
				// The lock keeps one write in flight, because a gRPC server stream rejects
				// concurrent writes.
				responseStream.WriteAsync(message).Wait();
			}
		}

		private void StartNextMessageListener()
		{
			if (IsClosed) return;
			// Only one read is outstanding at a time. The next read starts after handlers run, so
			// messages arrive in order.
			newMessageTask = requestStream
				// Blocks until next message is available or the stream is completed
				.MoveNext(cancellationSource.Token)
				.ContinueWith(OnMoveNextRequestMessage);
		}

		private void OnMoveNextRequestMessage(Task<bool> nextMessageTask)
		{
			if (nextMessageTask.IsFaulted)
			{
				// Housekeeping in case the task was aborted with an exception.
				Close(nextMessageTask.Exception);
				return;
			}
			if (nextMessageTask.IsCanceled)
			{
				// Housekeeping in case the task was cancelled.
				Close(new OperationCanceledException());
				return;
			}

			// If close has been called the called result could be false
			if (!nextMessageTask.Result)
			{
				Close();
				return;
			}

			var message = requestStream.Current;
			LastMessageReceived = DateTime.Now;
			// Handlers run on the continuation thread. GrpcChannelBase hands the work off to
			// Task.Run.
			messageReceived?.Invoke(this, new RemoteMessageReceivedEventArgs(message));
			// Start background task to prepare reading the next message
			StartNextMessageListener();
		}

	}
}
