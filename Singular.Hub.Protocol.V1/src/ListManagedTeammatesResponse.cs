/*
 * Holds a list of ManagedTeammate messages as field 1 of a protocol buffer message and converts it
 * to and from the wire format. Parsing enters through Parser or MergeFrom(CodedInputStream), which
 * hands control to InternalMergeFrom. Writing enters through WriteTo, which reaches
 * InternalWriteTo, and CalculateSize predicts the byte count of that same output. Tags this code
 * does not recognise are kept in _unknownFields and written back after the teammates, so a parse
 * and write round trip keeps them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Singular.Hub.Protocol.V1 {
  /// <summary>
  /// The debugger shows each instance as the JSON text from ToString, without surrounding quotes.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ListManagedTeammatesResponse : pb::IMessage<ListManagedTeammatesResponse>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory makes an empty response that parsing then fills; the parser
    /// itself holds no per-message state.
    /// </summary>
    private static readonly pb::MessageParser<ListManagedTeammatesResponse> _parser = new pb::MessageParser<ListManagedTeammatesResponse>(() => new ListManagedTeammatesResponse());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pb::MessageParser<ListManagedTeammatesResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public static pbr::MessageDescriptor Descriptor {
      // Index 72 is this message's position in the descriptor's message list, so it has to stay in
      // step with the order of messages in the schema.
      get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[72]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public ListManagedTeammatesResponse() {
    }

    /// <summary>
    /// Copy constructor behind Clone. The teammate list goes through RepeatedField.Clone and
    /// unknown fields through UnknownFieldSet.Clone, so adding or removing entries in the copy
    /// leaves the original list unchanged.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public ListManagedTeammatesResponse(ListManagedTeammatesResponse other) : this() {
      teammates_ = other.teammates_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public ListManagedTeammatesResponse Clone() {
      return new ListManagedTeammatesResponse(this);
    }

    /// <summary>Field number for the "teammates" field.</summary>
    public const int TeammatesFieldNumber = 1;
    /// <summary>
    /// Codec for field 1 with tag 10, which is (1 &lt;&lt; 3) | 2, the length-delimited wire type.
    /// Each teammate is written as tag, length and its own bytes, and ManagedTeammate.Parser reads
    /// each one back.
    /// </summary>
    private static readonly pb::FieldCodec<global::Singular.Hub.Protocol.V1.ManagedTeammate> _repeated_teammates_codec
        = pb::FieldCodec.ForMessage(10, global::Singular.Hub.Protocol.V1.ManagedTeammate.Parser);
    private readonly pbc::RepeatedField<global::Singular.Hub.Protocol.V1.ManagedTeammate> teammates_ = new pbc::RepeatedField<global::Singular.Hub.Protocol.V1.ManagedTeammate>();

    /// <summary>
    /// There is no setter, and the list is never null: callers change its contents, for example
    /// with Clear and Add, instead of replacing it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public pbc::RepeatedField<global::Singular.Hub.Protocol.V1.ManagedTeammate> Teammates {
      get { return teammates_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override bool Equals(object other) {
      return Equals(other as ListManagedTeammatesResponse);
    }

    /// <summary>
    /// Two responses are equal when their teammate lists match element by element in the same order
    /// and their unknown fields match; a null argument gives false.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public bool Equals(ListManagedTeammatesResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!teammates_.Equals(other.teammates_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// XORs the list's hash with the hash of any unknown fields, so messages that Equals calls
    /// equal also hash equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public override int GetHashCode() {
      int hash = 1;
      hash ^= teammates_.GetHashCode();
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
    /// Writes every teammate in list order, then any unknown fields; an empty list with no unknown
    /// fields writes zero bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      teammates_.WriteTo(ref output, _repeated_teammates_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Must agree byte for byte with InternalWriteTo. Example: two teammates whose own size is 5
    /// each cost 1 tag byte, 1 length byte and 5 bytes, which is 7 apiece and 14 in all.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public int CalculateSize() {
      int size = 0;
      size += teammates_.CalculateSize(_repeated_teammates_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Appends the other message's teammates after the current ones instead of replacing them, so
    /// merging the same response twice duplicates its entries; a null argument does nothing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(ListManagedTeammatesResponse other) {
      if (other == null) {
        return;
      }
      teammates_.Add(other.teammates_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", "34.1")]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input. A tag whose low three bits equal 4
    /// is an end-group marker, so the loop returns and lets an enclosing reader continue. Each tag
    /// 10 appends one teammate, and any other tag goes to _unknownFields.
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
            teammates_.AddEntriesFrom(ref input, _repeated_teammates_codec);
            break;
          }
        }
      }
    }
  }
}

#endregion Designer generated code
