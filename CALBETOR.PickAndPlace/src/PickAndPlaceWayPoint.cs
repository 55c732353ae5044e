/*
 * Holds one pick-and-place waypoint as a protobuf message with twenty-two fields: a name, a
 * sequence index, two Timestamps, an action enum, gripper and tool motion doubles, six doubles
 * ToolX through ToolW, a tool-speed enum, a path id and five optional strings. WriteTo and
 * CalculateSize walk the fields in the same order under the same conditions, skipping any field at
 * its default, so the byte count one reports must match what the other writes.
 * MergeFrom(CodedInputStream) reads those tags back, and any tag it does not recognise is kept in
 * _unknownFields and written out again after the known fields. The five optional strings go
 * through wrapper codecs, so null means absent while an empty string is a present value. Copying,
 * equality and hashing each cover every field plus the unknown-field set.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using pbwkt = global::Google.Protobuf.WellKnownTypes;
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

namespace CALBETOR.PickAndPlace {

  /// <summary>
  /// How to construct a tool waypoint for a pick and place
  /// </summary>
  public sealed class PickAndPlaceWayPoint : pb::IMessage<PickAndPlaceWayPoint> {
      /// <summary>
      /// Null until an unrecognised tag is read or a non-null set is cloned or merged in; WriteTo
      /// appends its contents after all known fields, so such data survives a read-write round
      /// trip.
      /// </summary>
      private pb::UnknownFieldSet _unknownFields;
      /// <summary>
      /// Each field number becomes a wire tag as number times 8 plus the wire type; Name is field 1
      /// with length-delimited type 2, giving the tag 10 used in WriteTo and in the read switch.
      /// </summary>
      public const int NameFieldNumber = 1;

      /// <summary>
      /// The parser starts from this empty instance and fills it by merging from the input.
      /// </summary>
      private static readonly pb::MessageParser<PickAndPlaceWayPoint> _parser = new pb::MessageParser<PickAndPlaceWayPoint>(() => new PickAndPlaceWayPoint());
      /// <summary>
      /// Wrapper codec for field 18 with length-delimited type, so its tag is 18×8+2 = 146; the
      /// string is written as a nested message, and null is kept to mean the field is absent.
      /// </summary>
      private static readonly pb::FieldCodec<string> _single_microplateStationName_codec =
              pb::FieldCodec.ForClassWrapper<string>(146);
      /// <summary>
      /// The remaining wrapper codecs follow the same rule: fields 19, 20, 21 and 22 give tags 154,
      /// 162, 170 and 178.
      /// </summary>
      private static readonly pb::FieldCodec<string> _single_microplateStationGroupName_codec =
              pb::FieldCodec.ForClassWrapper<string>(154);
      private static readonly pb::FieldCodec<string> _single_microplateIdentifier_codec =
              pb::FieldCodec.ForClassWrapper<string>(162);
      private static readonly pb::FieldCodec<string> _single_imagerName_codec =
              pb::FieldCodec.ForClassWrapper<string>(170);
      private static readonly pb::FieldCodec<string> _single_toolArmOrientation_codec =
              pb::FieldCodec.ForClassWrapper<string>(178);
      /// <summary>
      /// Starts empty rather than null, and the Name setter rejects null, so Name.Length can be
      /// read in WriteTo, CalculateSize and GetHashCode without a null check.
      /// </summary>
      private string name_ = "";
      public const int SequenceIndexFieldNumber = 2;

          private uint sequenceIndex_;
      public const int CreatedAtFieldNumber = 3;

          /// <summary>
          /// Null means no timestamp; it is written only when non-null and is created on demand
          /// when read or merged.
          /// </summary>
          private pbwkt::Timestamp createdAt_;
      public const int ModifiedAtFieldNumber = 4;

          private pbwkt::Timestamp modifiedAt_;
      public const int ActionFieldNumber = 5;

          private global::CALBETOR.PickAndPlace.PickAndPlaceAction action_;
      public const int GripperVelocityFieldNumber = 6;

          private double gripperVelocity_;
      public const int GripperPositionFieldNumber = 7;

          private double gripperPosition_;
      public const int ToolVelocityFieldNumber = 8;

          private double toolVelocity_;
      public const int ToolAccelerationFieldNumber = 9;

          private double toolAcceleration_;
      public const int ToolXFieldNumber = 10;

          private double toolX_;
      public const int ToolYFieldNumber = 11;

          private double toolY_;
      public const int ToolZFieldNumber = 12;

          private double toolZ_;
      public const int ToolUFieldNumber = 13;

          private double toolU_;
      public const int ToolVFieldNumber = 14;

          private double toolV_;
      public const int ToolWFieldNumber = 15;

          private double toolW_;
      public const int ToolSpeedFieldNumber = 16;

          private global::CALBETOR.PickAndPlace.PickAndPlaceToolSpeed toolSpeed_;
      public const int PathToFollowIdFieldNumber = 17;

          /// <summary>
          /// Same rule as name_: empty by default and its setter rejects null.
          /// </summary>
          private string pathToFollowId_ = "";
      public const int MicroplateStationNameFieldNumber = 18;

          /// <summary>
          /// Unlike name_ and pathToFollowId_, the five wrapper string fields start null and may be
          /// set back to null; null and "" are distinct states, and "" is still written to the
          /// wire.
          /// </summary>
          private string microplateStationName_;
      public const int MicroplateStationGroupNameFieldNumber = 19;

          private string microplateStationGroupName_;
      public const int MicroplateIdentifierFieldNumber = 20;

          private string microplateIdentifier_;
      public const int ImagerNameFieldNumber = 21;

          private string imagerName_;
      public const int ToolArmOrientationFieldNumber = 22;

          private string toolArmOrientation_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public static pb::MessageParser<PickAndPlaceWayPoint> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public static pbr::MessageDescriptor Descriptor {
        // Index 11 in the message list of the PickAndPlaceReflection file descriptor; it has to
        // point at this message, because reflection-based code such as the JsonFormatter in
        // ToString reads the field layout from it.
        get { return global::CALBETOR.PickAndPlace.PickAndPlaceReflection.Descriptor.MessageTypes[11]; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
      }

      /// <summary>
      /// Leaves every field at its default: Name and PathToFollowId empty, the Timestamps and the
      /// five wrapper strings null, numbers and enums 0.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public PickAndPlaceWayPoint() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public PickAndPlaceWayPoint(PickAndPlaceWayPoint other) : this() {
        name_ = other.name_;
        sequenceIndex_ = other.sequenceIndex_;
        createdAt_ = other.createdAt_ != null ? other.createdAt_.Clone() : null;
        modifiedAt_ = other.modifiedAt_ != null ? other.modifiedAt_.Clone() : null;
        action_ = other.action_;
        gripperVelocity_ = other.gripperVelocity_;
        gripperPosition_ = other.gripperPosition_;
        toolVelocity_ = other.toolVelocity_;
        toolAcceleration_ = other.toolAcceleration_;
        toolX_ = other.toolX_;
        toolY_ = other.toolY_;
        toolZ_ = other.toolZ_;
        toolU_ = other.toolU_;
        toolV_ = other.toolV_;
        toolW_ = other.toolW_;
        toolSpeed_ = other.toolSpeed_;
        pathToFollowId_ = other.pathToFollowId_;
        MicroplateStationName = other.MicroplateStationName;
        MicroplateStationGroupName = other.MicroplateStationGroupName;
        MicroplateIdentifier = other.MicroplateIdentifier;
        ImagerName = other.ImagerName;
        ToolArmOrientation = other.ToolArmOrientation;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public PickAndPlaceWayPoint Clone() {
        // A full copy made through the copy constructor, so Equals(clone) is true until either
        // side changes.
        return new PickAndPlaceWayPoint(this);
      }

      /// <summary>
      /// A human readable name for the waypoint.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string Name {
        get { return name_; }
        set {
          // CheckNotNull throws ArgumentNullException on null; "" is accepted and counts as the
          // default, so it is not written.
          name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public uint SequenceIndex {
        get { return sequenceIndex_; }
        set {
          sequenceIndex_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public pbwkt::Timestamp CreatedAt {
        get { return createdAt_; }
        // Stores the given reference without copying, and MergeFrom later merges into that same
        // instance in place; null clears the field.
        set {
          createdAt_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public pbwkt::Timestamp ModifiedAt {
        get { return modifiedAt_; }
        set {
          modifiedAt_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public global::CALBETOR.PickAndPlace.PickAndPlaceAction Action {
        get { return action_; }
        set {
          // Any int cast to the enum is accepted, including values the enum does not declare; 0 is
          // the default and is not written.
          action_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double GripperVelocity {
        get { return gripperVelocity_; }
        set {
          gripperVelocity_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double GripperPosition {
        get { return gripperPosition_; }
        set {
          gripperPosition_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolVelocity {
        get { return toolVelocity_; }
        set {
          toolVelocity_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolAcceleration {
        get { return toolAcceleration_; }
        set {
          toolAcceleration_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolX {
        get { return toolX_; }
        set {
          toolX_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolY {
        get { return toolY_; }
        set {
          toolY_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolZ {
        get { return toolZ_; }
        set {
          toolZ_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolU {
        get { return toolU_; }
        set {
          toolU_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolV {
        get { return toolV_; }
        set {
          toolV_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public double ToolW {
        get { return toolW_; }
        set {
          toolW_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public global::CALBETOR.PickAndPlace.PickAndPlaceToolSpeed ToolSpeed {
        get { return toolSpeed_; }
        set {
          toolSpeed_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string PathToFollowId {
        get { return pathToFollowId_; }
        set {
          // Same rule as Name: null throws, "" is the default and is not written.
          pathToFollowId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string MicroplateStationName {
        get { return microplateStationName_; }
        set {
          // Null clears the field; "" is kept as a present, empty value and is written.
          microplateStationName_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string MicroplateStationGroupName {
        get { return microplateStationGroupName_; }
        set {
          microplateStationGroupName_ = value;
        }
      }

      /// <summary>
      /// Custom string entry to identify the device that the microplate currently
      /// sits in.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string MicroplateIdentifier {
        get { return microplateIdentifier_; }
        set {
          microplateIdentifier_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string ImagerName {
        get { return imagerName_; }
        set {
          imagerName_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public string ToolArmOrientation {
        get { return toolArmOrientation_; }
        set {
          toolArmOrientation_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public override bool Equals(object other) {
        // The as cast yields null for an argument of any other type, which the typed overload
        // answers with false.
        return Equals(other as PickAndPlaceWayPoint);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public bool Equals(PickAndPlaceWayPoint other) {
        if (ReferenceEquals(other, null)) {
          return false;
        }
        if (ReferenceEquals(other, this)) {
          return true;
        }
        // Fields are compared in declaration order and the first mismatch returns false.
        if (Name != other.Name) return false;
        if (SequenceIndex != other.SequenceIndex) return false;
        // object.Equals treats two null timestamps as equal and a single null as different, and
        // otherwise uses Timestamp's own field-wise Equals.
        if (!object.Equals(CreatedAt, other.CreatedAt)) return false;
        if (!object.Equals(ModifiedAt, other.ModifiedAt)) return false;
        if (Action != other.Action) return false;
        // Doubles are compared by bit pattern rather than by ==, so a NaN equals a NaN with the
        // same bits, while 0.0 and -0.0 differ.
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(GripperVelocity, other.GripperVelocity)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(GripperPosition, other.GripperPosition)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolVelocity, other.ToolVelocity)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolAcceleration, other.ToolAcceleration)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolX, other.ToolX)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolY, other.ToolY)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolZ, other.ToolZ)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolU, other.ToolU)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolV, other.ToolV)) return false;
        if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToolW, other.ToolW)) return false;
        if (ToolSpeed != other.ToolSpeed) return false;
        if (PathToFollowId != other.PathToFollowId) return false;
        // String != compares by value and tells null apart from "", so an absent wrapper field is
        // not equal to one set to empty.
        if (MicroplateStationName != other.MicroplateStationName) return false;
        if (MicroplateStationGroupName != other.MicroplateStationGroupName) return false;
        if (MicroplateIdentifier != other.MicroplateIdentifier) return false;
        if (ImagerName != other.ImagerName) return false;
        if (ToolArmOrientation != other.ToolArmOrientation) return false;
        // Static object.Equals on the two unknown-field sets; two null sets count as equal.
        return Equals(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public override int GetHashCode() {
        // Starts at 1 and XORs in the hash of each field not at its default; a field left at
        // default adds nothing, so a default instance hashes to 1, and with only SequenceIndex = 5
        // set the result is 1 ^ 5 = 4.
        int hash = 1;
        if (Name.Length != 0) hash ^= Name.GetHashCode();
        if (SequenceIndex != 0) hash ^= SequenceIndex.GetHashCode();
        if (createdAt_ != null) hash ^= CreatedAt.GetHashCode();
        if (modifiedAt_ != null) hash ^= ModifiedAt.GetHashCode();
        if (Action != 0) hash ^= Action.GetHashCode();
        // Uses the bitwise hash so that doubles equal under the bitwise Equals above also hash the
        // same.
        if (GripperVelocity != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(GripperVelocity);
        if (GripperPosition != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(GripperPosition);
        if (ToolVelocity != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolVelocity);
        if (ToolAcceleration != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolAcceleration);
        if (ToolX != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolX);
        if (ToolY != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolY);
        if (ToolZ != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolZ);
        if (ToolU != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolU);
        if (ToolV != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolV);
        if (ToolW != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToolW);
        if (ToolSpeed != 0) hash ^= ToolSpeed.GetHashCode();
        if (PathToFollowId.Length != 0) hash ^= PathToFollowId.GetHashCode();
        // Tests the backing field for null, so a wrapper field holding "" still changes the hash.
        if (microplateStationName_ != null) hash ^= MicroplateStationName.GetHashCode();
        if (microplateStationGroupName_ != null) hash ^= MicroplateStationGroupName.GetHashCode();
        if (microplateIdentifier_ != null) hash ^= MicroplateIdentifier.GetHashCode();
        if (imagerName_ != null) hash ^= ImagerName.GetHashCode();
        if (toolArmOrientation_ != null) hash ^= ToolArmOrientation.GetHashCode();
        if (_unknownFields != null) {
          hash ^= _unknownFields.GetHashCode();
        }
        return hash;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public override string ToString() {
        // Renders the message as JSON text through the descriptor, for logs and debugging.
        return pb::JsonFormatter.ToDiagnosticString(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public void WriteTo(pb::CodedOutputStream output) {
        // Fields go out in field-number order and only when not at default; zero numbers, empty
        // Name and PathToFollowId, and null Timestamps or wrapper strings add no bytes.
        if (Name.Length != 0) {
          // Tag 10 is field 1 with wire type 2: 1×8+2.
          output.WriteRawTag(10);
          output.WriteString(Name);
        }
        if (SequenceIndex != 0) {
          // Tag 16 is field 2 with varint wire type 0.
          output.WriteRawTag(16);
          output.WriteUInt32(SequenceIndex);
        }
        if (createdAt_ != null) {
          // Tags 26 and 34 are fields 3 and 4, written as length-prefixed nested messages.
          output.WriteRawTag(26);
          output.WriteMessage(CreatedAt);
        }
        if (modifiedAt_ != null) {
          output.WriteRawTag(34);
          output.WriteMessage(ModifiedAt);
        }
        if (Action != 0) {
          // Tag 40 is field 5 as a varint; the enum goes out as its int value.
          output.WriteRawTag(40);
          output.WriteEnum((int) Action);
        }
        if (GripperVelocity != 0D) {
          // Tag 49 is 6×8+1, wire type 1 for a fixed 64-bit value; the doubles up to field 15
          // follow the same pattern, so their tags step by 8 from 49 to 121.
          output.WriteRawTag(49);
          output.WriteDouble(GripperVelocity);
        }
        if (GripperPosition != 0D) {
          output.WriteRawTag(57);
          output.WriteDouble(GripperPosition);
        }
        if (ToolVelocity != 0D) {
          output.WriteRawTag(65);
          output.WriteDouble(ToolVelocity);
        }
        if (ToolAcceleration != 0D) {
          output.WriteRawTag(73);
          output.WriteDouble(ToolAcceleration);
        }
        if (ToolX != 0D) {
          output.WriteRawTag(81);
          output.WriteDouble(ToolX);
        }
        if (ToolY != 0D) {
          output.WriteRawTag(89);
          output.WriteDouble(ToolY);
        }
        if (ToolZ != 0D) {
          output.WriteRawTag(97);
          output.WriteDouble(ToolZ);
        }
        if (ToolU != 0D) {
          output.WriteRawTag(105);
          output.WriteDouble(ToolU);
        }
        if (ToolV != 0D) {
          output.WriteRawTag(113);
          output.WriteDouble(ToolV);
        }
        if (ToolW != 0D) {
          output.WriteRawTag(121);
          output.WriteDouble(ToolW);
        }
        if (ToolSpeed != 0) {
          // Field 16 is the first whose tag does not fit in one byte: 16×8+0 = 128, which as a
          // varint is the two bytes 128, 1; field 17 likewise gives 17×8+2 = 138, written as 138,
          // 1.
          output.WriteRawTag(128, 1);
          output.WriteEnum((int) ToolSpeed);
        }
        if (PathToFollowId.Length != 0) {
          output.WriteRawTag(138, 1);
          output.WriteString(PathToFollowId);
        }
        if (microplateStationName_ != null) {
          // The codec writes tag 146 and then the string wrapped as a nested message; it is
          // skipped only when null, so "" is still emitted.
          _single_microplateStationName_codec.WriteTagAndValue(output, MicroplateStationName);
        }
        if (microplateStationGroupName_ != null) {
          _single_microplateStationGroupName_codec.WriteTagAndValue(output, MicroplateStationGroupName);
        }
        if (microplateIdentifier_ != null) {
          _single_microplateIdentifier_codec.WriteTagAndValue(output, MicroplateIdentifier);
        }
        if (imagerName_ != null) {
          _single_imagerName_codec.WriteTagAndValue(output, ImagerName);
        }
        if (toolArmOrientation_ != null) {
          _single_toolArmOrientation_codec.WriteTagAndValue(output, ToolArmOrientation);
        }
        if (_unknownFields != null) {
          // Unknown fields go last, after every known field.
          _unknownFields.WriteTo(output);
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public int CalculateSize() {
        // Has to count exactly the bytes WriteTo emits, field by field under the same conditions;
        // when this message is nested in another, the length prefix written in front of it comes
        // from this value.
        int size = 0;
        if (Name.Length != 0) {
          // One byte for the tag, and ComputeStringSize adds the length varint plus the UTF-8
          // bytes; for Name "Home" that is 1 + (1 + 4) = 6.
          size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
        }
        if (SequenceIndex != 0) {
          size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SequenceIndex);
        }
        if (createdAt_ != null) {
          size += 1 + pb::CodedOutputStream.ComputeMessageSize(CreatedAt);
        }
        if (modifiedAt_ != null) {
          size += 1 + pb::CodedOutputStream.ComputeMessageSize(ModifiedAt);
        }
        if (Action != 0) {
          size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Action);
        }
        if (GripperVelocity != 0D) {
          // A fixed 64-bit double always takes 8 bytes after its 1-byte tag, whatever its value.
          size += 1 + 8;
        }
        if (GripperPosition != 0D) {
          size += 1 + 8;
        }
        if (ToolVelocity != 0D) {
          size += 1 + 8;
        }
        if (ToolAcceleration != 0D) {
          size += 1 + 8;
        }
        if (ToolX != 0D) {
          size += 1 + 8;
        }
        if (ToolY != 0D) {
          size += 1 + 8;
        }
        if (ToolZ != 0D) {
          size += 1 + 8;
        }
        if (ToolU != 0D) {
          size += 1 + 8;
        }
        if (ToolV != 0D) {
          size += 1 + 8;
        }
        if (ToolW != 0D) {
          size += 1 + 8;
        }
        if (ToolSpeed != 0) {
          // The tags for fields 16 and 17 take 2 bytes each, as in WriteTo.
          size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) ToolSpeed);
        }
        if (PathToFollowId.Length != 0) {
          size += 2 + pb::CodedOutputStream.ComputeStringSize(PathToFollowId);
        }
        if (microplateStationName_ != null) {
          // CalculateSizeWithTag already includes the tag byte, so no extra 1 is added here.
          size += _single_microplateStationName_codec.CalculateSizeWithTag(MicroplateStationName);
        }
        if (microplateStationGroupName_ != null) {
          size += _single_microplateStationGroupName_codec.CalculateSizeWithTag(MicroplateStationGroupName);
        }
        if (microplateIdentifier_ != null) {
          size += _single_microplateIdentifier_codec.CalculateSizeWithTag(MicroplateIdentifier);
        }
        if (imagerName_ != null) {
          size += _single_imagerName_codec.CalculateSizeWithTag(ImagerName);
        }
        if (toolArmOrientation_ != null) {
          size += _single_toolArmOrientation_codec.CalculateSizeWithTag(ToolArmOrientation);
        }
        if (_unknownFields != null) {
          size += _unknownFields.CalculateSize();
        }
        return size;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public void MergeFrom(PickAndPlaceWayPoint other) {
        // Merging null changes nothing.
        if (other == null) {
          return;
        }
        // A scalar from other overwrites this only when it is not at its default, so a merge can
        // never reset a field to 0 or ""; with this.ToolX = 3.5 and other.ToolX = 0, ToolX stays
        // 3.5.
        if (other.Name.Length != 0) {
          Name = other.Name;
        }
        if (other.SequenceIndex != 0) {
          SequenceIndex = other.SequenceIndex;
        }
        if (other.createdAt_ != null) {
          // The Timestamp is merged into this side's own instance, created here if null, so the
          // object from other is never shared into this.
          if (createdAt_ == null) {
            CreatedAt = new pbwkt::Timestamp();
          }
          CreatedAt.MergeFrom(other.CreatedAt);
        }
        if (other.modifiedAt_ != null) {
          if (modifiedAt_ == null) {
            ModifiedAt = new pbwkt::Timestamp();
          }
          ModifiedAt.MergeFrom(other.ModifiedAt);
        }
        if (other.Action != 0) {
          Action = other.Action;
        }
        if (other.GripperVelocity != 0D) {
          GripperVelocity = other.GripperVelocity;
        }
        if (other.GripperPosition != 0D) {
          GripperPosition = other.GripperPosition;
        }
        if (other.ToolVelocity != 0D) {
          ToolVelocity = other.ToolVelocity;
        }
        if (other.ToolAcceleration != 0D) {
          ToolAcceleration = other.ToolAcceleration;
        }
        if (other.ToolX != 0D) {
          ToolX = other.ToolX;
        }
        if (other.ToolY != 0D) {
          ToolY = other.ToolY;
        }
        if (other.ToolZ != 0D) {
          ToolZ = other.ToolZ;
        }
        if (other.ToolU != 0D) {
          ToolU = other.ToolU;
        }
        if (other.ToolV != 0D) {
          ToolV = other.ToolV;
        }
        if (other.ToolW != 0D) {
          ToolW = other.ToolW;
        }
        if (other.ToolSpeed != 0) {
          ToolSpeed = other.ToolSpeed;
        }
        if (other.PathToFollowId.Length != 0) {
          PathToFollowId = other.PathToFollowId;
        }
        if (other.microplateStationName_ != null) {
          // For a wrapper field, an incoming "" only lands when this side is null, while a
          // non-empty value always overwrites: this "A" with other "" stays "A", but this null
          // with other "" becomes "".
          if (microplateStationName_ == null || other.MicroplateStationName != "") {
            MicroplateStationName = other.MicroplateStationName;
          }
        }
        if (other.microplateStationGroupName_ != null) {
          if (microplateStationGroupName_ == null || other.MicroplateStationGroupName != "") {
            MicroplateStationGroupName = other.MicroplateStationGroupName;
          }
        }
        if (other.microplateIdentifier_ != null) {
          if (microplateIdentifier_ == null || other.MicroplateIdentifier != "") {
            MicroplateIdentifier = other.MicroplateIdentifier;
          }
        }
        if (other.imagerName_ != null) {
          if (imagerName_ == null || other.ImagerName != "") {
            ImagerName = other.ImagerName;
          }
        }
        if (other.toolArmOrientation_ != null) {
          if (toolArmOrientation_ == null || other.ToolArmOrientation != "") {
            ToolArmOrientation = other.ToolArmOrientation;
          }
        }
        // The unknown fields of other are added to this set, which is created if it was null.
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      public void MergeFrom(pb::CodedInputStream input) {
        uint tag;
        // Reads tags until ReadTag returns 0, which it does at the end of the input or of the
        // current nested-message limit.
        while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
            default:
              // Any tag not listed below, including a known field number arriving with a different
              // wire type, is kept in _unknownFields instead of being dropped.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
              break;
            case 10: {
              // If a scalar field occurs more than once, each occurrence overwrites the last, so
              // the final value in the stream wins.
              Name = input.ReadString();
              break;
            }
            case 16: {
              SequenceIndex = input.ReadUInt32();
              break;
            }
            case 26: {
              // A repeated Timestamp field is merged into the one already read rather than
              // replacing it.
              if (createdAt_ == null) {
                CreatedAt = new pbwkt::Timestamp();
              }
              input.ReadMessage(CreatedAt);
              break;
            }
            case 34: {
              if (modifiedAt_ == null) {
                ModifiedAt = new pbwkt::Timestamp();
              }
              input.ReadMessage(ModifiedAt);
              break;
            }
            case 40: {
              // ReadEnum returns a raw int, which is cast without checking that the enum declares
              // it.
              Action = (global::CALBETOR.PickAndPlace.PickAndPlaceAction) input.ReadEnum();
              break;
            }
            case 49: {
              GripperVelocity = input.ReadDouble();
              break;
            }
            case 57: {
              GripperPosition = input.ReadDouble();
              break;
            }
            case 65: {
              ToolVelocity = input.ReadDouble();
              break;
            }
            case 73: {
              ToolAcceleration = input.ReadDouble();
              break;
            }
            case 81: {
              ToolX = input.ReadDouble();
              break;
            }
            case 89: {
              ToolY = input.ReadDouble();
              break;
            }
            case 97: {
              ToolZ = input.ReadDouble();
              break;
            }
            case 105: {
              ToolU = input.ReadDouble();
              break;
            }
            case 113: {
              ToolV = input.ReadDouble();
              break;
            }
            case 121: {
              ToolW = input.ReadDouble();
              break;
            }
            case 128: {
              // ReadTag decodes the two tag bytes 128, 1 back into the single value 128.
              ToolSpeed = (global::CALBETOR.PickAndPlace.PickAndPlaceToolSpeed) input.ReadEnum();
              break;
            }
            case 138: {
              PathToFollowId = input.ReadString();
              break;
            }
            case 146: {
              // The codec reads the nested wrapper and returns its string; the same rule as in the
              // message merge applies, so a later "" does not clear an earlier non-empty value.
              string value = _single_microplateStationName_codec.Read(input);
              if (microplateStationName_ == null || value != "") {
                MicroplateStationName = value;
              }
              break;
            }
            case 154: {
              string value = _single_microplateStationGroupName_codec.Read(input);
              if (microplateStationGroupName_ == null || value != "") {
                MicroplateStationGroupName = value;
              }
              break;
            }
            case 162: {
              string value = _single_microplateIdentifier_codec.Read(input);
              if (microplateIdentifier_ == null || value != "") {
                MicroplateIdentifier = value;
              }
              break;
            }
            case 170: {
              string value = _single_imagerName_codec.Read(input);
              if (imagerName_ == null || value != "") {
                ImagerName = value;
              }
              break;
            }
            case 178: {
              string value = _single_toolArmOrientation_codec.Read(input);
              if (toolArmOrientation_ == null || value != "") {
                ToolArmOrientation = value;
              }
              break;
            }
          }
        }
      }

  }

}

#endregion Designer generated code
