/*
 * Gathers Guid identifiers for the printer, manager, tool and controller components into one
 * serializable record. Every property is marked as a data member, so a data-contract serializer
 * reads and writes each of them by name.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Marked for both data-contract and binary serialization. Under data contract, only members
    /// with DataMember take part.
    /// </summary>
    [DataContract]
    [Serializable]
    public sealed class BioAppApiCalibration
    {
        /// <summary>
        /// Sets each listed id to Guid.Empty explicitly. DataContractSerializer does not run this
        /// constructor when it deserializes, so ids come only from the serialized input.
        /// </summary>
        public BioAppApiCalibration()
        {
            PrinterId = Guid.Empty;
            StageManagerId = Guid.Empty;
            MediaContainerManagerId = Guid.Empty;
            ToolManagerId = Guid.Empty;
            ToolBayManagerId = Guid.Empty;
            DemoManagerId = Guid.Empty;
            PipetteId = Guid.Empty;
            PickAndPlaceId = Guid.Empty;
            SingleCellId = Guid.Empty;
            TissueAssemblyId = Guid.Empty;
            LinkControllerId = Guid.Empty;
            ImagerControllerId = Guid.Empty;
            BioAssemblyBotId = Guid.Empty;
        }

        /// <summary>
        /// Without a Name argument, each DataMember is serialized under its property name, so
        /// renaming a property changes the serialized form and stops data written earlier from
        /// mapping onto it.
        /// </summary>
        [DataMember] public Guid PrinterId { get; set; }
        [DataMember] public Guid StageManagerId { get; set; }
        [DataMember] public Guid MediaContainerManagerId { get; set; }
        [DataMember] public Guid ToolManagerId { get; set; }
        [DataMember] public Guid ToolBayManagerId { get; set; }
        [DataMember] public Guid DemoManagerId { get; set; }

        [DataMember] public Guid PipetteId { get; set; }
        [DataMember] public Guid PickAndPlaceId { get; set; }
        [DataMember] public Guid SingleCellId { get; set; }
        [DataMember] public Guid TissueAssemblyId { get; set; }
        [DataMember] public Guid LinkControllerId { get; set; }
        [DataMember] public Guid ImagerControllerId { get; set; }
        [DataMember] public Guid BioStorageBotControllerId { get; set; }
        [DataMember] public Guid BioAssemblyBotId { get; set; }
    }
}
