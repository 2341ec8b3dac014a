/*
 * Defines three protobuf messages: a lease record (a handle, a state string and a creation
 * timestamp), a response that carries a list of such records, and a request that describes a team
 * message to relay between agents, with routing and hop-count fields. For each type, WriteTo
 * passes the message to the buffer-based InternalWriteTo, which writes only fields that differ
 * from their defaults, and CalculateSize must predict exactly that many bytes. Parsing goes
 * through Parser or MergeFrom(CodedInputStream) into InternalMergeFrom, which switches on wire
 * tags and keeps unrecognized fields in _unknownFields so they are written out again.
 * ListLeasesResponse encodes each entry through LeaseInfo's own methods, so any change to
 * LeaseInfo's encoding also changes the list's bytes.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using scg = global::System.Collections.Generic;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using wkt = global::Google.Protobuf.WellKnownTypes;

namespace Singular.Hub.Protocol.V1 {

  #region Messages

  /// <summary>
  /// One lease.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class LeaseInfo : pb::IMessage<LeaseInfo>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory creates an empty LeaseInfo for each parse, so parsed messages
    /// start from default values before fields are read in.
    /// </summary>
    private static readonly pb::MessageParser<LeaseInfo> _parser = new pb::MessageParser<LeaseInfo>(() => new LeaseInfo());
    /// <summary>
    /// Holds fields whose tags this class does not handle. It stays null until such a field is read
    /// or merged, and Equals, GetHashCode, InternalWriteTo and CalculateSize all treat null as "no
    /// unknown fields".
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<LeaseInfo> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Index 66 selects this message by its position in the reflection descriptor's message list;
      // if it points at the wrong position, reflection users such as JsonFormatter in ToString
      // will see a different message's fields.
      get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[66]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public LeaseInfo() {
    }

    /// <summary>
    /// The nested Handle and CreatedAt messages are cloned so the copy can be changed without
    /// affecting the source. The state string is shared, because strings are immutable.
    /// </summary>
    public LeaseInfo(LeaseInfo other) : this() {
      handle_ = other.handle_ != null ? other.handle_.Clone() : null;
      state_ = other.state_;
      createdAt_ = other.createdAt_ != null ? other.createdAt_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public LeaseInfo Clone() {
      return new LeaseInfo(this);
    }

    /// <summary>Field number for the "handle" field.</summary>
    public const int HandleFieldNumber = 1;
    private global::Singular.Hub.Protocol.V1.LeaseHandle handle_;
    public global::Singular.Hub.Protocol.V1.LeaseHandle Handle {
      get { return handle_; }
      set {
        // No null check here: null means the handle is absent, and it is then skipped on write and
        // in size and hash calculations.
        handle_ = value;
      }
    }

    /// <summary>Field number for the "state" field.</summary>
    public const int StateFieldNumber = 2;
    private string state_ = "";
    public string State {
      get { return state_; }
      set {
        // Rejects null. The empty string is the proto3 default and counts as unset, so an empty
        // State is never written to the wire.
        state_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "created_at" field.</summary>
    public const int CreatedAtFieldNumber = 3;
    private wkt::Timestamp createdAt_;
    public wkt::Timestamp CreatedAt {
      get { return createdAt_; }
      set {
        createdAt_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as LeaseInfo);
    }
    /// <summary>
    /// Compares field by field, with the nested messages compared by value through object.Equals,
    /// and then compares the unknown fields. Two messages with the same known fields but different
    /// unrecognized content are therefore unequal.
    /// </summary>
    public bool Equals(LeaseInfo other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(Handle, other.Handle)) return false;
      if (State != other.State) return false;
      if (!object.Equals(CreatedAt, other.CreatedAt)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      // Starts at 1 and XORs in only the fields that are present or non-empty, following the same
      // presence rules as Equals, so equal messages produce equal hashes.
      int hash = 1;
      if (handle_ != null) hash ^= Handle.GetHashCode();
      if (State.Length != 0) hash ^= State.GetHashCode();
      if (createdAt_ != null) hash ^= CreatedAt.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      // Produces diagnostic JSON through the reflection descriptor rather than a hand-written
      // format.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      // Passes control to InternalWriteTo through the library's buffer-based write path.
      output.WriteRawMessage(this);
    }

    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (handle_ != null) {
        // A tag is the field number shifted left by three, OR'd with the wire type. For field 1
        // with wire type 2 (length-delimited) that gives 1*8+2 = 10, and likewise 18 for field 2
        // and 26 for field 3.
        output.WriteRawTag(10);
        output.WriteMessage(Handle);
      }
      if (State.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(State);
      }
      if (createdAt_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(CreatedAt);
      }
      // Unknown fields are written after the known ones, so data from senders with a wider schema
      // survives a read and rewrite.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (handle_ != null) {
        // Each present field costs one tag byte, since every tag here is below 128, plus its
        // length-prefixed body. These conditions must match InternalWriteTo exactly, or the buffer
        // sized from this result will not fit the output.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Handle);
      }
      if (State.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(State);
      }
      if (createdAt_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CreatedAt);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges following protobuf rules: nested messages merge recursively, and the string
    /// overwrites only when the other's value is non-empty, so merging a message with an empty
    /// State keeps this one's State.
    /// </summary>
    public void MergeFrom(LeaseInfo other) {
      if (other == null) {
        return;
      }
      if (other.handle_ != null) {
        // Creates the target message first, so that the merge copies the other's contents into a
        // fresh object instead of sharing the other's instance.
        if (handle_ == null) {
          Handle = new global::Singular.Hub.Protocol.V1.LeaseHandle();
        }
        Handle.MergeFrom(other.Handle);
      }
      if (other.State.Length != 0) {
        State = other.State;
      }
      if (other.createdAt_ != null) {
        if (createdAt_ == null) {
          CreatedAt = new wkt::Timestamp();
        }
        CreatedAt.MergeFrom(other.CreatedAt);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of this message's bytes, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits hold the wire type, and 4 marks the end of a group. Reading one means
      // the enclosing group is closing, so this message stops reading.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognized tags are stored rather than dropped; this includes a known field number
            // that arrives with an unexpected wire type, because the switch matches the whole tag.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 occurs several times, each occurrence merges into the same handle instead
            // of replacing it, as protobuf requires for embedded messages.
            if (handle_ == null) {
              Handle = new global::Singular.Hub.Protocol.V1.LeaseHandle();
            }
            input.ReadMessage(Handle);
            break;
          }
          case 18: {
            // If the string field occurs more than once, the last value wins.
            State = input.ReadString();
            break;
          }
          case 26: {
            if (createdAt_ == null) {
              CreatedAt = new wkt::Timestamp();
            }
            input.ReadMessage(CreatedAt);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// A list of leases.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ListLeasesResponse : pb::IMessage<ListLeasesResponse>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<ListLeasesResponse> _parser = new pb::MessageParser<ListLeasesResponse>(() => new ListLeasesResponse());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<ListLeasesResponse> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[67]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public ListLeasesResponse() {
    }

    public ListLeasesResponse(ListLeasesResponse other) : this() {
      // The copy gets its own RepeatedField, so adding or removing entries in the copy leaves the
      // source list unchanged.
      leases_ = other.leases_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public ListLeasesResponse Clone() {
      return new ListLeasesResponse(this);
    }

    /// <summary>Field number for the "leases" field.</summary>
    public const int LeasesFieldNumber = 1;
    /// <summary>
    /// Codec tied to tag 10 (field 1, length-delimited) and used for writing, sizing and reading.
    /// Each lease is encoded as its own tagged entry, so three leases produce three tag-10 records.
    /// </summary>
    private static readonly pb::FieldCodec<global::Singular.Hub.Protocol.V1.LeaseInfo> _repeated_leases_codec
        = pb::FieldCodec.ForMessage(10, global::Singular.Hub.Protocol.V1.LeaseInfo.Parser);
    /// <summary>
    /// Readonly and never null: callers change the contents through Leases instead of replacing the
    /// list. An empty list writes no bytes.
    /// </summary>
    private readonly pbc::RepeatedField<global::Singular.Hub.Protocol.V1.LeaseInfo> leases_ = new pbc::RepeatedField<global::Singular.Hub.Protocol.V1.LeaseInfo>();
    public pbc::RepeatedField<global::Singular.Hub.Protocol.V1.LeaseInfo> Leases {
      get { return leases_; }
    }

    public override bool Equals(object other) {
      return Equals(other as ListLeasesResponse);
    }
    public bool Equals(ListLeasesResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares the lists element by element in order, so the same leases in a different order
      // make the messages unequal.
      if(!leases_.Equals(other.leases_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      // The list is always hashed, even when it is empty, unlike the presence checks used for the
      // other types' fields.
      hash ^= leases_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      leases_.WriteTo(ref output, _repeated_leases_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      size += leases_.CalculateSize(_repeated_leases_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    public void MergeFrom(ListLeasesResponse other) {
      if (other == null) {
        return;
      }
      // Appends the other's leases after the existing ones. Duplicates are kept, so merging a
      // response into itself doubles the list.
      leases_.Add(other.leases_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Appends one element for each tag-10 record. Records spread through the input
            // accumulate in the order they are read.
            leases_.AddEntriesFrom(ref input, _repeated_leases_codec);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// A team message to relay.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class RelayTeamMessageRequest : pb::IMessage<RelayTeamMessageRequest>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<RelayTeamMessageRequest> _parser = new pb::MessageParser<RelayTeamMessageRequest>(() => new RelayTeamMessageRequest());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<RelayTeamMessageRequest> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[68]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public RelayTeamMessageRequest() {
    }

    /// <summary>
    /// Every field is a string or an int, so copying the values gives a fully independent copy.
    /// </summary>
    public RelayTeamMessageRequest(RelayTeamMessageRequest other) : this() {
      machineId_ = other.machineId_;
      credential_ = other.credential_;
      fromAgentId_ = other.fromAgentId_;
      toAgentId_ = other.toAgentId_;
      kind_ = other.kind_;
      text_ = other.text_;
      conversationId_ = other.conversationId_;
      hopCount_ = other.hopCount_;
      taskId_ = other.taskId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public RelayTeamMessageRequest Clone() {
      return new RelayTeamMessageRequest(this);
    }

    /// <summary>Field number for the "machine_id" field.</summary>
    public const int MachineIdFieldNumber = 1;
    /// <summary>
    /// Like every string field here, it defaults to "" and rejects null through its setter. An
    /// empty value is not written and is treated as unset.
    /// </summary>
    private string machineId_ = "";
    public string MachineId {
      get { return machineId_; }
      set {
        machineId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "credential" field.</summary>
    public const int CredentialFieldNumber = 2;
    private string credential_ = "";
    public string Credential {
      get { return credential_; }
      set {
        credential_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "from_agent_id" field.</summary>
    public const int FromAgentIdFieldNumber = 3;
    private string fromAgentId_ = "";
    public string FromAgentId {
      get { return fromAgentId_; }
      set {
        fromAgentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "to_agent_id" field.</summary>
    public const int ToAgentIdFieldNumber = 4;
    private string toAgentId_ = "";
    public string ToAgentId {
      get { return toAgentId_; }
      set {
        toAgentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "kind" field.</summary>
    public const int KindFieldNumber = 5;
    private string kind_ = "";
    public string Kind {
      get { return kind_; }
      set {
        kind_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "text" field.</summary>
    public const int TextFieldNumber = 6;
    private string text_ = "";
    public string Text {
      get { return text_; }
      set {
        text_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "conversation_id" field.</summary>
    public const int ConversationIdFieldNumber = 7;
    private string conversationId_ = "";
    public string ConversationId {
      get { return conversationId_; }
      set {
        conversationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "hop_count" field.</summary>
    public const int HopCountFieldNumber = 8;
    /// <summary>
    /// A hop count of zero is the default and is omitted on the wire, so a receiver cannot tell an
    /// explicit zero from an unset value.
    /// </summary>
    private int hopCount_;
    public int HopCount {
      get { return hopCount_; }
      set {
        hopCount_ = value;
      }
    }

    /// <summary>Field number for the "task_id" field.</summary>
    public const int TaskIdFieldNumber = 9;
    private string taskId_ = "";
    public string TaskId {
      get { return taskId_; }
      set {
        taskId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public override bool Equals(object other) {
      return Equals(other as RelayTeamMessageRequest);
    }
    public bool Equals(RelayTeamMessageRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String fields are compared with the == operator, which is ordinal and case-sensitive.
      if (MachineId != other.MachineId) return false;
      if (Credential != other.Credential) return false;
      if (FromAgentId != other.FromAgentId) return false;
      if (ToAgentId != other.ToAgentId) return false;
      if (Kind != other.Kind) return false;
      if (Text != other.Text) return false;
      if (ConversationId != other.ConversationId) return false;
      if (HopCount != other.HopCount) return false;
      if (TaskId != other.TaskId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      if (MachineId.Length != 0) hash ^= MachineId.GetHashCode();
      if (Credential.Length != 0) hash ^= Credential.GetHashCode();
      if (FromAgentId.Length != 0) hash ^= FromAgentId.GetHashCode();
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

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (MachineId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(MachineId);
      }
      if (Credential.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Credential);
      }
      if (FromAgentId.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(FromAgentId);
      }
      if (ToAgentId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(ToAgentId);
      }
      if (Kind.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(Kind);
      }
      if (Text.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(Text);
      }
      if (ConversationId.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(ConversationId);
      }
      // Tag 64 is field 8 with wire type 0 (varint): 8*8+0 = 64. The string fields use wire type
      // 2, for example 74 = 9*8+2 for TaskId.
      if (HopCount != 0) {
        output.WriteRawTag(64);
        // int32 varints are sign-extended to 64 bits, so a negative hop count takes ten bytes on
        // the wire, while a small positive count takes one.
        output.WriteInt32(HopCount);
      }
      if (TaskId.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(TaskId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (MachineId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MachineId);
      }
      if (Credential.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Credential);
      }
      if (FromAgentId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(FromAgentId);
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
        // Must agree with WriteInt32: a hop count of 3 costs 1 byte plus the tag, 2 bytes in
        // total, and -1 costs 10 bytes plus the tag, 11 bytes in total.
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

    public void MergeFrom(RelayTeamMessageRequest other) {
      if (other == null) {
        return;
      }
      if (other.MachineId.Length != 0) {
        MachineId = other.MachineId;
      }
      if (other.Credential.Length != 0) {
        Credential = other.Credential;
      }
      if (other.FromAgentId.Length != 0) {
        FromAgentId = other.FromAgentId;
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
      // A zero hop count in the other message leaves this one's value unchanged; merging can raise
      // or lower the count only to a non-zero value.
      if (other.HopCount != 0) {
        HopCount = other.HopCount;
      }
      if (other.TaskId.Length != 0) {
        TaskId = other.TaskId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            MachineId = input.ReadString();
            break;
          }
          case 18: {
            Credential = input.ReadString();
            break;
          }
          case 26: {
            FromAgentId = input.ReadString();
            break;
          }
          case 34: {
            ToAgentId = input.ReadString();
            break;
          }
          case 42: {
            Kind = input.ReadString();
            break;
          }
          case 50: {
            Text = input.ReadString();
            break;
          }
          case 58: {
            ConversationId = input.ReadString();
            break;
          }
          case 64: {
            // Reads a varint and keeps its low 32 bits as an int, which matches how WriteInt32
            // wrote negative values.
            HopCount = input.ReadInt32();
            break;
          }
          case 74: {
            TaskId = input.ReadString();
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
