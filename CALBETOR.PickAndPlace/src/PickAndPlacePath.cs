/*
 * Holds one pick-and-place path as a protobuf message: a name, an id, creation and modification
 * timestamps, an ordered list of waypoints and a list of unsigned torque limits. Parser creates
 * empty instances that MergeFrom(CodedInputStream) fills from wire data. WriteTo and CalculateSize
 * emit and measure the same fields in field-number order, skipping empty strings and absent
 * timestamps. Clone deep-copies through the copy constructor, and Equals compares every field,
 * including unknown fields kept from parsing. A field's tag is its field number times eight plus
 * its wire type, so Name (field 1, length-delimited) is written with tag 10.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace CALBETOR.PickAndPlace {

    public sealed class PickAndPlacePath : pb::IMessage<PickAndPlacePath>
    , scg::IEquatable<PickAndPlacePath>
    {
        /// <summary>
        /// The factory gives the parser a fresh empty message for each parse, so parsed instances
        /// never share field state.
        /// </summary>
        private static readonly pb::MessageParser<PickAndPlacePath> __parser = new pb::MessageParser<PickAndPlacePath>(() => new PickAndPlacePath());
        /// <summary>
        /// Stays null until parsing meets a tag this class does not handle. Such fields are kept
        /// here and written back by WriteTo, so a parse-and-write round trip preserves them.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        public const int NameFieldNumber = 1;
        /// <summary>
        /// Starts empty rather than null. Because the setter rejects null, the Name.Length checks
        /// elsewhere can rely on a non-null string.
        /// </summary>
        private string name_ = "";

        public const int CreatedAtFieldNumber = 2;
        /// <summary>
        /// Null means the timestamp is absent: it is then not written, not counted in size and not
        /// hashed.
        /// </summary>
        private global::Google.Protobuf.WellKnownTypes.Timestamp createdAt_;

        public const int ModifiedAtFieldNumber = 3;
        private global::Google.Protobuf.WellKnownTypes.Timestamp modifiedAt_;

        public const int WayPointsFieldNumber = 4;

        /// <summary>
        /// Tag 34 is field 4 with wire type 2 (4*8+2), so each waypoint is written as its own
        /// length-delimited entry.
        /// </summary>
        private static readonly pb::FieldCodec<global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint> _repeated_wayPoints_codec
            = pb::FieldCodec.ForMessage(34, global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint.Parser);
        private readonly pbc::RepeatedField<global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint> wayPoints_ = new pbc::RepeatedField<global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint>();

        public const int IdFieldNumber = 5;

        private string id_ = "";

        public const int TorqueLimitsFieldNumber = 6;

        /// <summary>
        /// Tag 50 is field 6 with wire type 2 (6*8+2), so this codec writes all limits packed into
        /// one length-delimited block.
        /// </summary>
        private static readonly pb::FieldCodec<uint> _repeated_torqueLimits_codec
            = pb::FieldCodec.ForUInt32(50);
        private readonly pbc::RepeatedField<uint> torqueLimits_ = new pbc::RepeatedField<uint>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PickAndPlacePath() {
        }

        /// <summary>
        /// Timestamps and both lists are cloned and strings are immutable, so changing the copy's
        /// waypoints or limits leaves the source untouched.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PickAndPlacePath(PickAndPlacePath other) : this() {
          name_ = other.name_;
          createdAt_ = other.createdAt_ != null ? other.createdAt_.Clone() : null;
          modifiedAt_ = other.modifiedAt_ != null ? other.modifiedAt_.Clone() : null;
          wayPoints_ = other.wayPoints_.Clone();
          id_ = other.id_;
          torqueLimits_ = other.torqueLimits_.Clone();
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static pb::MessageParser<PickAndPlacePath> Parser { get { return __parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public static pbr::MessageDescriptor Descriptor {
          // Index 10 must match this message's position among the message types of
          // PickAndPlaceReflection's file descriptor.
          get { return global::CALBETOR.PickAndPlace.PickAndPlaceReflection.Descriptor.MessageTypes[10]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
          get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public PickAndPlacePath Clone() {
          return new PickAndPlacePath(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string Name {
          get { return name_; }
          set {
            // CheckNotNull throws ArgumentNullException for null, so clear the name with an empty
            // string instead.
            name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Google.Protobuf.WellKnownTypes.Timestamp CreatedAt {
          get { return createdAt_; }
          set {
            // There is no null check here: assigning null removes the timestamp from the message.
            createdAt_ = value;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Google.Protobuf.WellKnownTypes.Timestamp ModifiedAt {
          get { return modifiedAt_; }
          set {
            modifiedAt_ = value;
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public pbc::RepeatedField<global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint> WayPoints {
          // Only a getter is exposed, so callers add, remove or clear waypoints on the list
          // itself.
          get { return wayPoints_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public string Id {
          get { return id_; }
          set {
            // Same null rule as Name; an empty Id is the unset value and is left off the wire.
            id_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public pbc::RepeatedField<uint> TorqueLimits {
          get { return torqueLimits_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override bool Equals(object other) {
          return Equals(other as PickAndPlacePath);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public bool Equals(PickAndPlacePath other) {
          // Null is never equal, and the same reference is equal without comparing any fields.
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          if (Name != other.Name) return false;
          // object.Equals treats two null timestamps as equal and a single null as unequal, and
          // only otherwise calls Timestamp.Equals.
          if (!object.Equals(CreatedAt, other.CreatedAt)) return false;
          if (!object.Equals(ModifiedAt, other.ModifiedAt)) return false;
          // RepeatedField equality compares elements in order, so the same waypoints in a
          // different order make two paths unequal.
          if(!wayPoints_.Equals(other.wayPoints_)) return false;
          if (Id != other.Id) return false;
          if(!torqueLimits_.Equals(other.torqueLimits_)) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override int GetHashCode() {
          // Starts at 1 and XORs in each field that WriteTo would emit. Both lists contribute even
          // when they are empty.
          int hash = 1;
          if (Name.Length != 0) hash ^= Name.GetHashCode();
          if (createdAt_ != null) hash ^= CreatedAt.GetHashCode();
          if (modifiedAt_ != null) hash ^= ModifiedAt.GetHashCode();
          hash ^= wayPoints_.GetHashCode();
          if (Id.Length != 0) hash ^= Id.GetHashCode();
          hash ^= torqueLimits_.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void WriteTo(pb::CodedOutputStream output) {
          // Empty strings are the proto3 default and are left off the wire; a reader then gets an
          // empty Name, which is the same value.
          if (Name.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(Name);
          }
          if (createdAt_ != null) {
            output.WriteRawTag(18);
            output.WriteMessage(CreatedAt);
          }
          if (modifiedAt_ != null) {
            output.WriteRawTag(26);
            output.WriteMessage(ModifiedAt);
          }
          // Writes each waypoint with tag 34; an empty list writes nothing.
          wayPoints_.WriteTo(output, _repeated_wayPoints_codec);
          if (Id.Length != 0) {
            output.WriteRawTag(42);
            output.WriteString(Id);
          }
          // With the packed codec, limits {5, 300} become tag 50, a length of 3, then the varints
          // 05 and AC 02.
          torqueLimits_.WriteTo(output, _repeated_torqueLimits_codec);
          if (_unknownFields != null) {
            _unknownFields.WriteTo(output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public int CalculateSize() {
          int size = 0;
          if (Name.Length != 0) {
            // Adds one byte for the tag plus ComputeStringSize, which counts the length prefix and
            // the UTF-8 bytes: a Name of "ab" adds 1 + 1 + 2 = 4.
            size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
          }
          if (createdAt_ != null) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(CreatedAt);
          }
          if (modifiedAt_ != null) {
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(ModifiedAt);
          }
          // The repeated field's own CalculateSize already includes its tags, so no extra 1 is
          // added here.
          size += wayPoints_.CalculateSize(_repeated_wayPoints_codec);
          if (Id.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
          }
          size += torqueLimits_.CalculateSize(_repeated_torqueLimits_codec);
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(PickAndPlacePath other) {
          // Merging a null message changes nothing.
          if (other == null) {
            return;
          }
          // A string is overwritten only when the other value is non-empty, so a merge can never
          // clear Name or Id.
          if (other.Name.Length != 0) {
            Name = other.Name;
          }
          if (other.createdAt_ != null) {
            // Creates a missing timestamp first so the other message's values merge into this
            // message's own instance instead of sharing the other's object.
            if (createdAt_ == null) {
              CreatedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            CreatedAt.MergeFrom(other.CreatedAt);
          }
          if (other.modifiedAt_ != null) {
            if (modifiedAt_ == null) {
              ModifiedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            ModifiedAt.MergeFrom(other.ModifiedAt);
          }
          // Repeated fields append: merging paths with 2 and 3 waypoints leaves 5 here, this
          // path's first.
          wayPoints_.Add(other.wayPoints_);
          if (other.Id.Length != 0) {
            Id = other.Id;
          }
          torqueLimits_.Add(other.torqueLimits_);
          // Unknown fields from both messages are combined rather than replaced.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void MergeFrom(pb::CodedInputStream input) {
          uint tag;
          // ReadTag returns 0 at the end of the input, which ends the loop.
          while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
              default:
                // Tags not listed below, such as field numbers above 6, are kept rather than
                // dropped.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
                break;
              case 10: {
                // If Name appears more than once in the input, the last value read wins.
                Name = input.ReadString();
                break;
              }
              case 18: {
                // Repeated occurrences of field 2 merge into the same Timestamp instead of
                // replacing it.
                if (createdAt_ == null) {
                  CreatedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
                }
                input.ReadMessage(CreatedAt);
                break;
              }
              case 26: {
                if (modifiedAt_ == null) {
                  ModifiedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
                }
                input.ReadMessage(ModifiedAt);
                break;
              }
              case 34: {
                // Each occurrence of tag 34 adds one waypoint to the end of the list, keeping wire
                // order.
                wayPoints_.AddEntriesFrom(input, _repeated_wayPoints_codec);
                break;
              }
              case 42: {
                Id = input.ReadString();
                break;
              }
              // Tag 48 is the unpacked varint form (6*8+0) and 50 the packed form. AddEntriesFrom
              // reads both, so limits encoded either way end up in the list.
              case 50:
              case 48: {
                torqueLimits_.AddEntriesFrom(input, _repeated_torqueLimits_codec);
                break;
              }
            }
          }
        }
    }
}
#endregion
