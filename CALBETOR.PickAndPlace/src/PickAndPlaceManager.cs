/*
 * Describes the pickandplace.PickAndPlaceManager gRPC service to Grpc.Core and offers a typed
 * client for it. Paired marshallers turn each request and response message into protobuf bytes and
 * back, and each Method object binds one RPC name, its call type and its two marshallers.
 * PickAndPlaceManagerClient wraps those Method objects: every RPC has an overload taking loose
 * headers, a deadline and a cancellation token, which packs them into CallOptions and forwards to
 * the CallOptions overload, and that overload hands the Method to the client's CallInvoker.
 * GetPaths streams PathsResponse messages from the server, while AddPath, UpdatePath, RemovePath
 * and RenamePath each send one request and get one response, in both blocking and async forms.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using grpc = global::Grpc.Core;

namespace CALBETOR.PickAndPlace {
  /// <summary>
  /// Holds only static descriptors plus the nested client type; it has no instances and keeps no
  /// per-call state.
  /// </summary>
  public static class PickAndPlaceManager
  {
    /// <summary>
    /// Joined with each method name to form the full RPC path, for example
    /// /pickandplace.PickAndPlaceManager/GetPaths. It must match the name the server registers, or
    /// the server reports the method as unimplemented.
    /// </summary>
    static readonly string __ServiceName = "pickandplace.PickAndPlaceManager";

    /// <summary>
    /// Serializes with MessageExtensions.ToByteArray and parses with the message type's static
    /// Parser, so one marshaller object serves both directions. Bytes that are not a valid
    /// PathsRequest make ParseFrom throw InvalidProtocolBufferException.
    /// </summary>
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.PathsRequest> __Marshaller_pickandplace_PathsRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.PathsRequest.Parser.ParseFrom);
    /// <summary>
    /// Used on every message of the GetPaths stream, so each streamed PathsResponse is parsed on
    /// its own.
    /// </summary>
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.PathsResponse> __Marshaller_pickandplace_PathsResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.PathsResponse.Parser.ParseFrom);
    /// <summary>
    /// The Add, Update, Remove and Rename pairs follow the same pattern. Method&lt;TRequest,
    /// TResponse&gt; takes a Marshaller of exactly those types, so pairing a request with the wrong
    /// marshaller fails to compile.
    /// </summary>
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.AddPathRequest> __Marshaller_pickandplace_AddPathRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.AddPathRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.AddPathResponse> __Marshaller_pickandplace_AddPathResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.AddPathResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.UpdatePathRequest> __Marshaller_pickandplace_UpdatePathRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.UpdatePathRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.UpdatePathResponse> __Marshaller_pickandplace_UpdatePathResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.UpdatePathResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.RemovePathRequest> __Marshaller_pickandplace_RemovePathRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.RemovePathRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.RemovePathResponse> __Marshaller_pickandplace_RemovePathResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.RemovePathResponse.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.RenamePathRequest> __Marshaller_pickandplace_RenamePathRequest = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.RenamePathRequest.Parser.ParseFrom);
    static readonly grpc::Marshaller<global::CALBETOR.PickAndPlace.RenamePathResponse> __Marshaller_pickandplace_RenamePathResponse = grpc::Marshallers.Create((arg) => global::Google.Protobuf.MessageExtensions.ToByteArray(arg), global::CALBETOR.PickAndPlace.RenamePathResponse.Parser.ParseFrom);

    /// <summary>
    /// ServerStreaming means the client sends one PathsRequest and then reads zero or more
    /// PathsResponse messages until the server closes the stream.
    /// </summary>
    static readonly grpc::Method<global::CALBETOR.PickAndPlace.PathsRequest, global::CALBETOR.PickAndPlace.PathsResponse> __Method_GetPaths = new grpc::Method<global::CALBETOR.PickAndPlace.PathsRequest, global::CALBETOR.PickAndPlace.PathsResponse>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "GetPaths",
        __Marshaller_pickandplace_PathsRequest,
        __Marshaller_pickandplace_PathsResponse);

    /// <summary>
    /// Unary call: one AddPathRequest goes out and one AddPathResponse comes back. Both AddPath and
    /// AddPathAsync on the client use this object.
    /// </summary>
    static readonly grpc::Method<global::CALBETOR.PickAndPlace.AddPathRequest, global::CALBETOR.PickAndPlace.AddPathResponse> __Method_AddPath = new grpc::Method<global::CALBETOR.PickAndPlace.AddPathRequest, global::CALBETOR.PickAndPlace.AddPathResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "AddPath",
        __Marshaller_pickandplace_AddPathRequest,
        __Marshaller_pickandplace_AddPathResponse);

    /// <summary>
    /// Unary descriptor shared by UpdatePath and UpdatePathAsync.
    /// </summary>
    static readonly grpc::Method<global::CALBETOR.PickAndPlace.UpdatePathRequest, global::CALBETOR.PickAndPlace.UpdatePathResponse> __Method_UpdatePath = new grpc::Method<global::CALBETOR.PickAndPlace.UpdatePathRequest, global::CALBETOR.PickAndPlace.UpdatePathResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "UpdatePath",
        __Marshaller_pickandplace_UpdatePathRequest,
        __Marshaller_pickandplace_UpdatePathResponse);

    /// <summary>
    /// Unary descriptor shared by RemovePath and RemovePathAsync.
    /// </summary>
    static readonly grpc::Method<global::CALBETOR.PickAndPlace.RemovePathRequest, global::CALBETOR.PickAndPlace.RemovePathResponse> __Method_RemovePath = new grpc::Method<global::CALBETOR.PickAndPlace.RemovePathRequest, global::CALBETOR.PickAndPlace.RemovePathResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RemovePath",
        __Marshaller_pickandplace_RemovePathRequest,
        __Marshaller_pickandplace_RemovePathResponse);

    /// <summary>
    /// Unary descriptor shared by RenamePath and RenamePathAsync.
    /// </summary>
    static readonly grpc::Method<global::CALBETOR.PickAndPlace.RenamePathRequest, global::CALBETOR.PickAndPlace.RenamePathResponse> __Method_RenamePath = new grpc::Method<global::CALBETOR.PickAndPlace.RenamePathRequest, global::CALBETOR.PickAndPlace.RenamePathResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RenamePath",
        __Marshaller_pickandplace_RenamePathRequest,
        __Marshaller_pickandplace_RenamePathResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Picks the first service in the file descriptor held by PickAndPlaceReflection. The index
      // has to stay in step with the order of services in that descriptor, or this returns a
      // different service.
      get { return global::CALBETOR.PickAndPlace.PickAndPlaceReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for client</summary>
    public class PickAndPlaceManagerClient : grpc::ClientBase<PickAndPlaceManagerClient>
    {
      /// <summary>Creates a new client for PickAndPlaceManager</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public PickAndPlaceManagerClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for PickAndPlaceManager that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public PickAndPlaceManagerClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected PickAndPlaceManagerClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected PickAndPlaceManagerClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// The returned call exposes ResponseStream, an IAsyncStreamReader&lt;PathsResponse&gt; read
      /// by MoveNext and Current. That is the same interface PickAndPlaceInMemoryStreamReader
      /// implements, so both are consumed the same way.
      /// </summary>
      public virtual grpc::AsyncServerStreamingCall<global::CALBETOR.PickAndPlace.PathsResponse> GetPaths(global::CALBETOR.PickAndPlace.PathsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // A null deadline gives a call with no deadline, and the default token never cancels.
        // Headers, deadline and token travel together in CallOptions.
        return GetPaths(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Callers that already hold CallOptions, for example with credentials or write options set,
      /// use this overload directly.
      /// </summary>
      public virtual grpc::AsyncServerStreamingCall<global::CALBETOR.PickAndPlace.PathsResponse> GetPaths(global::CALBETOR.PickAndPlace.PathsRequest request, grpc::CallOptions options)
      {
        // The null host argument lets the invoker use the channel's own target. The request is
        // sent once and the server then pushes responses on the stream.
        return CallInvoker.AsyncServerStreamingCall(__Method_GetPaths, null, options, request);
      }

      /// <summary>
      /// Blocking form: the calling thread waits for the server's AddPathResponse.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.AddPathResponse AddPath(global::CALBETOR.PickAndPlace.AddPathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Packs the loose arguments into CallOptions, so both overloads behave the same.
        return AddPath(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      public virtual global::CALBETOR.PickAndPlace.AddPathResponse AddPath(global::CALBETOR.PickAndPlace.AddPathRequest request, grpc::CallOptions options)
      {
        // BlockingUnaryCall returns only after the response arrives. A non-OK status, including an
        // expired deadline or a cancelled token, is thrown as RpcException.
        return CallInvoker.BlockingUnaryCall(__Method_AddPath, null, options, request);
      }
      /// <summary>
      /// Async form of AddPath: it returns at once, and the caller awaits the result for the
      /// response.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.AddPathResponse> AddPathAsync(global::CALBETOR.PickAndPlace.AddPathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return AddPathAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// The AsyncUnaryCall result can be awaited directly. It also exposes response headers,
      /// status and trailers once the call finishes.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.AddPathResponse> AddPathAsync(global::CALBETOR.PickAndPlace.AddPathRequest request, grpc::CallOptions options)
      {
        // Same Method object and marshallers as the blocking AddPath; only the invoker entry point
        // differs.
        return CallInvoker.AsyncUnaryCall(__Method_AddPath, null, options, request);
      }

      /// <summary>
      /// Blocking UpdatePath. Headers, deadline and token go through CallOptions as in AddPath.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.UpdatePathResponse UpdatePath(global::CALBETOR.PickAndPlace.UpdatePathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return UpdatePath(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Blocks until the UpdatePathResponse arrives or the call fails with RpcException.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.UpdatePathResponse UpdatePath(global::CALBETOR.PickAndPlace.UpdatePathRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_UpdatePath, null, options, request);
      }
      /// <summary>
      /// Non-blocking UpdatePath; await the returned call for the response.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.UpdatePathResponse> UpdatePathAsync(global::CALBETOR.PickAndPlace.UpdatePathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return UpdatePathAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Routes through AsyncUnaryCall with the UpdatePath descriptor and the default channel host.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.UpdatePathResponse> UpdatePathAsync(global::CALBETOR.PickAndPlace.UpdatePathRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_UpdatePath, null, options, request);
      }

      /// <summary>
      /// Blocking RemovePath, built like AddPath and UpdatePath.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.RemovePathResponse RemovePath(global::CALBETOR.PickAndPlace.RemovePathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RemovePath(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Waits on the calling thread; errors from the server arrive as RpcException.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.RemovePathResponse RemovePath(global::CALBETOR.PickAndPlace.RemovePathRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_RemovePath, null, options, request);
      }
      /// <summary>
      /// Non-blocking RemovePath returning an awaitable call.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.RemovePathResponse> RemovePathAsync(global::CALBETOR.PickAndPlace.RemovePathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RemovePathAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uses the RemovePath descriptor, so the request is serialized by the RemovePathRequest
      /// marshaller.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.RemovePathResponse> RemovePathAsync(global::CALBETOR.PickAndPlace.RemovePathRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_RemovePath, null, options, request);
      }

      /// <summary>
      /// Blocking RenamePath, built like the other unary wrappers.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.RenamePathResponse RenamePath(global::CALBETOR.PickAndPlace.RenamePathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RenamePath(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Waits on the calling thread until the RenamePathResponse or an RpcException.
      /// </summary>
      public virtual global::CALBETOR.PickAndPlace.RenamePathResponse RenamePath(global::CALBETOR.PickAndPlace.RenamePathRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_RenamePath, null, options, request);
      }
      /// <summary>
      /// Non-blocking RenamePath returning an awaitable call.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.RenamePathResponse> RenamePathAsync(global::CALBETOR.PickAndPlace.RenamePathRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RenamePathAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uses the RenamePath descriptor and the default channel host.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::CALBETOR.PickAndPlace.RenamePathResponse> RenamePathAsync(global::CALBETOR.PickAndPlace.RenamePathRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_RenamePath, null, options, request);
      }
      /// <summary>
      /// ClientBase calls this when it needs a reconfigured copy of the client, for example from
      /// WithHost, so the copy keeps this concrete client type.
      /// </summary>
      protected override PickAndPlaceManagerClient NewInstance(ClientBaseConfiguration configuration)
      {
        // Goes through the protected configuration constructor, which takes the call invoker from
        // the supplied configuration.
        return new PickAndPlaceManagerClient(configuration);
      }
    }
  }
}
#endregion
