#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace CALBETOR.PickAndPlace {

    /// <summary>Holder for reflection information of the pick-and-place messages.</summary>
    public static class PickAndPlaceReflection {
      #region Descriptor

      /// <summary>
      /// Cached descriptor, assigned only in the static constructor and read only through
      /// Descriptor, so after type initialization every caller sees the same instance.
      /// </summary>
      static pbr::FileDescriptor ks;

      /// <summary>
      /// Entry point for protobuf reflection over these types, such as finding message or enum
      /// descriptors by name or index, or reading field metadata at run time.
      /// </summary>
      public static pbr::FileDescriptor Descriptor {
        // Needs no null check or lazy build, because the CLR runs the static constructor before
        // any static member is first touched.
        get { return ks; }
      }

      /// <summary>
      /// Runs once per application domain, and the CLR serializes it across threads. If descriptor
      /// building throws here, the type fails to initialize, and every later access to Descriptor
      /// throws TypeInitializationException.
      /// </summary>
      static PickAndPlaceReflection() {
        // FromGeneratedCode takes three inputs: the serialized bytes, the dependency descriptors
        // and a GeneratedClrTypeInfo tree. The dependency array must hold every file the
        // serialized descriptor imports. The first type array lists the top-level enums in
        // declaration order. Each child entry binds one top-level message, in descriptor order, to
        // its CLR type and parser. Its string array names the properties that back the message's
        // fields, in field order. The three trailing nulls mean the message has no oneofs, no
        // nested enums and no nested messages. Entries whose name list is null map no properties.
        ks = pbr::FileDescriptor.FromGeneratedCode(global::System.Convert.FromBase64String(
            "" +
            "aW1wb3J0IOASIikuZ29vZ2xlL3Byb3RvYnVmL3dyYXBwZXJzLnByb3RvInUK" +
            "ClBhdGhzUmVxdWVzdBIpCgRhY3Rpb24YASABKA4yGy5BU0xTLlBpY2tBbmRQ" +
            "bGFjZUFjdGlvbiI/Cg0IbG9hZF9wYXJhbXMSGwoEbmFtZRgBIAEoCzINLmdv" +
            "b2dsZS5wcm90bxIMCgRtb2RlGAIgASgFGjUKDmFsbF9wYXJhbV9uYW1lcxIj" +
            "CghyZXF1ZXN0ZXIYASABKAsyES5BU0xTLk5hbWVSZXF1ZXN0IoEBCg1QYXRo" +
            "c1Jlc3BvbnNlEicKB3N1Y2Nlc3MYASABKAsyFi5ET0MuQ29udHJhY3Rob3Jz" +
            "LkJvb2wSEAoIZGVzY3JpcHQYAiABKAkSFgoFcGF0aHMYAyABKAsyBy5Qcm90" +
            "b0Jhc2UiIAoQQWRkUGF0aFJlcXVlc3QSDAoEcGF0aBgBIAEoCSJaChFBZGRQ" +
            "YXRoUmVzcG9uc2USJwoHc3VjY2VzcxgBIAEoCzIWLkRPQy5Db250cmFjdGhv" +
            "cnMuQm9vbBIQCghkZXNjcmlwdBgCIAEoCSIzChNVcGRhdGVQYXRoUmVxdWVz" +
            "dBIMCgRwYXRoGAEgASgJEg0KBXNhdmVkGAIgASgIIm0KFFVwZGF0ZVBhdGhS" +
            "ZXNwb25zZRInCgdzdWNjZXNzGAEgASgLMhYuRE9DLkNvbnRyYWN0aG9ycy5C" +
            "b29sEhIKCm5ld2xvYWRkZWQYAiABKAgSEAoIZGVzY3JpcHQYAyABKAkiQAoT" +
            "UmVuYW1lUGF0aFJlcXVlc3QSEgoKb2xkX3BhdGhfGAEgASgJEhIKCm5ld19w" +
            "YXRoX2lkGAIgASgJImoKFFJlbmFtZVBhdGhSZXNwb25zZRInCgdzdWNjZXNz" +
            "GAEgASgLMhYuRE9DLkNvbnRyYWN0aG9ycy5Cb29sEhAKCGRlc2NyaXB0GAIg" +
            "ASgJEhYKBXBhdGhzGAMgASgLMgcuUHJvdG9CYXNlIh8KEVJlbW92ZVBhdGhS" +
            "ZXF1ZXN0EgoKAmlkGAEgASgJIocBChRSZW1vdmVQYXRoUmVzcG9uc2USJwoH" +
            "c3VjY2VzcxgBIAEoCzIWLkRPQy5Db250cmFjdGhvcnMuQm9vbBIQCghkZXNj" +
            "cmlwdBgCIAEoCRIZCgdjYXJyaWVyGAMgASgLMgguQ2FycmllciISEgoDcGF0" +
            "GAQgASgLMgUuUGlkIsACChBQaWNrQW5kUGxhY2VQYXRoEgoKAmlkGAEgASgJ" +
            "EgwKBG5hbWUYAiABKAkSEwoLUG10T3JpZ2luSWQYAyABKAkSIwoLV2F5UG9p" +
            "bnRMaXN0GAQgAygLMg4uV2F5UG9pbnRMaXN0SXRlbRIjCgtXYWZlclRvb2xJ" +
            "bmZvGAUgAygLMg4uV2FmZXJUb29sSW5mbxImCg9QdXBUb29sQ2hhbmdlcyhQ" +
            "dXBUb29sQ2hhbmdlcxIpChFEb3duVG9vbENoYW5nZXMoPQoSVG9vbFNwZWVk" +
            "TGlzdEl0ZW0SFgoOQ2hhbmdlRnJvbV9NbW9fMRgBIAEoBRIUCgxDaGFuZ2Vf" +
            "U3BlZWQYAiABKAUitwMKFFBpY2tBbmRQbGFjZVdheVBvaW50EgoKAmlkGAEg" +
            "ASgJEhMKCVdheVBvaW50SWQYAiABKAUSFAoMUG9pbnROYW1lSWRzGAMgASgJ" +
            "Eg8KB05hbWVJZHMYBCABKAkSEQoJTWNjU3RhckRJChgDEhEKCU1jY1hCQklk" +
            "cxgEEhEKCU1jY0RCSWRzGAUSEQoJTWNjWEJCaWRzGAYSEQoJTWNjQ0RCSWRz" +
            "GAcSEAoITWNjUmV0cnkYCBIQCghNY2NUaW1lbxgJQiaqAiNBU0xTLlBpY2tB" +
            "bmRQbGFjZS5QaWNrQW5kUGxhY2VCEHByb3RvMw=="),
            new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
            new pbr::GeneratedClrTypeInfo(new[] {typeof(global::CALBETOR.PickAndPlace.PickAndPlaceAction), typeof(global::CALBETOR.PickAndPlace.PickAndPlaceToolSpeed), }, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.PathsRequest), global::CALBETOR.PickAndPlace.PathsRequest.Parser, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.PathsResponse), global::CALBETOR.PickAndPlace.PathsResponse.Parser, new[]{ "Paths" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.AddPathRequest), global::CALBETOR.PickAndPlace.AddPathRequest.Parser, new[]{ "Descript" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.AddPathResponse), global::CALBETOR.PickAndPlace.AddPathResponse.Parser, new[]{ "Descript" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.UpdatePathRequest), global::CALBETOR.PickAndPlace.UpdatePathRequest.Parser, new[]{ "Descript" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.UpdatePathResponse), global::CALBETOR.PickAndPlace.UpdatePathResponse.Parser, new[]{ "Descript" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.RenamePathRequest), global::CALBETOR.PickAndPlace.RenamePathRequest.Parser, new[]{ "OldPath", "NewPathId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.RenamePathResponse), global::CALBETOR.PickAndPlace.RenamePathResponse.Parser, new[]{ "Descript" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.RemovePathRequest), global::CALBETOR.PickAndPlace.RemovePathRequest.Parser, new[]{ "Id" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.RemovePathResponse), global::CALBETOR.PickAndPlace.RemovePathResponse.Parser, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.PickAndPlacePath), global::CALBETOR.PickAndPlace.PickAndPlacePath.Parser, new[]{ "Id", "Name", "MtOriginId", "WayPointList", "WaferToolInfo", "PupToolChanges" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint), global::CALBETOR.PickAndPlace.PickAndPlaceWayPoint.Parser, new[]{ "Id", "WayPointId", "Name", "MtOriginId", "MccStarDI", "MccXbBIds", "MccDBIds", "MccXbbIds", "MccCDBIds", "MccRetry", "MccTimeo", "MccSpeed", "MccAccel", "MccDecel", "MccDelay", "MccHeight", "MccOffsetX", "MccOffsetY", "MccOffsetZ", "MccAngle", "MccVacuum", "MccEnabled" }, null, null, null)
          }));
      }
      #endregion
    }
}

#endregion Designer generated code
