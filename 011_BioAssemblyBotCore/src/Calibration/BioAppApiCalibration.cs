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

        public Guid PrinterId { get; set; }
        public Guid StageManagerId { get; set; }
        public Guid MediaContainerManagerId { get; set; }
        public Guid ToolManagerId { get; set; }
        public Guid ToolBayManagerId { get; set; }
        public Guid DemoManagerId { get; set; }

        public Guid PipetteId { get; set; }
        public Guid PickAndPlaceId { get; set; }
        public Guid SingleCellId { get; set; }
        public Guid TissueAssemblyId { get; set; }
        public Guid LinkControllerId { get; set; }
        public Guid ImagerControllerId { get; set; }
        public Guid BioStorageBotControllerId { get; set; }
        public Guid BioAssemblyBotId { get; set; }
    }
}
