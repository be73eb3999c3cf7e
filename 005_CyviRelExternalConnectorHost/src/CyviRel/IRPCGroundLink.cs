#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace CyviRel {
  /// <summary>
  /// Defines the contract for CyviRel Ground Link.
  /// </summary>
  public static class IRPCGroundLink
  {
    static readonly string __ServiceName = "CyviRel.IRPCGroundLink";

    /// <summary>
    /// The same protobuf encoding and parser are used for both directions, because requests and
    /// responses share one message type.
    /// </summary>
    static readonly grpc::Marshaller<global::CyviRel.GroundLinkMessage> __Marshaller_CyviRel_GroundLinkMessage = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CyviRel.GroundLinkMessage.Parser.ParseFrom);

    /// <summary>
    /// This is the only method of the service. It is a duplex stream: both sides send any number of
    /// messages over one call. The service and method names must match on client and server.
    /// </summary>
    static readonly grpc::Method<global::CyviRel.GroundLinkMessage, global::CyviRel.GroundLinkMessage> __Method_OpenGroundLinkChannel = new grpc::Method<global::CyviRel.GroundLinkMessage, global::CyviRel.GroundLinkMessage>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenGroundLinkChannel",
        __Marshaller_CyviRel_GroundLinkMessage,
        __Marshaller_CyviRel_GroundLinkMessage);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // The service is taken as the first one declared in the shared file descriptor.
      get { return global::CyviRel.CyvirelGroundlinkReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of IRPCGroundLink</summary>
    public abstract class IRPCGroundLinkBase
    {
      /// <summary>
      /// Opens a ground link communication channel, through which two machines (IP addresses) can communicate with each other through one shared gRPC channel, which is UNENCRYPTED BY DESIGN. This is solely a byte to byte transport mechanism.
      /// </summary>
      /// <param name="requestStream">Source of ground link client stream elements.</param>
      /// <param name="responseStream">Used for sending ground link server stream elements.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      public virtual global::System.Threading.Tasks.Task OpenGroundLinkChannel(grpc::IAsyncStreamReader<global::CyviRel.GroundLinkMessage> requestStream, grpc::IServerStreamWriter<global::CyviRel.GroundLinkMessage> responseStream, grpc::ServerCallContext context)
      {
        // This base implementation answers Unimplemented. A server has to override it for the
        // channel to work.
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }
    }

    /// <summary>Client for IRPCGroundLink</summary>
    public class IRPCGroundLinkClient : grpc::ClientBase<IRPCGroundLinkClient>
    {
      /// <summary>Creates a new client for IRPCGroundLink</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public IRPCGroundLinkClient(grpc::Channel channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for IRPCGroundLink that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public IRPCGroundLinkClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected IRPCGroundLinkClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected IRPCGroundLinkClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Opens a ground link communication channel, through which two machines (IP addresses) can communicate with each other through one shared gRPC channel, which is UNENCRYPTED BY DESIGN. This is solely a byte to byte transport mechanism.
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::CyviRel.GroundLinkMessage, global::CyviRel.GroundLinkMessage> OpenGroundLinkChannel(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // The optional arguments are packed into CallOptions. A default token means the call
        // cannot be cancelled through a token.
        return OpenGroundLinkChannel(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Opens a ground link communication channel, through which two machines (IP addresses) can communicate with each other through one shared gRPC channel, which is UNENCRYPTED BY DESIGN. This is solely a byte to byte transport mechanism.
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      public virtual grpc::AsyncDuplexStreamingCall<global::CyviRel.GroundLinkMessage, global::CyviRel.GroundLinkMessage> OpenGroundLinkChannel(grpc::CallOptions options)
      {
        // A null host leaves the channel's default target in place.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_OpenGroundLinkChannel, null, options);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override IRPCGroundLinkClient NewInstance(ClientBaseConfiguration configuration)
      {
        // The gRPC base class calls this when it derives a client with new configuration, so
        // derived clients keep this type.
        return new IRPCGroundLinkClient(configuration);
      }
    }
    /// <summary>Creates service definition that can be registered with a server</summary>
    public static grpc::ServerServiceDefinition BindService(IRPCGroundLinkBase serviceImpl)
    {
      // Only OpenGroundLinkChannel is registered. Calls to any other method are not routed to this
      // implementation.
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_OpenGroundLinkChannel, serviceImpl.OpenGroundLinkChannel).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    public static void BindService(grpc::ServiceBinderBase serviceBinder, IRPCGroundLinkBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_OpenGroundLinkChannel, serviceImpl.OpenGroundLinkChannel);
    }

  }
}
#endregion
