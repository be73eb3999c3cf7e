using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.IO;
using System.Runtime.Remoting.Messaging;
using Grpc.Core;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
				/// <summary>
		/// Implements sink for outgoing (local) requests to a remote object.
		/// </summary>
	public class GrpcOutboundRequestSink : IClientChannelSink
	{
		/// <summary>
		/// This is the last sink of the client chain.
		/// </summary>
		public IClientChannelSink NextChannelSink => null;

		/// <summary>
		/// Gets a property collection for this sink.
		/// </summary>
		/// <remarks>Always <c>null</c> for an outbound request sink.</remarks>
		public System.Collections.IDictionary Properties
		{
			get;
			private set;
		}

		public GrpcChannelBase Channel
		{
			get; private set;
		}

        #region IClientchannelSink implementation

		/// <summary>
		/// Initializes a new instance of the <see cref="GrpcOutboundRequestSink"/> object.
		/// </summary>
		/// <param name="channel"></param>
		public GrpcOutboundRequestSink(GrpcChannelBase channel)
        {
			Channel = channel;
        }

		/// <summary>
		/// Processes the specified message asynchronously.
		/// </summary>
		/// <param name="sinkStack"></param>
		/// <param name="msg"></param>
		/// <param name="headers"></param>
		/// <param name="stream"></param>
		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack,
            IMessage msg, ITransportHeaders headers, Stream stream)
        {
            // The call is registered before it is sent, so an early response can still be matched.
            var remoteCall = CreateAndRegisterRemoteCall(msg, headers, stream);

			var timeout = Channel.GetTimeout(remoteCall.MethodName);

			// The continuation runs on any outcome. The call is passed as state, and
			// AsyncProcessResponse sorts out faults.
			remoteCall.InvokeAsync(timeout, true).ContinueWith(t =>
					AsyncProcessResponse(sinkStack, remoteCall, null, null));
        }

		/// <summary>
		/// Processes the response from the specified call asynchronously.
		/// </summary>
		/// <param name="sinkStack"></param>
		/// <param name="state"></param>
		/// <param name="headers"></param>
		/// <param name="stream"></param>
		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack,
            object state, ITransportHeaders headers, Stream stream)
        {
			try
			{
				var remoteCall = (RemoteCall)state;
				
				// A faulted call is dispatched as is. Otherwise the response is unpacked for the
				// formatter above.
				if (remoteCall.IsFaulted)
                    sinkStack.DispatchException(remoteCall.Exception);
                else
				{ 
					remoteCall.Response.Unpack(out headers, out stream);
					sinkStack.AsyncProcessResponse(headers, stream);
				}
			}
			catch (Exception ex)
			{
				// A failure while unpacking or dispatching is dispatched wrapped in a
				// GroundLink_RemoteCallFailed exception.
				sinkStack.DispatchException(new System.Exception(
					ErrorStrings.GroundLink_RemoteCallFailed, ex));
			}
        }

        /// <summary>
        /// <para>Not supported!</para>
        /// <para>It would be needed to send large streams.</para>
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

		/// <summary>
		/// Processes the specified message synchronously.
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="requestHeaders"></param>
		/// <param name="requestStream"></param>
		/// <param name="responseHeaders"></param>
		/// <param name="responseStream"></param>
		public void ProcessMessage(IMessage msg,
            ITransportHeaders requestHeaders, Stream requestStream,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            var remoteCall = CreateAndRegisterRemoteCall(msg, requestHeaders, requestStream);

			try
			{
				var timeout = Channel.GetTimeout(remoteCall.MethodName);
				// Blocks this caller until a response arrives, the timeout expires, or the call is
				// cancelled.
				remoteCall.InvokeAsync(timeout, false).Wait();
				remoteCall.Response.Unpack(out responseHeaders, out responseStream);
			}
			catch (Exception ex)
			{
				// If the call itself faulted, its own exception is thrown. Otherwise the caught
				// exception is wrapped.
				remoteCall.ThrowIfFaulted();

				throw new System.Exception(
					ErrorStrings.GroundLink_RemoteCallFailed, ex);
			}
		}

		#endregion

		/// <summary>
		/// Handles outgoing (local) requests.
		/// </summary>
		private RemoteCall CreateAndRegisterRemoteCall(
			IMessage msg, ITransportHeaders requestHeaders, Stream requestStream)
		{
			var methodMsg = (IMethodCallMessage)msg;
			string requestUri = ResolveMethodCallRequestUri(methodMsg);
			var connectionId = ResolveConnectionIdFromRequestUri(requestUri);

			var connection = Channel.GetConnection(connectionId);
			// Checked before any registration, so a closed connection leaves nothing pending.
			if (connection == null || connection.IsClosed)
				throw new OperationCanceledException(ErrorStrings.GroundLink_ConnectionClosed);

			// Creates header object to store requested URI. Uncertain whether this is really needed,
			// but it makes it possible to store the URI in the message each time it is repackaged
			// during the request.
			requestHeaders["__RequestUri"] = requestUri;

			var request = GroundLinkMessage.CreateRequest(requestUri, requestHeaders, requestStream);
			// An oversized request throws here, before it is registered or sent.
			if (connection.HasMessageSizeLimit())
			{
                var size = request.CalculateSize();
                if (size > connection.MaxMessageSize)
                {
                    throw new Exception(string.Format(ErrorStrings.MessageSizeExceeded, size, connection.MaxMessageSize));
                }
			}

            var remoteCall = new RemoteCall(request, methodMsg, connection);
			Channel.RegisterRemoteCall(remoteCall);
			return remoteCall;
		}


		private string ResolveMethodCallRequestUri(IMethodCallMessage msg)
		{
			Channel.Parse(msg.Uri, out string objectUri);
			// A URI that does not parse as absolute is used unchanged.
			return objectUri ?? msg.Uri;
		}

        private string ResolveConnectionIdFromRequestUri(string requestUri)
		{
			var connectionId = "";
			// Normalized to one leading slash: "//abc123/obj" becomes "/abc123/obj". Splitting
			// gives ["", "abc123", "obj"], so the id is "abc123". "/obj" has only two parts and
			// yields "".
			requestUri = "/" + requestUri.TrimStart('/');
			if (requestUri.StartsWith("/"))
			{
				var uriParts = requestUri.Split('/');
				if (uriParts.Length > 2)
					connectionId = uriParts[1];
			}

			return connectionId;
		}

	}


	/// <summary>
	/// Represents a factory for outgoing (local) request sinks.
	/// </summary>
	class GrpcOutboundRequestSinkProvider : IClientChannelSinkProvider
	{
		public IClientChannelSinkProvider Next
		{
			get;
			set;
		}

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			// The channel must be a GrpcChannelBase. Any other channel makes this cast throw.
			return ((GrpcChannelBase)channel).GetOutboundRequestSink(url, remoteChannelData);
		}
	}
}
