using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using CALBETOR;

namespace BioAssemblyBot.Core.Physical.ModularStage
{
    public class ModularStageInsertSet
    {
        private Guid _id;
        private List<Guid> _stages;
        private List<ModularStageInsertBase> _inserts;

        /// <summary>
        /// This leaves all three lists null. IsStageCollectionValid treats a null Stages as
        /// invalid.
        /// </summary>
        public ModularStageInsertSet(){}

        public ModularStageInsertSet(Guid id, List<Guid> stages, List<ModularStageInsertBase> modularStageInserts)
        {
            Id = id;
            Stages = stages;
            Inserts = modularStageInserts;
        }

        [XmlAttribute]
        public Guid Id { get => _id; set => _id = value; }
        
        [XmlElement]
        public List<Guid> Stages { get => _stages; set => _stages = value; }

        [XmlElement]
        public List<ModularStageInsertBase> Inserts { get => _inserts; set => _inserts = value; }

        /// <summary>
        /// Valid when the set names at least one stage and every stage it names is one of the given stages.
        /// </summary>
        public bool IsStageCollectionValid(List<Guid> stageIds)
        {
            // For example, Stages {A, B} checked against {A, B, C} is valid, while {A, D} is not.
            // stageIds is read only when Stages is non-empty, and must then be non-null.
            return Stages != null && Stages.Count > 0 && Stages.All(stageIds.Contains);
        }
    }
}
