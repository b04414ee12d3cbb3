using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Daldevel.PowerShellUniversal.Admin.V1 
{
#pragma warning disable 1591
    /// <summary>
    /// Options for testing an endpoint (form and roles).
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class EndpointTestOptions : IMessage<EndpointTestOptions>, IEquatable<EndpointTestOptions>, IDeepCloneable<EndpointTestOptions>, IBufferMessage 
    {
        private static readonly MessageParser<EndpointTestOptions> _parser = new MessageParser<EndpointTestOptions>(() => new EndpointTestOptions());
        private UnknownFieldSet _unknownFields;

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<EndpointTestOptions> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor { get { return ApisReflection.Descriptor.MessageTypes[12]; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestOptions() 
        {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestOptions(EndpointTestOptions other) : this() 
        {
            baseUrl_ = other.baseUrl_;
            form_ = other.form_ != null ? other.form_.Clone() : null;
            availableRoles_ = other.availableRoles_.Clone();
            canSimulate_ = other.canSimulate_;
            history_ = other.history_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestOptions Clone() 
        {
            return new EndpointTestOptions(this);
        }

        public const int BaseUrlFieldNumber = 1;
        private string baseUrl_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string BaseUrl 
        {
            get { return baseUrl_; }
            set { baseUrl_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int FormFieldNumber = 2;
        private EndpointTestForm form_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestForm Form 
        {
            get { return form_; }
            set { form_ = value; }
        }

        public const int AvailableRolesFieldNumber = 3;
        private static readonly FieldCodec<string> _repeated_availableRoles_codec = FieldCodec.ForString(26);
        private readonly RepeatedField<string> availableRoles_ = new RepeatedField<string>();
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<string> AvailableRoles 
        {
            get { return availableRoles_; }
        }

        public const int CanSimulateFieldNumber = 4;
        private bool canSimulate_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool CanSimulate 
        {
            get { return canSimulate_; }
            set { canSimulate_ = value; }
        }

        public const int HistoryFieldNumber = 5;
        private static readonly FieldCodec<EndpointTestHistory> _repeated_history_codec = FieldCodec.ForMessage(42, EndpointTestHistory.Parser);
        private readonly RepeatedField<EndpointTestHistory> history_ = new RepeatedField<EndpointTestHistory>();
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<EndpointTestHistory> History 
        {
            get { return history_; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) 
        {
            return Equals(other as EndpointTestOptions);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(EndpointTestOptions other) 
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (BaseUrl != other.BaseUrl) return false;
            if (!object.Equals(Form, other.Form)) return false;
            if (!availableRoles_.Equals(other.availableRoles_)) return false;
            if (CanSimulate != other.CanSimulate) return false;
            if (!history_.Equals(other.history_)) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() 
        {
            int hash = 1;
            if (BaseUrl.Length != 0) hash ^= BaseUrl.GetHashCode();
            if (form_ != null) hash ^= Form.GetHashCode();
            hash ^= availableRoles_.GetHashCode();
            if (CanSimulate) hash ^= CanSimulate.GetHashCode();
            hash ^= history_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() 
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) 
        {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) 
        {
            if (BaseUrl.Length != 0) 
            {
                output.WriteRawTag(10);
                output.WriteString(BaseUrl);
            }
            if (form_ != null) 
            {
                output.WriteRawTag(18);
                output.WriteMessage(Form);
            }
            availableRoles_.WriteTo(ref output, _repeated_availableRoles_codec);
            if (CanSimulate) 
            {
                output.WriteRawTag(32);
                output.WriteBool(CanSimulate);
            }
            history_.WriteTo(ref output, _repeated_history_codec);
            if (_unknownFields != null) 
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() 
        {
            int size = 0;
            if (BaseUrl.Length != 0) 
            {
                size += 1 + CodedOutputStream.ComputeStringSize(BaseUrl);
            }
            if (form_ != null) 
            {
                size += 1 + CodedOutputStream.ComputeMessageSize(Form);
            }
            size += availableRoles_.CalculateSize(_repeated_availableRoles_codec);
            if (CanSimulate) 
            {
                size += 1 + 1;
            }
            size += history_.CalculateSize(_repeated_history_codec);
            if (_unknownFields != null) 
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(EndpointTestOptions other) 
        {
            if (other == null) 
            {
                return;
            }
            if (other.BaseUrl.Length != 0) 
            {
                BaseUrl = other.BaseUrl;
            }
            if (other.form_ != null) 
            {
                if (form_ == null) 
                {
                    Form = new EndpointTestForm();
                }
                Form.MergeFrom(other.Form);
            }
            availableRoles_.Add(other.availableRoles_);
            if (other.CanSimulate) 
            {
                CanSimulate = other.CanSimulate;
            }
            history_.Add(other.history_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) 
        {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) 
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0) 
            {
                if ((tag & 7) == 4) 
                {
                    return;
                }
                switch (tag) 
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        BaseUrl = input.ReadString();
                        break;
                    case 18:
                        if (form_ == null) 
                        {
                            Form = new EndpointTestForm();
                        }
                        input.ReadMessage(Form);
                        break;
                    case 26:
                        availableRoles_.AddEntriesFrom(ref input, _repeated_availableRoles_codec);
                        break;
                    case 32:
                        CanSimulate = input.ReadBool();
                        break;
                    case 42:
                        history_.AddEntriesFrom(ref input, _repeated_history_codec);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Request to invoke an endpoint for testing.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class InvokeEndpointTestRequest : IMessage<InvokeEndpointTestRequest>, IEquatable<InvokeEndpointTestRequest>, IDeepCloneable<InvokeEndpointTestRequest>, IBufferMessage 
    {
        private static readonly MessageParser<InvokeEndpointTestRequest> _parser = new MessageParser<InvokeEndpointTestRequest>(() => new InvokeEndpointTestRequest());
        private UnknownFieldSet _unknownFields;

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<InvokeEndpointTestRequest> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor { get { return ApisReflection.Descriptor.MessageTypes[13]; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public InvokeEndpointTestRequest() 
        {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public InvokeEndpointTestRequest(InvokeEndpointTestRequest other) : this() 
        {
            context_ = other.context_ != null ? other.context_.Clone() : null;
            endpointId_ = other.endpointId_;
            form_ = other.form_ != null ? other.form_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public InvokeEndpointTestRequest Clone() 
        {
            return new InvokeEndpointTestRequest(this);
        }

        public const int ContextFieldNumber = 1;
        private RequestContext context_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RequestContext Context 
        {
            get { return context_; }
            set { context_ = value; }
        }

        public const int EndpointIdFieldNumber = 2;
        private string endpointId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string EndpointId 
        {
            get { return endpointId_; }
            set { endpointId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int FormFieldNumber = 3;
        private EndpointTestForm form_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestForm Form 
        {
            get { return form_; }
            set { form_ = value; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) 
        {
            return Equals(other as InvokeEndpointTestRequest);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(InvokeEndpointTestRequest other) 
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (!object.Equals(Context, other.Context)) return false;
            if (EndpointId != other.EndpointId) return false;
            if (!object.Equals(Form, other.Form)) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() 
        {
            int hash = 1;
            if (context_ != null) hash ^= Context.GetHashCode();
            if (EndpointId.Length != 0) hash ^= EndpointId.GetHashCode();
            if (form_ != null) hash ^= Form.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() 
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) 
        {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) 
        {
            if (context_ != null) 
            {
                output.WriteRawTag(10);
                output.WriteMessage(Context);
            }
            if (EndpointId.Length != 0) 
            {
                output.WriteRawTag(18);
                output.WriteString(EndpointId);
            }
            if (form_ != null) 
            {
                output.WriteRawTag(26);
                output.WriteMessage(Form);
            }
            if (_unknownFields != null) 
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() 
        {
            int size = 0;
            if (context_ != null) 
            {
                size += 1 + CodedOutputStream.ComputeMessageSize(Context);
            }
            if (EndpointId.Length != 0) 
            {
                size += 1 + CodedOutputStream.ComputeStringSize(EndpointId);
            }
            if (form_ != null) 
            {
                size += 1 + CodedOutputStream.ComputeMessageSize(Form);
            }
            if (_unknownFields != null) 
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(InvokeEndpointTestRequest other) 
        {
            if (other == null) 
            {
                return;
            }
            if (other.context_ != null) 
            {
                if (context_ == null) 
                {
                    Context = new RequestContext();
                }
                Context.MergeFrom(other.Context);
            }
            if (other.EndpointId.Length != 0) 
            {
                EndpointId = other.EndpointId;
            }
            if (other.form_ != null) 
            {
                if (form_ == null) 
                {
                    Form = new EndpointTestForm();
                }
                Form.MergeFrom(other.Form);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) 
        {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) 
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0) 
            {
                if ((tag & 7) == 4) 
                {
                    return;
                }
                switch (tag) 
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        if (context_ == null) 
                        {
                            Context = new RequestContext();
                        }
                        input.ReadMessage(Context);
                        break;
                    case 18:
                        EndpointId = input.ReadString();
                        break;
                    case 26:
                        if (form_ == null) 
                        {
                            Form = new EndpointTestForm();
                        }
                        input.ReadMessage(Form);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Result of an endpoint test.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class EndpointTestResult : IMessage<EndpointTestResult>, IEquatable<EndpointTestResult>, IDeepCloneable<EndpointTestResult>, IBufferMessage 
    {
        private static readonly MessageParser<EndpointTestResult> _parser = new MessageParser<EndpointTestResult>(() => new EndpointTestResult());
        private UnknownFieldSet _unknownFields;

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<EndpointTestResult> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor { get { return ApisReflection.Descriptor.MessageTypes[14]; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestResult() 
        {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestResult(EndpointTestResult other) : this() 
        {
            statusCode_ = other.statusCode_;
            body_ = other.body_;
            headers_ = other.headers_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public EndpointTestResult Clone() 
        {
            return new EndpointTestResult(this);
        }

        public const int StatusCodeFieldNumber = 1;
        private int statusCode_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int StatusCode 
        {
            get { return statusCode_; }
            set { statusCode_ = value; }
        }

        public const int BodyFieldNumber = 2;
        private string body_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Body 
        {
            get { return body_; }
            set { body_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int HeadersFieldNumber = 3;
        private static readonly MapField<string, string>.Codec _map_headers_codec = new MapField<string, string>.Codec(FieldCodec.ForString(10, ""), FieldCodec.ForString(18, ""), 26);
        private readonly MapField<string, string> headers_ = new MapField<string, string>();
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public MapField<string, string> Headers 
        {
            get { return headers_; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) 
        {
            return Equals(other as EndpointTestResult);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(EndpointTestResult other) 
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (StatusCode != other.StatusCode) return false;
            if (Body != other.Body) return false;
            if (!Headers.Equals(other.Headers)) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() 
        {
            int hash = 1;
            if (StatusCode != 0) hash ^= StatusCode.GetHashCode();
            if (Body.Length != 0) hash ^= Body.GetHashCode();
            hash ^= Headers.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() 
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) 
        {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) 
        {
            if (StatusCode != 0) 
            {
                output.WriteRawTag(8);
                output.WriteInt32(StatusCode);
            }
            if (Body.Length != 0) 
            {
                output.WriteRawTag(18);
                output.WriteString(Body);
            }
            headers_.WriteTo(ref output, _map_headers_codec);
            if (_unknownFields != null) 
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() 
        {
            int size = 0;
            if (StatusCode != 0) 
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(StatusCode);
            }
            if (Body.Length != 0) 
            {
                size += 1 + CodedOutputStream.ComputeStringSize(Body);
            }
            size += headers_.CalculateSize(_map_headers_codec);
            if (_unknownFields != null) 
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(EndpointTestResult other) 
        {
            if (other == null) 
            {
                return;
            }
            if (other.StatusCode != 0) 
            {
                StatusCode = other.StatusCode;
            }
            if (other.Body.Length != 0) 
            {
                Body = other.Body;
            }
            headers_.MergeFrom(other.headers_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) 
        {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) 
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0) 
            {
                if ((tag & 7) == 4) 
                {
                    return;
                }
                switch (tag) 
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        StatusCode = input.ReadInt32();
                        break;
                    case 18:
                        Body = input.ReadString();
                        break;
                    case 26:
                        headers_.AddEntriesFrom(ref input, _map_headers_codec);
                        break;
                }
            }
        }
    }
#pragma warning restore 1591
}
