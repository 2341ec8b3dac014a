/*
 * Holds one usage report as a protobuf message and converts it to and from the protobuf wire
 * format: eight identifier strings, a success flag, an optional timestamp, a list of ModelUsage
 * entries, two millisecond durations and a turn count. Writing goes from WriteTo through the
 * library's WriteRawMessage into InternalWriteTo, and CalculateSize must predict exactly the bytes
 * that method emits. Reading goes from MergeFrom(CodedInputStream) into InternalMergeFrom, which
 * dispatches on each wire tag. Fields still at their default value are left out on write, and tags
 * the switch does not recognize are kept in _unknownFields, so copying, merging, equality and
 * re-serializing all carry them along.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Singular.Hub.Protocol.V1;

namespace Singular.Hub.Protocol.V1
{
    /// <summary>
    /// The debugger shows the JSON diagnostic text from ToString instead of the type name, without
    /// surrounding quotes.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class UsagePush : IMessage<UsagePush>, IMessage, System.IEquatable<UsagePush>, IDeepCloneable<UsagePush>, IBufferMessage
    {
        /// <summary>
        /// Shared parser; its factory builds an empty instance with the parameterless constructor,
        /// and the parsed input is then merged into that instance.
        /// </summary>
        private static readonly Google.Protobuf.MessageParser<UsagePush> _parser
            = new Google.Protobuf.MessageParser<UsagePush>(() => new UsagePush());

        /// <summary>
        /// Holds fields whose tags match no case in InternalMergeFrom. It stays null until the
        /// first such field arrives, which is why every use checks for null or goes through
        /// UnknownFieldSet's static helpers.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        /// <summary>
        /// Field numbers from the schema. Each wire tag used below is the field number shifted left
        /// by three bits, OR'd with the wire type (0 for varint, 2 for length-delimited).
        /// </summary>
        public const int TurnIdFieldNumber = 1;
        public const int AgentIdFieldNumber = 2;
        public const int AgentNameFieldNumber = 3;
        public const int TeamIdFieldNumber = 4;
        public const int TeamNameFieldNumber = 5;
        public const int RunIdFieldNumber = 6;
        public const int RootRunIdFieldNumber = 7;
        public const int TaskIdFieldNumber = 8;
        public const int OkFieldNumber = 9;
        public const int AtFieldNumber = 10;
        public const int ModelsFieldNumber = 11;
        public const int DurationMsFieldNumber = 12;
        public const int ApiDurationMsFieldNumber = 13;
        public const int ModelTurnsFieldNumber = 14;

        /// <summary>
        /// Tag 90 is (11 &lt;&lt; 3) | 2: field 11, length-delimited. Every ModelUsage element is
        /// written as its own tagged, length-prefixed record and is read back through
        /// ModelUsage.Parser.
        /// </summary>
        private static readonly Google.Protobuf.FieldCodec<ModelUsage> _repeated_models_codec
            = Google.Protobuf.FieldCodec.ForMessage(90, ModelUsage.Parser);

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.MessageParser<UsagePush> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        {
            // Looks up this message's descriptor by its position in the message list held by
            // HubReflection.Descriptor, so the index has to match where this type sits in that
            // list.
            get { return global::Singular.Hub.Protocol.V1.HubReflection.Descriptor.MessageTypes[21]; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public UsagePush()
        {
        }

        /// <summary>
        /// Copy constructor behind Clone. Strings are immutable, so sharing them is harmless; the
        /// timestamp, the model list and the unknown fields are cloned, so later changes to the
        /// copy do not reach the source.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public UsagePush(UsagePush other) : this()
        {
            turnId_ = other.turnId_;
            agentId_ = other.agentId_;
            agentName_ = other.agentName_;
            teamId_ = other.teamId_;
            teamName_ = other.teamName_;
            runId_ = other.runId_;
            rootRunId_ = other.rootRunId_;
            taskId_ = other.taskId_;
            ok_ = other.ok_;
            // A null timestamp stays null, so an absent At remains absent and is not turned into
            // an empty Timestamp that WriteTo would then emit.
            at_ = other.at_ != null ? other.at_.Clone() : null;
            models_ = other.models_.Clone();
            durationMs_ = other.durationMs_;
            apiDurationMs_ = other.apiDurationMs_;
            modelTurns_ = other.modelTurns_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public UsagePush Clone()
        {
            return new UsagePush(this);
        }

        /// <summary>
        /// Every string field starts empty, and an empty string counts as unset: it is skipped on
        /// write and on merge.
        /// </summary>
        private string turnId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string TurnId
        {
            get { return turnId_; }
            // CheckNotNull throws ArgumentNullException for null, so this getter never returns
            // null and the Length checks elsewhere need no null guard. The same holds for every
            // string property below.
            set { turnId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string agentId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string AgentId
        {
            get { return agentId_; }
            set { agentId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string agentName_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string AgentName
        {
            get { return agentName_; }
            set { agentName_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string teamId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string TeamId
        {
            get { return teamId_; }
            set { teamId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string teamName_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string TeamName
        {
            get { return teamName_; }
            set { teamName_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string runId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RunId
        {
            get { return runId_; }
            set { runId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string rootRunId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RootRunId
        {
            get { return rootRunId_; }
            set { rootRunId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        private string taskId_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string TaskId
        {
            get { return taskId_; }
            set { taskId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>
        /// Only true is written; false is the default and is never put on the wire.
        /// </summary>
        private bool ok_;
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Ok
        {
            get { return ok_; }
            set { ok_ = value; }
        }

        /// <summary>
        /// Unlike the strings, At accepts null, and null means absent. Presence is decided by null
        /// rather than by value, so a Timestamp holding zero seconds is still serialized.
        /// </summary>
        private Google.Protobuf.WellKnownTypes.Timestamp at_;
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Google.Protobuf.WellKnownTypes.Timestamp At
        {
            get { return at_; }
            set { at_ = value; }
        }

        /// <summary>
        /// Read-only and never null. Callers change the list's contents but cannot replace the list
        /// itself.
        /// </summary>
        private readonly Google.Protobuf.Collections.RepeatedField<ModelUsage> models_ = new Google.Protobuf.Collections.RepeatedField<ModelUsage>();
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Google.Protobuf.Collections.RepeatedField<ModelUsage> Models
        {
            get { return models_; }
        }

        /// <summary>
        /// A zero value is treated as unset. A negative value is legal but takes the full ten
        /// varint bytes on the wire.
        /// </summary>
        private long durationMs_;
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long DurationMs
        {
            get { return durationMs_; }
            set { durationMs_ = value; }
        }

        private long apiDurationMs_;
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public long ApiDurationMs
        {
            get { return apiDurationMs_; }
            set { apiDurationMs_ = value; }
        }

        /// <summary>
        /// A negative int32 is sign-extended when encoded as a varint, so -1 costs ten bytes;
        /// ComputeInt32Size in CalculateSize accounts for this.
        /// </summary>
        private int modelTurns_;
        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int ModelTurns
        {
            get { return modelTurns_; }
            set { modelTurns_ = value; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // The "as" cast gives null for any other type, and the typed overload reports null as
            // not equal.
            return Equals(other as UsagePush);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(UsagePush other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // String comparison with != is ordinal and by value, so equal text held in different
            // instances still matches.
            if (TurnId != other.TurnId) return false;
            if (AgentId != other.AgentId) return false;
            if (AgentName != other.AgentName) return false;
            if (TeamId != other.TeamId) return false;
            if (TeamName != other.TeamName) return false;
            if (RunId != other.RunId) return false;
            if (RootRunId != other.RootRunId) return false;
            if (TaskId != other.TaskId) return false;
            if (Ok != other.Ok) return false;
            // object.Equals treats two nulls as equal and exactly one null as unequal. An unset At
            // therefore differs from an At set to an empty Timestamp.
            if (!object.Equals(At, other.At)) return false;
            // The model lists must match element by element and in the same order.
            if (!models_.Equals(other.models_)) return false;
            if (DurationMs != other.DurationMs) return false;
            if (ApiDurationMs != other.ApiDurationMs) return false;
            if (ModelTurns != other.ModelTurns) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in the hash of each field that is not at its default, the same
            // fields WriteTo would write. Equal messages therefore get equal hashes. The models
            // hash is always included, even when the list is empty.
            int hash = 1;
            if (TurnId.Length != 0) hash ^= TurnId.GetHashCode();
            if (AgentId.Length != 0) hash ^= AgentId.GetHashCode();
            if (AgentName.Length != 0) hash ^= AgentName.GetHashCode();
            if (TeamId.Length != 0) hash ^= TeamId.GetHashCode();
            if (TeamName.Length != 0) hash ^= TeamName.GetHashCode();
            if (RunId.Length != 0) hash ^= RunId.GetHashCode();
            if (RootRunId.Length != 0) hash ^= RootRunId.GetHashCode();
            if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
            if (Ok != false) hash ^= Ok.GetHashCode();
            if (at_ != null) hash ^= At.GetHashCode();
            hash ^= models_.GetHashCode();
            if (DurationMs != 0L) hash ^= DurationMs.GetHashCode();
            if (ApiDurationMs != 0L) hash ^= ApiDurationMs.GetHashCode();
            if (ModelTurns != 0) hash ^= ModelTurns.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Produces the JSON diagnostic form, which the DebuggerDisplay attribute on the class
            // also uses.
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(Google.Protobuf.CodedOutputStream output)
        {
            // WriteRawMessage calls back into InternalWriteTo through IBufferMessage, so that
            // method holds the actual encoding.
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
        {
            // Fields are written in field-number order, each as its tag followed by its value. Tag
            // 10 is (1 << 3) | 2: field 1, length-delimited string.
            if (TurnId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(TurnId);
            }
            if (AgentId.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(AgentId);
            }
            if (AgentName.Length != 0)
            {
                output.WriteRawTag(26);
                output.WriteString(AgentName);
            }
            if (TeamId.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(TeamId);
            }
            if (TeamName.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(TeamName);
            }
            if (RunId.Length != 0)
            {
                output.WriteRawTag(50);
                output.WriteString(RunId);
            }
            if (RootRunId.Length != 0)
            {
                output.WriteRawTag(58);
                output.WriteString(RootRunId);
            }
            if (TaskId.Length != 0)
            {
                output.WriteRawTag(66);
                output.WriteString(TaskId);
            }
            if (Ok != false)
            {
                // Tag 72 is (9 << 3) | 0: field 9 as a varint. Because of the guard above, only
                // true reaches this point.
                output.WriteRawTag(72);
                output.WriteBool(Ok);
            }
            if (at_ != null)
            {
                // Tag 82 is (10 << 3) | 2. WriteMessage writes the timestamp's length before its
                // bytes.
                output.WriteRawTag(82);
                output.WriteMessage(At);
            }
            // Writes one tag-90 record per element; an empty list adds nothing.
            models_.WriteTo(ref output, _repeated_models_codec);
            if (DurationMs != 0L)
            {
                // Tag 96 is (12 << 3) | 0; tag 104 below is field 13 and tag 112 is field 14, both
                // varints.
                output.WriteRawTag(96);
                output.WriteInt64(DurationMs);
            }
            if (ApiDurationMs != 0L)
            {
                output.WriteRawTag(104);
                output.WriteInt64(ApiDurationMs);
            }
            if (ModelTurns != 0)
            {
                output.WriteRawTag(112);
                output.WriteInt32(ModelTurns);
            }
            if (_unknownFields != null)
            {
                // Unknown fields are appended after the known ones. Their bytes survive a round
                // trip, but their position relative to the known fields can differ from the input.
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Has to mirror InternalWriteTo branch for branch, or buffers sized from it will not
            // fit the output. The leading 1 in each term is the tag byte: every tag here is below
            // 128, so it fits in one varint byte. For example, TurnId "abc" adds 1 + (1 length
            // byte + 3 UTF-8 bytes) = 5.
            int size = 0;
            if (TurnId.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(TurnId);
            }
            if (AgentId.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(AgentId);
            }
            if (AgentName.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(AgentName);
            }
            if (TeamId.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(TeamId);
            }
            if (TeamName.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(TeamName);
            }
            if (RunId.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(RunId);
            }
            if (RootRunId.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(RootRunId);
            }
            if (TaskId.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(TaskId);
            }
            if (Ok != false)
            {
                // Tag byte plus one byte for the encoded true.
                size += 1 + 1;
            }
            if (at_ != null)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeMessageSize(At);
            }
            // Counts each element's tag, length prefix and body, matching the codec used in
            // WriteTo.
            size += models_.CalculateSize(_repeated_models_codec);
            if (DurationMs != 0L)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt64Size(DurationMs);
            }
            if (ApiDurationMs != 0L)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt64Size(ApiDurationMs);
            }
            if (ModelTurns != 0)
            {
                // Example: ModelTurns 300 needs a two-byte varint, so this adds 1 + 2 = 3;
                // ModelTurns -1 adds 1 + 10 = 11.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(ModelTurns);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(UsagePush other)
        {
            // Merging from null leaves this message unchanged.
            if (other == null)
            {
                return;
            }
            // Only non-default values from other overwrite this message. An empty TurnId in other
            // keeps the current one, and Ok false in other cannot reset a true here.
            if (other.TurnId.Length != 0)
            {
                TurnId = other.TurnId;
            }
            if (other.AgentId.Length != 0)
            {
                AgentId = other.AgentId;
            }
            if (other.AgentName.Length != 0)
            {
                AgentName = other.AgentName;
            }
            if (other.TeamId.Length != 0)
            {
                TeamId = other.TeamId;
            }
            if (other.TeamName.Length != 0)
            {
                TeamName = other.TeamName;
            }
            if (other.RunId.Length != 0)
            {
                RunId = other.RunId;
            }
            if (other.RootRunId.Length != 0)
            {
                RootRunId = other.RootRunId;
            }
            if (other.TaskId.Length != 0)
            {
                TaskId = other.TaskId;
            }
            if (other.Ok != false)
            {
                Ok = other.Ok;
            }
            if (other.at_ != null)
            {
                // An existing timestamp is merged into field by field rather than replaced. A
                // fresh one is created when absent, so this message does not hold other's
                // instance.
                if (at_ == null)
                {
                    At = new Google.Protobuf.WellKnownTypes.Timestamp();
                }
                At.MergeFrom(other.At);
            }
            // Models are appended, not replaced, so merging the same source twice leaves duplicate
            // entries.
            models_.Add(other.models_);
            if (other.DurationMs != 0L)
            {
                DurationMs = other.DurationMs;
            }
            if (other.ApiDurationMs != 0L)
            {
                ApiDurationMs = other.ApiDurationMs;
            }
            if (other.ModelTurns != 0)
            {
                ModelTurns = other.ModelTurns;
            }
            // Combines other's unknown fields with this message's own; either side may be null.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Google.Protobuf.CodedInputStream input)
        {
            // ReadRawMessage drives InternalMergeFrom. Reading into a message that already has
            // data merges into it instead of resetting it.
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input or of the current length limit, which ends
            // the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    // Group tags are not valid for Proto3.
                    return;
                }
                // Each case is an exact tag, so both the field number and the wire type must
                // match. Field 1 sent as a varint (tag 8) falls to default and lands in the
                // unknown fields.
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        {
                            // If a string field appears more than once, the last value read wins.
                            TurnId = input.ReadString();
                            break;
                        }
                    case 18:
                        {
                            AgentId = input.ReadString();
                            break;
                        }
                    case 26:
                        {
                            AgentName = input.ReadString();
                            break;
                        }
                    case 34:
                        {
                            TeamId = input.ReadString();
                            break;
                        }
                    case 42:
                        {
                            TeamName = input.ReadString();
                            break;
                        }
                    case 50:
                        {
                            RunId = input.ReadString();
                            break;
                        }
                    case 58:
                        {
                            RootRunId = input.ReadString();
                            break;
                        }
                    case 66:
                        {
                            TaskId = input.ReadString();
                            break;
                        }
                    case 72:
                        {
                            Ok = input.ReadBool();
                            break;
                        }
                    case 82:
                        {
                            // A repeated field-10 record is merged into the same Timestamp instead
                            // of replacing it, in line with MergeFrom(UsagePush).
                            if (at_ == null)
                            {
                                At = new Google.Protobuf.WellKnownTypes.Timestamp();
                            }
                            input.ReadMessage(At);
                            break;
                        }
                    case 90:
                        {
                            // Each tag-90 record appends one parsed ModelUsage to the list;
                            // records of this field need not be adjacent.
                            models_.AddEntriesFrom(ref input, _repeated_models_codec);
                            break;
                        }
                    case 96:
                        {
                            DurationMs = input.ReadInt64();
                            break;
                        }
                    case 104:
                        {
                            ApiDurationMs = input.ReadInt64();
                            break;
                        }
                    case 112:
                        {
                            // The varint is read as a 32-bit value; a value written with
                            // ComputeInt32Size's sign extension, such as -1, reads back unchanged.
                            ModelTurns = input.ReadInt32();
                            break;
                        }
                }
            }
        }
    }
}
