/*
 * Defines two protocol buffer messages: TeamDeliveryPayload, with seven string fields and an int32
 * hop count, and TeamDeliveryResult, with a single message id string. Both read and write the wire
 * format along the same paths. WriteTo reaches InternalWriteTo, MergeFrom(CodedInputStream) and
 * the static Parser reach InternalMergeFrom, and CalculateSize has to predict exactly what
 * InternalWriteTo emits. Fields left at their defaults, the empty string or zero, are never
 * written and never copied by MergeFrom. Tags this code does not recognise are kept in
 * _unknownFields and written after the known fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Singular.Hub.Protocol.V1 {
  /// <summary>
  /// The debugger shows each payload as the JSON text from ToString.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class TeamDeliveryPayload : pb::IMessage<TeamDeliveryPayload>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser; its factory gives an empty payload with every string empty and HopCount at 0,
    /// which parsing then fills.
    /// </summary>
    private static readonly pb::MessageParser<TeamDeliveryPayload> _parser = new pb::MessageParser<TeamDeliveryPayload>(() => new TeamDeliveryPayload());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pb::MessageParser<TeamDeliveryPayload> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pbr::MessageDescriptor Descriptor {
      // Index 73 is this message's place in the descriptor's message list and follows the order of
      // messages in the schema.
      get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[73]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public TeamDeliveryPayload() {
    }

    /// <summary>
    /// Copy constructor behind Clone. Strings are immutable, so sharing the references gives an
    /// independent copy, and unknown fields are copied through UnknownFieldSet.Clone.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public TeamDeliveryPayload(TeamDeliveryPayload other) : this() {
      fromAgentId_ = other.fromAgentId_;
      senderName_ = other.senderName_;
      toAgentId_ = other.toAgentId_;
      kind_ = other.kind_;
      text_ = other.text_;
      conversationId_ = other.conversationId_;
      hopCount_ = other.hopCount_;
      taskId_ = other.taskId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public TeamDeliveryPayload Clone() {
      return new TeamDeliveryPayload(this);
    }

    /// <summary>Field number for the "from_agent_id" field.</summary>
    public const int FromAgentIdFieldNumber = 1;
    /// <summary>
    /// Starts as the empty string rather than null, so every Length check below runs without a null
    /// test; the setters keep that rule for all seven string fields.
    /// </summary>
    private string fromAgentId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string FromAgentId {
      get { return fromAgentId_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, so the only way to clear a string
        // field is to assign the empty string.
        fromAgentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "sender_name" field.</summary>
    public const int SenderNameFieldNumber = 2;
    private string senderName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string SenderName {
      get { return senderName_; }
      set {
        senderName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "to_agent_id" field.</summary>
    public const int ToAgentIdFieldNumber = 3;
    private string toAgentId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string ToAgentId {
      get { return toAgentId_; }
      set {
        toAgentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "kind" field.</summary>
    public const int KindFieldNumber = 4;
    private string kind_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string Kind {
      get { return kind_; }
      set {
        kind_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "text" field.</summary>
    public const int TextFieldNumber = 5;
    private string text_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string Text {
      get { return text_; }
      set {
        text_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "conversation_id" field.</summary>
    public const int ConversationIdFieldNumber = 6;
    private string conversationId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string ConversationId {
      get { return conversationId_; }
      set {
        conversationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "hop_count" field.</summary>
    public const int HopCountFieldNumber = 7;
    /// <summary>
    /// A plain int32 with no range check. A negative value is accepted but costs ten bytes on the
    /// wire, as CalculateSize shows.
    /// </summary>
    private int hopCount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public int HopCount {
      get { return hopCount_; }
      set {
        hopCount_ = value;
      }
    }

    /// <summary>Field number for the "task_id" field.</summary>
    public const int TaskIdFieldNumber = 8;
    private string taskId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string TaskId {
      get { return taskId_; }
      set {
        taskId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override bool Equals(object other) {
      return Equals(other as TeamDeliveryPayload);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public bool Equals(TeamDeliveryPayload other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The string comparisons use ordinal, case-sensitive equality, so values that differ only in
      // letter case are unequal.
      if (FromAgentId != other.FromAgentId) return false;
      if (SenderName != other.SenderName) return false;
      if (ToAgentId != other.ToAgentId) return false;
      if (Kind != other.Kind) return false;
      if (Text != other.Text) return false;
      if (ConversationId != other.ConversationId) return false;
      if (HopCount != other.HopCount) return false;
      if (TaskId != other.TaskId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Fields at their default are skipped before the XOR, so equal messages still get equal hashes
    /// because defaults add nothing on either side. Because XOR ignores order, the hash does not
    /// depend on which field a value sits in.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override int GetHashCode() {
      int hash = 1;
      if (FromAgentId.Length != 0) hash ^= FromAgentId.GetHashCode();
      if (SenderName.Length != 0) hash ^= SenderName.GetHashCode();
      if (ToAgentId.Length != 0) hash ^= ToAgentId.GetHashCode();
      if (Kind.Length != 0) hash ^= Kind.GetHashCode();
      if (Text.Length != 0) hash ^= Text.GetHashCode();
      if (ConversationId.Length != 0) hash ^= ConversationId.GetHashCode();
      if (HopCount != 0) hash ^= HopCount.GetHashCode();
      if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes the fields in field-number order, then any unknown fields. Empty strings and a zero
    /// HopCount are skipped, and that absence is how the default value is conveyed.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (FromAgentId.Length != 0) {
        // Tag 10 is field 1 as length-delimited, (1 << 3) | 2; the other string tags follow the
        // same rule, so field 8 gives 66. WriteString then adds the UTF-8 byte length and the
        // bytes.
        output.WriteRawTag(10);
        output.WriteString(FromAgentId);
      }
      if (SenderName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(SenderName);
      }
      if (ToAgentId.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(ToAgentId);
      }
      if (Kind.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Kind);
      }
      if (Text.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(Text);
      }
      if (ConversationId.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(ConversationId);
      }
      // Tag 56 is field 7 with the varint wire type. A zero hop count is omitted and reads back as
      // zero, so the wire cannot tell zero from absent.
      if (HopCount != 0) {
        output.WriteRawTag(56);
        output.WriteInt32(HopCount);
      }
      if (TaskId.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(TaskId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Each field that is present adds one tag byte, because every tag here is below 128, plus its
    /// encoded value. Example: FromAgentId "ab" costs 1 + 1 length byte + 2 bytes = 4. HopCount 3
    /// costs 1 + 1 = 2, 300 costs 1 + 2 = 3, and -1 costs 1 + 10 = 11, because negative int32
    /// values are sign-extended to ten varint bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public int CalculateSize() {
      int size = 0;
      if (FromAgentId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(FromAgentId);
      }
      if (SenderName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SenderName);
      }
      if (ToAgentId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ToAgentId);
      }
      if (Kind.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Kind);
      }
      if (Text.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Text);
      }
      if (ConversationId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ConversationId);
      }
      if (HopCount != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HopCount);
      }
      if (TaskId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TaskId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Overwrites a field only when the other message holds a non-default value there, so merging
    /// can set a field but never clear it. For example, a payload with HopCount 2 merged with one
    /// holding HopCount 0 keeps 2. A null argument changes nothing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(TeamDeliveryPayload other) {
      if (other == null) {
        return;
      }
      if (other.FromAgentId.Length != 0) {
        FromAgentId = other.FromAgentId;
      }
      if (other.SenderName.Length != 0) {
        SenderName = other.SenderName;
      }
      if (other.ToAgentId.Length != 0) {
        ToAgentId = other.ToAgentId;
      }
      if (other.Kind.Length != 0) {
        Kind = other.Kind;
      }
      if (other.Text.Length != 0) {
        Text = other.Text;
      }
      if (other.ConversationId.Length != 0) {
        ConversationId = other.ConversationId;
      }
      if (other.HopCount != 0) {
        HopCount = other.HopCount;
      }
      if (other.TaskId.Length != 0) {
        TaskId = other.TaskId;
      }
      // Unknown fields from both messages are combined instead of one set replacing the other.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input, and stops early on an end-group tag
    /// (low three bits equal to 4) so an enclosing reader can carry on. If a field appears more
    /// than once, the last value read wins, because each case assigns instead of appending.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          // Any tag not matched below goes to _unknownFields instead of failing. That includes a
          // known field number sent with a different wire type, since it yields a different tag
          // value.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            FromAgentId = input.ReadString();
            break;
          }
          case 18: {
            SenderName = input.ReadString();
            break;
          }
          case 26: {
            ToAgentId = input.ReadString();
            break;
          }
          case 34: {
            Kind = input.ReadString();
            break;
          }
          case 42: {
            Text = input.ReadString();
            break;
          }
          case 50: {
            ConversationId = input.ReadString();
            break;
          }
          case 56: {
            HopCount = input.ReadInt32();
            break;
          }
          case 66: {
            TaskId = input.ReadString();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Carries only a message id and follows the same read, write and merge paths as the payload
  /// above; the debugger shows it as the JSON from ToString.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class TeamDeliveryResult : pb::IMessage<TeamDeliveryResult>, pb::IBufferMessage {
    private static readonly pb::MessageParser<TeamDeliveryResult> _parser = new pb::MessageParser<TeamDeliveryResult>(() => new TeamDeliveryResult());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pb::MessageParser<TeamDeliveryResult> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pbr::MessageDescriptor Descriptor {
      // Index 74 is this message's place in the descriptor's message list and follows the order of
      // messages in the schema.
      get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[74]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public TeamDeliveryResult() {
    }

    /// <summary>
    /// Copy constructor behind Clone: it shares the immutable id string and clones the unknown
    /// fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public TeamDeliveryResult(TeamDeliveryResult other) : this() {
      messageId_ = other.messageId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public TeamDeliveryResult Clone() {
      return new TeamDeliveryResult(this);
    }

    /// <summary>Field number for the "message_id" field.</summary>
    public const int MessageIdFieldNumber = 1;
    /// <summary>
    /// Never null: the field starts empty and the setter rejects null, so an unset id always shows
    /// up as the empty string.
    /// </summary>
    private string messageId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public string MessageId {
      get { return messageId_; }
      set {
        messageId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override bool Equals(object other) {
      return Equals(other as TeamDeliveryResult);
    }

    /// <summary>
    /// Equal when the ids match ordinally and the unknown fields match; null gives false, and the
    /// same instance gives true straight away.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public bool Equals(TeamDeliveryResult other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (MessageId != other.MessageId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// An empty id adds nothing, so a default result hashes to 1 unless unknown fields are present.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override int GetHashCode() {
      int hash = 1;
      if (MessageId.Length != 0) hash ^= MessageId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes tag 10 and the id only when the id is non-empty; a default result with no unknown
    /// fields writes zero bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (MessageId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(MessageId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Matches InternalWriteTo. An id of 10 ASCII characters costs 1 tag byte, 1 length byte and 10
    /// bytes, 12 in all.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public int CalculateSize() {
      int size = 0;
      if (MessageId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MessageId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Takes the other message's id only when it is non-empty, so merging cannot reset an id to
    /// empty; a null argument does nothing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(TeamDeliveryResult other) {
      if (other == null) {
        return;
      }
      if (other.MessageId.Length != 0) {
        MessageId = other.MessageId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Same loop as the payload's: it stops at the end of input or at an end-group tag, assigns the
    /// id on tag 10 with the last occurrence winning, and keeps every other tag in _unknownFields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            MessageId = input.ReadString();
            break;
          }
        }
      }
    }
  }
}

#endregion Designer generated code
