/*
 * Client-side gRPC plumbing for the service
 * daldevel.powershelluniversal.admin.v1.ApiAdministrationService, whose twenty unary methods cover
 * endpoints, API documents, event hubs and rate limits. Static marshallers pair each protobuf
 * message type with a serializer and that type's Parser.ParseFrom. Static Method descriptors bind
 * each method name to the service name and to one request and one response marshaller. The nested
 * client hands every call to its CallInvoker together with the matching descriptor, so a request
 * leaves through its request marshaller and the reply returns through the response marshaller as
 * the typed result. C# runs static initializers in textual order, so every descriptor must stay
 * declared below the service name and marshallers it reads.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Daldevel.PowerShellUniversal.Admin.V1 {
  public static partial class ApiAdministrationService
  {
    /// <summary>
    /// Protobuf package plus service name. gRPC joins it with a method name to form the call path,
    /// so ListEndpoints travels as
    /// "/daldevel.powershelluniversal.admin.v1.ApiAdministrationService/ListEndpoints". The server
    /// must register exactly this string, and any edit here changes the path of all twenty methods
    /// at once.
    /// </summary>
    static readonly string __ServiceName = "daldevel.powershelluniversal.admin.v1.ApiAdministrationService";

    /// <summary>
    /// Each marshaller below serializes outgoing messages through __Helper_SerializeMessage and
    /// parses incoming bytes with the message type's static Parser.ParseFrom, which throws
    /// InvalidProtocolBufferException on malformed input. This one is used only as the request
    /// marshaller of __Method_ListEndpoints.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListEndpointsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest.Parser.ParseFrom);
    /// <summary>
    /// Response marshaller of __Method_ListEndpoints; in a client call only its parsing half is
    /// exercised, turning the reply bytes into a ListEndpointsResponse.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListEndpointsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller shared by two descriptors, __Method_GetEndpoint and
    /// __Method_GetEndpointTestOptions, so a GetEndpointRequest built for one call can be passed
    /// unchanged to the other.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetEndpointRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest.Parser.ParseFrom);
    /// <summary>
    /// Endpoint is the reply type of both GetEndpoint and SaveEndpoint, so both descriptors point
    /// at this single marshaller instance.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> __Marshaller_daldevel_powershelluniversal_admin_v1_Endpoint = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of SaveEndpoint only; the reply of that method is parsed by the Endpoint
    /// marshaller above, not by a save-specific one.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveEndpointRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest.Parser.ParseFrom);
    /// <summary>
    /// One marshaller serves the request of all four delete methods: DeleteEndpoint,
    /// DeleteApiDocument, DeleteEventHub and DeleteRateLimit. The message type therefore does not
    /// say which kind of resource is meant; only the descriptor chosen by the client method does.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest.Parser.ParseFrom);
    /// <summary>
    /// Reply marshaller for the same four delete methods, so any change to DeleteResourceResponse
    /// reaches all of them together.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of ValidateEndpoint, the only descriptor that sends a
    /// ValidateEndpointRequest.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ValidateEndpointRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest.Parser.ParseFrom);
    /// <summary>
    /// Reply marshaller of ValidateEndpoint, parsing the ValidationResult message.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> __Marshaller_daldevel_powershelluniversal_admin_v1_ValidationResult = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of GetEndpointFormOptions.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_GetEndpointFormOptionsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the EndpointFormOptions reply of GetEndpointFormOptions; no other method returns this
    /// type.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointFormOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of SetEndpointView.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SetEndpointViewRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the EndpointViewPreference message returned by SetEndpointView.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference> __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointViewPreference = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of ReloadEndpoints; this request type is used by no other method here.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadEndpointsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the ReloadEndpointsResponse returned by ReloadEndpoints.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadEndpointsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of ReadEndpointLog.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ReadEndpointLogRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the EndpointLogPage returned by ReadEndpointLog; since that method is unary, one call
    /// yields exactly one such message.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage> __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointLogPage = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of InvokeEndpointTest.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_InvokeEndpointTestRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the EndpointTestResult returned by InvokeEndpointTest.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult> __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointTestResult = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult.Parser.ParseFrom);
    /// <summary>
    /// Reply marshaller of GetEndpointTestOptions; that method has no request type of its own and
    /// reuses the GetEndpointRequest marshaller.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions> __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointTestOptions = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of ListApiDocuments.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListApiDocumentsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the ListApiDocumentsResponse returned by ListApiDocuments, a different type from the
    /// single ApiDocument that SaveApiDocument returns.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListApiDocumentsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of SaveApiDocument.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveApiDocumentRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest.Parser.ParseFrom);
    /// <summary>
    /// Reply marshaller of SaveApiDocument; ListApiDocuments does not use it, because its reply is
    /// a separate response message.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument> __Marshaller_daldevel_powershelluniversal_admin_v1_ApiDocument = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of ListEventHubs.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListEventHubsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the ListEventHubsResponse returned by ListEventHubs.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListEventHubsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of SaveEventHub.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveEventHubRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest.Parser.ParseFrom);
    /// <summary>
    /// Reply marshaller of SaveEventHub, parsing a single EventHub message.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.EventHub> __Marshaller_daldevel_powershelluniversal_admin_v1_EventHub = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.EventHub.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of ListRateLimits.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_ListRateLimitsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest.Parser.ParseFrom);
    /// <summary>
    /// Parses the ListRateLimitsResponse returned by ListRateLimits.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse> __Marshaller_daldevel_powershelluniversal_admin_v1_ListRateLimitsResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse.Parser.ParseFrom);
    /// <summary>
    /// Request marshaller of SaveRateLimit.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest> __Marshaller_daldevel_powershelluniversal_admin_v1_SaveRateLimitRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest.Parser.ParseFrom);
    /// <summary>
    /// Reply marshaller of SaveRateLimit, parsing a single RateLimit message. It is the last
    /// marshaller, and every descriptor below reads only marshallers declared above this point.
    /// </summary>
    static readonly grpc::Marshaller<global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit> __Marshaller_daldevel_powershelluniversal_admin_v1_RateLimit = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit.Parser.ParseFrom);

    /// <summary>
    /// Descriptor for ListEndpoints. Unary means exactly one request message and one reply per
    /// call, with no streaming in either direction; the client overloads pass this field to
    /// BlockingUnaryCall or AsyncUnaryCall. It reads __ServiceName and two marshallers during
    /// static initialization, so it must stay declared after them or it would capture null values.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse> __Method_ListEndpoints = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListEndpoints",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListEndpointsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListEndpointsResponse);

    /// <summary>
    /// GetEndpoint descriptor. Its request marshaller is shared with
    /// __Method_GetEndpointTestOptions, and only the method name "GetEndpoint" keeps the two calls
    /// apart on the wire.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> __Method_GetEndpoint = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetEndpoint",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetEndpointRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Endpoint);

    /// <summary>
    /// SaveEndpoint descriptor, returning the same Endpoint message type that GetEndpoint returns,
    /// so callers can treat the replies of both methods with one code path.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> __Method_SaveEndpoint = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveEndpoint",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveEndpointRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_Endpoint);

    /// <summary>
    /// DeleteEndpoint descriptor. It has the same request and reply marshallers as
    /// DeleteApiDocument, DeleteEventHub and DeleteRateLimit, so swapping one of these fields for
    /// another in a client method would still compile and serialize correctly but call a different
    /// server method.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteEndpoint = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteEndpoint",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// ValidateEndpoint descriptor mapping ValidateEndpointRequest to ValidationResult; the string
    /// "ValidateEndpoint" must match the server's method name exactly, letter case included.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> __Method_ValidateEndpoint = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ValidateEndpoint",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ValidateEndpointRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ValidationResult);

    /// <summary>
    /// GetEndpointFormOptions descriptor; its call path is
    /// "/daldevel.powershelluniversal.admin.v1.ApiAdministrationService/GetEndpointFormOptions".
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions> __Method_GetEndpointFormOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetEndpointFormOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetEndpointFormOptionsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointFormOptions);

    /// <summary>
    /// SetEndpointView descriptor, sending a SetEndpointViewRequest and receiving an
    /// EndpointViewPreference.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference> __Method_SetEndpointView = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SetEndpointView",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SetEndpointViewRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointViewPreference);

    /// <summary>
    /// ReloadEndpoints descriptor; both of its message types belong to this method alone.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse> __Method_ReloadEndpoints = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReloadEndpoints",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadEndpointsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ReloadEndpointsResponse);

    /// <summary>
    /// ReadEndpointLog descriptor. Because it is unary rather than server streaming, each call
    /// returns one EndpointLogPage instead of a stream of entries.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage> __Method_ReadEndpointLog = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ReadEndpointLog",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ReadEndpointLogRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointLogPage);

    /// <summary>
    /// InvokeEndpointTest descriptor, InvokeEndpointTestRequest in and EndpointTestResult out.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult> __Method_InvokeEndpointTest = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult>(
        grpc::MethodType.Unary,
        __ServiceName,
        "InvokeEndpointTest",
        __Marshaller_daldevel_powershelluniversal_admin_v1_InvokeEndpointTestRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointTestResult);

    /// <summary>
    /// GetEndpointTestOptions descriptor. Its request type is GetEndpointRequest rather than a
    /// dedicated message, and its reply is parsed as EndpointTestOptions.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions> __Method_GetEndpointTestOptions = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetEndpointTestOptions",
        __Marshaller_daldevel_powershelluniversal_admin_v1_GetEndpointRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EndpointTestOptions);

    /// <summary>
    /// ListApiDocuments descriptor, ListApiDocumentsRequest in and ListApiDocumentsResponse out.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse> __Method_ListApiDocuments = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListApiDocuments",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListApiDocumentsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListApiDocumentsResponse);

    /// <summary>
    /// SaveApiDocument descriptor; its reply is a single ApiDocument.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument> __Method_SaveApiDocument = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveApiDocument",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveApiDocumentRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ApiDocument);

    /// <summary>
    /// DeleteApiDocument descriptor, the second of four descriptors built on the shared
    /// DeleteResourceRequest and DeleteResourceResponse marshallers.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteApiDocument = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteApiDocument",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// ListEventHubs descriptor, ListEventHubsRequest in and ListEventHubsResponse out.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse> __Method_ListEventHubs = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListEventHubs",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListEventHubsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListEventHubsResponse);

    /// <summary>
    /// SaveEventHub descriptor; its reply is a single EventHub.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EventHub> __Method_SaveEventHub = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest, global::Daldevel.PowerShellUniversal.Admin.V1.EventHub>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveEventHub",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveEventHubRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_EventHub);

    /// <summary>
    /// DeleteEventHub descriptor, again using the shared delete marshallers, so its method name
    /// alone distinguishes it from the other deletes.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteEventHub = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteEventHub",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>
    /// ListRateLimits descriptor, ListRateLimitsRequest in and ListRateLimitsResponse out.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse> __Method_ListRateLimits = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest, global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListRateLimits",
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListRateLimitsRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_ListRateLimitsResponse);

    /// <summary>
    /// SaveRateLimit descriptor; its reply is a single RateLimit.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit> __Method_SaveRateLimit = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest, global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit>(
        grpc::MethodType.Unary,
        __ServiceName,
        "SaveRateLimit",
        __Marshaller_daldevel_powershelluniversal_admin_v1_SaveRateLimitRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_RateLimit);

    /// <summary>
    /// DeleteRateLimit descriptor, the last of the twenty; like every descriptor in this class it
    /// is unary.
    /// </summary>
    static readonly grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> __Method_DeleteRateLimit = new grpc::Method<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest, global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse>(
        grpc::MethodType.Unary,
        __ServiceName,
        "DeleteRateLimit",
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceRequest,
        __Marshaller_daldevel_powershelluniversal_admin_v1_DeleteResourceResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Index 0 selects the first service declared in the reflected proto file, so this returns
      // the correct descriptor only while this service remains first in that file. The reflection
      // data is separate from the Method fields above, so method names must agree in both places.
      get { return global::Daldevel.PowerShellUniversal.Admin.V1.ApisReflection.Descriptor.Services[0]; }
    }

    /// <summary>Client for ApiAdministrationService</summary>
    public partial class ApiAdministrationServiceClient : grpc::ClientBase<ApiAdministrationServiceClient>
    {
      /// <summary>Creates a new client for ApiAdministrationService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      public ApiAdministrationServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for ApiAdministrationService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      public ApiAdministrationServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      protected ApiAdministrationServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      protected ApiAdministrationServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Blocking convenience overload. Headers, deadline and cancellationToken are folded into one
      /// CallOptions and passed to the overload below. Any of them may be omitted: a null deadline
      /// means no deadline, and null headers send no extra metadata.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse ListEndpoints(global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Forwarding through the virtual CallOptions overload means a subclass that overrides that
        // overload also changes calls made through this one.
        return ListEndpoints(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Blocks the calling thread until the server answers. The null argument is the host, so the
      /// channel's own target is used. A non-OK status is thrown as RpcException carrying its
      /// StatusCode.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse ListEndpoints(global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListEndpoints, null, options, request);
      }
      /// <summary>
      /// Non-blocking counterpart of the convenience overload; it builds the same CallOptions and
      /// returns without waiting for the reply.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse> ListEndpointsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListEndpointsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Starts the call and returns immediately. Await the AsyncUnaryCall, or its ResponseAsync,
      /// to obtain the ListEndpointsResponse; a non-OK status surfaces as RpcException at that
      /// await. Disposing the call before it finishes cancels it.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsResponse> ListEndpointsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListEndpointsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListEndpoints, null, options, request);
      }
      /// <summary>Get endpoint document metadata and optional content.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint GetEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Builds the CallOptions from the three optional arguments and forwards the request
        // unchanged, so the same GetEndpointRequest instance reaches the overload below.
        return GetEndpoint(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Get endpoint document metadata and optional content.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint GetEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::CallOptions options)
      {
        // For example, options built with the deadline DateTime.UtcNow.AddSeconds(5) make a reply
        // that takes longer than five seconds fail with an RpcException whose StatusCode is
        // DeadlineExceeded.
        return CallInvoker.BlockingUnaryCall(__Method_GetEndpoint, null, options, request);
      }
      /// <summary>Get endpoint document metadata and optional content.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> GetEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Forwards to the CallOptions overload; a token that is cancelled while the call runs ends
        // it with StatusCode Cancelled.
        return GetEndpointAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Get endpoint document metadata and optional content.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> GetEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::CallOptions options)
      {
        // Besides the reply, the returned call object exposes ResponseHeadersAsync, GetStatus and
        // GetTrailers. GetStatus and GetTrailers are usable only after the call has finished and
        // throw InvalidOperationException before that.
        return CallInvoker.AsyncUnaryCall(__Method_GetEndpoint, null, options, request);
      }
      /// <summary>
      /// Blocking save; the reply is an Endpoint message, the same type GetEndpoint returns.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint SaveEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveEndpoint(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uses __Method_SaveEndpoint, so the request goes out through the SaveEndpointRequest
      /// marshaller and the reply is parsed by the shared Endpoint marshaller.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint SaveEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SaveEndpoint, null, options, request);
      }
      /// <summary>
      /// Async save convenience overload; it returns as soon as the call has started, and the
      /// caller must await the result to see the saved Endpoint or the error.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> SaveEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveEndpointAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Same descriptor as the blocking save, so both paths send identical bytes and differ only
      /// in whether the calling thread waits.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.Endpoint> SaveEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_SaveEndpoint, null, options, request);
      }
      /// <summary>
      /// Blocking delete. DeleteResourceRequest is also the request of DeleteApiDocument,
      /// DeleteEventHub and DeleteRateLimit, so passing the same message to one of those calls a
      /// different server method.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return DeleteEndpoint(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Only the __Method_DeleteEndpoint descriptor passed here decides which server method runs,
      /// because the request and reply marshallers are shared by all four deletes.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_DeleteEndpoint, null, options, request);
      }
      /// <summary>
      /// Async delete convenience overload; omitted arguments give a call without a deadline, extra
      /// headers or cancellation.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return DeleteEndpointAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Returns the in-flight call; the DeleteResourceResponse is available once the returned
      /// object or its ResponseAsync is awaited.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_DeleteEndpoint, null, options, request);
      }
      /// <summary>
      /// Blocking validation call; the ValidateEndpointRequest is sent as is and the reply is
      /// parsed as ValidationResult.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult ValidateEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ValidateEndpoint(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// A server reply with a non-OK status becomes an RpcException here, separate from any result
      /// the ValidationResult message itself carries.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult ValidateEndpoint(global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ValidateEndpoint, null, options, request);
      }
      /// <summary>
      /// Async validation convenience overload building the same CallOptions as the blocking one.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> ValidateEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ValidateEndpointAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Starts ValidateEndpoint without waiting; the ValidationResult arrives when the returned
      /// call is awaited.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ValidationResult> ValidateEndpointAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ValidateEndpointRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ValidateEndpoint, null, options, request);
      }
      /// <summary>Environment, credential, role, tag, branch, document, and endpoint view options.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions GetEndpointFormOptions(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Collects the optional headers, deadline and token into CallOptions and delegates, so a
        // GetEndpointFormOptionsRequest is the only required argument.
        return GetEndpointFormOptions(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Environment, credential, role, tag, branch, document, and endpoint view options.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions GetEndpointFormOptions(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest request, grpc::CallOptions options)
      {
        // Blocks on __Method_GetEndpointFormOptions, the only descriptor whose reply is parsed as
        // EndpointFormOptions.
        return CallInvoker.BlockingUnaryCall(__Method_GetEndpointFormOptions, null, options, request);
      }
      /// <summary>Environment, credential, role, tag, branch, document, and endpoint view options.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions> GetEndpointFormOptionsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async form of the call, delegating to the CallOptions overload just like the blocking
        // convenience overload does.
        return GetEndpointFormOptionsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Environment, credential, role, tag, branch, document, and endpoint view options.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointFormOptions> GetEndpointFormOptionsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointFormOptionsRequest request, grpc::CallOptions options)
      {
        // Returns the pending call; awaiting it yields the EndpointFormOptions or throws
        // RpcException for a non-OK status.
        return CallInvoker.AsyncUnaryCall(__Method_GetEndpointFormOptions, null, options, request);
      }
      /// <summary>Set the editor view preference.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference SetEndpointView(global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Wraps the optional arguments and delegates; with all defaults the call has no deadline,
        // so it waits for the server for as long as the channel allows.
        return SetEndpointView(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Set the editor view preference.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference SetEndpointView(global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest request, grpc::CallOptions options)
      {
        // Blocking call on __Method_SetEndpointView; the reply is parsed as
        // EndpointViewPreference.
        return CallInvoker.BlockingUnaryCall(__Method_SetEndpointView, null, options, request);
      }
      /// <summary>Set the editor view preference.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference> SetEndpointViewAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload for SetEndpointView, forwarding to the CallOptions variant.
        return SetEndpointViewAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Set the editor view preference.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointViewPreference> SetEndpointViewAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SetEndpointViewRequest request, grpc::CallOptions options)
      {
        // Returns immediately with the running call; the EndpointViewPreference reply arrives when
        // the returned call is awaited.
        return CallInvoker.AsyncUnaryCall(__Method_SetEndpointView, null, options, request);
      }
      /// <summary>Reload the endpoint catalog.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse ReloadEndpoints(global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Delegates with CallOptions built from the three optional arguments; passing a deadline
        // here bounds how long the caller waits for the reload reply.
        return ReloadEndpoints(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Reload the endpoint catalog.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse ReloadEndpoints(global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest request, grpc::CallOptions options)
      {
        // Blocks on __Method_ReloadEndpoints until a ReloadEndpointsResponse is parsed or an
        // RpcException is thrown.
        return CallInvoker.BlockingUnaryCall(__Method_ReloadEndpoints, null, options, request);
      }
      /// <summary>Reload the endpoint catalog.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse> ReloadEndpointsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload; it builds CallOptions and hands off to the options-based
        // variant.
        return ReloadEndpointsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Reload the endpoint catalog.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsResponse> ReloadEndpointsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ReloadEndpointsRequest request, grpc::CallOptions options)
      {
        // Starts the reload call and returns the AsyncUnaryCall without waiting; disposing it
        // early cancels the call.
        return CallInvoker.AsyncUnaryCall(__Method_ReloadEndpoints, null, options, request);
      }
      /// <summary>Read bounded endpoint log history.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage ReadEndpointLog(global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Delegates with CallOptions; the request message is not copied or altered on the way.
        return ReadEndpointLog(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Read bounded endpoint log history.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage ReadEndpointLog(global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest request, grpc::CallOptions options)
      {
        // Blocking read using __Method_ReadEndpointLog; one call yields exactly one
        // EndpointLogPage, so reading further pages takes further calls with a new request.
        return CallInvoker.BlockingUnaryCall(__Method_ReadEndpointLog, null, options, request);
      }
      /// <summary>Read bounded endpoint log history.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage> ReadEndpointLogAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload for reading the log, forwarding to the CallOptions variant.
        return ReadEndpointLogAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Read bounded endpoint log history.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointLogPage> ReadEndpointLogAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ReadEndpointLogRequest request, grpc::CallOptions options)
      {
        // Returns the pending call; await it to get the EndpointLogPage, or check GetStatus after
        // completion to inspect the final status.
        return CallInvoker.AsyncUnaryCall(__Method_ReadEndpointLog, null, options, request);
      }
      /// <summary>
      /// Blocking test-invocation convenience overload; it folds the optional arguments into
      /// CallOptions.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult InvokeEndpointTest(global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return InvokeEndpointTest(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Sends the InvokeEndpointTestRequest through __Method_InvokeEndpointTest and blocks until
      /// an EndpointTestResult is parsed or an RpcException is thrown.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult InvokeEndpointTest(global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_InvokeEndpointTest, null, options, request);
      }
      /// <summary>
      /// Async test-invocation convenience overload building the same CallOptions.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult> InvokeEndpointTestAsync(global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return InvokeEndpointTestAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Starts InvokeEndpointTest and returns immediately; the EndpointTestResult is read by
      /// awaiting the returned call.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestResult> InvokeEndpointTestAsync(global::Daldevel.PowerShellUniversal.Admin.V1.InvokeEndpointTestRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_InvokeEndpointTest, null, options, request);
      }
      /// <summary>Base URL, role options, persisted history, and simulation capability for endpoint testing.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions GetEndpointTestOptions(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Takes a GetEndpointRequest, the same type GetEndpoint takes, so one request object can
        // drive both calls in turn.
        return GetEndpointTestOptions(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Base URL, role options, persisted history, and simulation capability for endpoint testing.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions GetEndpointTestOptions(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::CallOptions options)
      {
        // Blocks on __Method_GetEndpointTestOptions; only the descriptor differs from GetEndpoint,
        // and the reply is parsed as EndpointTestOptions rather than Endpoint.
        return CallInvoker.BlockingUnaryCall(__Method_GetEndpointTestOptions, null, options, request);
      }
      /// <summary>Base URL, role options, persisted history, and simulation capability for endpoint testing.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions> GetEndpointTestOptionsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload, delegating with CallOptions built from the optional
        // arguments.
        return GetEndpointTestOptionsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Base URL, role options, persisted history, and simulation capability for endpoint testing.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EndpointTestOptions> GetEndpointTestOptionsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.GetEndpointRequest request, grpc::CallOptions options)
      {
        // Returns the running call; awaiting it yields EndpointTestOptions, and a non-OK status
        // surfaces as RpcException at that await.
        return CallInvoker.AsyncUnaryCall(__Method_GetEndpointTestOptions, null, options, request);
      }
      /// <summary>
      /// Blocking list call for API documents; the optional arguments become CallOptions for the
      /// overload below.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse ListApiDocuments(global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListApiDocuments(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Blocks on __Method_ListApiDocuments until a ListApiDocumentsResponse is parsed.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse ListApiDocuments(global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListApiDocuments, null, options, request);
      }
      /// <summary>
      /// Async convenience overload for listing API documents.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse> ListApiDocumentsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListApiDocumentsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Starts ListApiDocuments and returns the AsyncUnaryCall without waiting for the reply.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsResponse> ListApiDocumentsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListApiDocumentsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListApiDocuments, null, options, request);
      }
      /// <summary>
      /// Blocking save of an API document; the reply is a single ApiDocument.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument SaveApiDocument(global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveApiDocument(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uses __Method_SaveApiDocument, pairing the SaveApiDocumentRequest marshaller with the
      /// ApiDocument marshaller.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument SaveApiDocument(global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SaveApiDocument, null, options, request);
      }
      /// <summary>
      /// Async convenience overload for saving an API document.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument> SaveApiDocumentAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveApiDocumentAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Returns the pending save call; awaiting it yields the ApiDocument or throws RpcException.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ApiDocument> SaveApiDocumentAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveApiDocumentRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_SaveApiDocument, null, options, request);
      }
      /// <summary>Delete API document.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteApiDocument(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Same DeleteResourceRequest type as the other three deletes; this overload only builds
        // CallOptions and forwards.
        return DeleteApiDocument(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Delete API document.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteApiDocument(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // Uses __Method_DeleteApiDocument, so the call path ends in "/DeleteApiDocument" even
        // though the bytes sent match those of any other delete with the same request.
        return CallInvoker.BlockingUnaryCall(__Method_DeleteApiDocument, null, options, request);
      }
      /// <summary>Delete API document.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteApiDocumentAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload, forwarding to the CallOptions variant with the request
        // unchanged.
        return DeleteApiDocumentAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Delete API document.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteApiDocumentAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // Returns the in-flight delete; its DeleteResourceResponse is available once the call is
        // awaited.
        return CallInvoker.AsyncUnaryCall(__Method_DeleteApiDocument, null, options, request);
      }
      /// <summary>
      /// Blocking list call for event hubs; the optional arguments become CallOptions.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse ListEventHubs(global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListEventHubs(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Blocks on __Method_ListEventHubs until a ListEventHubsResponse is parsed or an
      /// RpcException is thrown.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse ListEventHubs(global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListEventHubs, null, options, request);
      }
      /// <summary>
      /// Async convenience overload for listing event hubs.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse> ListEventHubsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListEventHubsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Starts ListEventHubs and returns immediately with the pending call.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsResponse> ListEventHubsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListEventHubsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListEventHubs, null, options, request);
      }
      /// <summary>
      /// Blocking save of an event hub; the reply is a single EventHub message.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EventHub SaveEventHub(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveEventHub(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uses __Method_SaveEventHub, pairing the SaveEventHubRequest marshaller with the EventHub
      /// marshaller.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.EventHub SaveEventHub(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SaveEventHub, null, options, request);
      }
      /// <summary>
      /// Async convenience overload for saving an event hub.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EventHub> SaveEventHubAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveEventHubAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Returns the running save call; awaiting it yields the EventHub.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.EventHub> SaveEventHubAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveEventHubRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_SaveEventHub, null, options, request);
      }
      /// <summary>Delete event hub.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteEventHub(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Builds CallOptions and forwards; the request type is shared with every other delete in
        // this client.
        return DeleteEventHub(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Delete event hub.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteEventHub(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // The __Method_DeleteEventHub descriptor is what routes this DeleteResourceRequest to the
        // DeleteEventHub method rather than another delete.
        return CallInvoker.BlockingUnaryCall(__Method_DeleteEventHub, null, options, request);
      }
      /// <summary>Delete event hub.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteEventHubAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload for deleting an event hub.
        return DeleteEventHubAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Delete event hub.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteEventHubAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // Returns the pending call; a cancelled token ends it with StatusCode Cancelled when
        // awaited.
        return CallInvoker.AsyncUnaryCall(__Method_DeleteEventHub, null, options, request);
      }
      /// <summary>
      /// Blocking list call for rate limits; omitted arguments mean no deadline, no extra headers
      /// and no cancellation.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse ListRateLimits(global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListRateLimits(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Blocks on __Method_ListRateLimits until a ListRateLimitsResponse is parsed.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse ListRateLimits(global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListRateLimits, null, options, request);
      }
      /// <summary>
      /// Async convenience overload for listing rate limits.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse> ListRateLimitsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListRateLimitsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Starts ListRateLimits and returns the AsyncUnaryCall without waiting.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsResponse> ListRateLimitsAsync(global::Daldevel.PowerShellUniversal.Admin.V1.ListRateLimitsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListRateLimits, null, options, request);
      }
      /// <summary>
      /// Blocking save of a rate limit; the reply is a single RateLimit message.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit SaveRateLimit(global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveRateLimit(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Uses __Method_SaveRateLimit, pairing the SaveRateLimitRequest marshaller with the
      /// RateLimit marshaller.
      /// </summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit SaveRateLimit(global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_SaveRateLimit, null, options, request);
      }
      /// <summary>
      /// Async convenience overload for saving a rate limit.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit> SaveRateLimitAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return SaveRateLimitAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Returns the pending save; awaiting it yields the RateLimit or throws RpcException.
      /// </summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.RateLimit> SaveRateLimitAsync(global::Daldevel.PowerShellUniversal.Admin.V1.SaveRateLimitRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_SaveRateLimit, null, options, request);
      }
      /// <summary>Delete rate limit.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteRateLimit(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Builds CallOptions and forwards the shared DeleteResourceRequest unchanged.
        return DeleteRateLimit(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Delete rate limit.</summary>
      public virtual global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse DeleteRateLimit(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // The __Method_DeleteRateLimit descriptor sends this request to DeleteRateLimit; the same
        // message passed to DeleteEndpoint would reach that method instead.
        return CallInvoker.BlockingUnaryCall(__Method_DeleteRateLimit, null, options, request);
      }
      /// <summary>Delete rate limit.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteRateLimitAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Async convenience overload for deleting a rate limit.
        return DeleteRateLimitAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>Delete rate limit.</summary>
      public virtual grpc::AsyncUnaryCall<global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceResponse> DeleteRateLimitAsync(global::Daldevel.PowerShellUniversal.Admin.V1.DeleteResourceRequest request, grpc::CallOptions options)
      {
        // Returns the in-flight delete; its DeleteResourceResponse arrives when the call is
        // awaited.
        return CallInvoker.AsyncUnaryCall(__Method_DeleteRateLimit, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      protected override ApiAdministrationServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        // ClientBase calls this when it needs a copy with changed configuration, for example from
        // WithHost. Building the copy through the configuration constructor keeps it an
        // ApiAdministrationServiceClient, so all the typed methods above remain available on it.
        return new ApiAdministrationServiceClient(configuration);
      }
    }

  }
}
#endregion
