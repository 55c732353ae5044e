/*
 * Data-contract records describing a submitted project: its entities, its materials, and project
 * details such as counts, submitter, local path and generation progress. Only DataMember members
 * are serialized. DataContractSerializer creates objects without running constructors or
 * initializers, so the lists and the string.Empty defaults stay null when absent from the data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public class ZensazaProjectEntityInformation
    {
        [DataMember] public string EntityName;
        [DataMember] public string EntityId;
        [DataMember] public string MaterialId;
        [DataMember] public string WellPlateWellLabel { get; set; } = string.Empty;

        public ZensazaProjectEntityInformation(string entityName, string entityId, string materialId)
        {
            EntityName = entityName;
            EntityId = entityId;
            MaterialId = materialId;
        }
    }

    [DataContract]
    public class ZensazaProjectInformation
    {
        /// <summary>
        /// Backing field for GenerationState; a new object starts false with GenerationProgress at
        /// 0, because the reset to -1 happens only in the setter.
        /// </summary>
        private bool _generationState;

        [DataMember]
        public string LastSelectedWellPlateName { get; set; } = string.Empty;

        public ZensazaProjectInformation()
        {
        }

        [DataMember]
        public int MaterialCount { get; set; }

        [DataMember]
        public int NumberOfSolids { get; set; }

        [DataMember]
        public Guid ProjectId { get; set; }

        [DataMember]
        public string ProjectName { get; set; }

        [DataMember]
        public DateTime SubmittedAt { get; set; }

        [DataMember]
        public string Submitter { get; set; }

        [DataMember]
        public string LocalPath { get; set; }

        [DataMember]
        public bool IsConcurrent { get; set; }

        [DataMember]
        public List<ZensazaProjectEntityInformation> Entities { get; set; }

        [DataMember]
        public List<ZensazaProjectMaterialInformation> Materials { get; set; }

        [DataMember]
        public float GenerationProgress { get; set; }

        [DataMember]
        public bool GenerationState
        {
            get => _generationState;
            set
            {
                _generationState = value;
                // Turning generation off marks progress as -1, while turning it on leaves progress
                // as it was. DataContractSerializer sets members alphabetically, so
                // GenerationProgress is read before GenerationState and a stored false state
                // replaces any stored progress with -1.
                if (!_generationState)
                {
                    GenerationProgress = -1f;
                }
            }
        }

        [DataMember]
        public string SelectedObjectAsContainer { get; set; }

        [DataMember] public bool IsPrintedIntoWellPlate { get; set; }
    }

    [DataContract]
    public class ZensazaProjectMaterialInformation
    {
        public ZensazaProjectMaterialInformation(string materialId, string materialColor)
        {
            MaterialId = materialId;
            MaterialColor = materialColor;
        }

        [DataMember] public string MaterialId { get; set; }
        [DataMember] public string MaterialColor { get; set; }
    }
}
