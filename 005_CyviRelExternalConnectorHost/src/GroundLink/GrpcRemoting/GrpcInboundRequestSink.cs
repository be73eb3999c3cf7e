using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.IO;
using System.Runtime.Remoting.Messaging;
using Grpc.Core;

namespace CyviRel.ExternalConnectorHost.GroundLink.GrpcRemoting
{
	/// <summary>
	/// Implements sink for incoming (remote) request.
	/// </summary>
	public class GrpcInboundRequestSink : IServerChannelSink
	{
		/// <summary>
		/// Gets the next sink in the sink chain for processing responses.
		/// </summary>
		public IServerChannelSink NextChannelSink
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a property collection for this sink.
		/// </summary>
		/// <remarks>Always <c>null</c> for an inbound request sink.</remarks>
		public System.Collections.IDictionary Properties
		{
			// Never assigned, so it is always null.
			get;
			private set;
		}

		#region Implements IServerChannelSink

		/// <summary>
		/// Initializes a new instance of the <see cref="GrpcInboundRequestSink"/> class.
		/// </summary>
		/// <param name="nextSink">The next sink in the inbound request chain.</param>
		public GrpcInboundRequestSink(IServerChannelSink nextSink)
		{
			NextChannelSink = nextSink;
		}

		/// <summary>
		/// <para>Not supported!</para> 
		/// <para>It would be needed when .NET executes a method call using asyncronous pattern.</para>
		/// </summary>
		/// <param name="sinkStack">The remaining sink chain that the message traverses.</param>
		/// <param name="state">The sink state stored by this sink during processing of the request.</param>
		/// <param name="msg">The message that was processed (which resulted in the response).</param>
		/// <param name="headers">The response headers read from the current message, and headers added by the processing of this sink.</param>
		/// <param name="stream">The response stream read from the current message, after processing by this sink.</param>
		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// <para>Not supported because <c>AsyncProcessResponse</c> method is not supported.</para>
		/// </summary>
		/// <param name="sinkStack">The remaining sink chain that the message traverses.</param>
		/// <param name="state">The sink state stored by this sink during processing of the request.</param>
		/// <param name="msg">The response message.</param>
		/// <param name="headers">The headers that will be transmitted with the response.</param>
		/// <returns>A stream to which the serialized <paramref name="msg"/> and <paramref name="headers"/> will be written.</returns>
		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
		{
			// Returns null, so the formatter sink supplies its own response stream.
			return null;
		}

		/// <summary>
		/// <para>Not supported!</para>
		/// <para>Requests are handled by <see cref="OnRequestReceived"/>.</para>
		/// </summary>
		/// <param name="sinkStack">The remaining sink chain that the message traverses.</param>
		/// <param name="requestMsg">The request message.</param>
		/// <param name="requestHeaders">The headers as read from the current message.</param>
		/// <param name="requestStream">The stream as read from the current message.</param>
		/// <param name="responseMsg">The response message that will be serialized and returned to the client.</param>
		/// <param name="responseHeaders">The headers that will be transmitted with the response.</param>
		/// <param name="responseStream">A <see cref="Stream"/> containing the serialized response message for transmission along the return path.</param>
		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region Request/response handling

		/// <summary>
		/// Handles incoming (remote) request.
		/// </summary>
		/// <param name="connection">The <see cref="IGrpcRemotingConnection"/> object on which the request was received on.</param>
		/// <param name="request">The received message.</param>
		public void OnRequestReceived(IGrpcRemotingConnection connection, GroundLinkMessage request)
		{
			// Test messages are dropped without a response.
			if (request.IsTestMessage)
				return;

			var sinkStack = new ServerChannelSinkStack();
			// This sink is pushed as the origin of the stack and popped again before a completed
			// response is sent.
			sinkStack.Push(this, null);

			ITransportHeaders reqHeaders;
			Stream reqStream;
			request.Unpack(out reqHeaders, out reqStream);
            // Disable custom error handling for incoming requests.
            // Custom error handling will be handled by the client request sink, if applicable.
            // This avoids double processing of the same error, as the error could be re-thrown
            // on the receiving end and then processed accordingly.
            reqHeaders["__CustomErrorsEnabled"] = false;

            IMessage resMsg;
			ITransportHeaders resHeaders;
			Stream resStream;
			// No deserialized message is passed in. The formatter sink next in the chain builds it
			// from reqStream.
			var processing = NextChannelSink.ProcessMessage(sinkStack, null, reqHeaders, reqStream,
				out resMsg, out resHeaders, out resStream);

			if (processing == ServerProcessing.Complete)
			{
				sinkStack.Pop(this);
				var response = GroundLinkMessage.CreateResponse(request.Id, resHeaders, resStream);

				// An oversized response is replaced by an error response carrying the size and the
				// limit. For example, a 5 MB reply under a 4 MB limit reaches the caller as an
				// error rather than failing in transport.
				if (connection.HasMessageSizeLimit())
				{
                    var size = response.CalculateSize();
					if (size > connection.MaxMessageSize)
					{
						response = GroundLinkMessage.CreateErrorResponseMessage(request.Id, 
                            String.Format(ErrorStrings.MessageSizeExceeded, size, connection.MaxMessageSize));
					}
				}
				try
				{
					connection.SendMessage(response);
				}
				catch (Exception)
				{
					// A failed send closes the connection, which also cancels calls pending on it.
					connection.Close();
				}
			}
			else if (processing == ServerProcessing.Async)
			{
				// For asynchronous processing the stack is stored so the response can be
				// dispatched later.
				sinkStack.StoreAndDispatch(this, null);
			}
		}

        #endregion
    }
}
