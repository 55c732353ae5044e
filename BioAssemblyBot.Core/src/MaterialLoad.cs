/*
 * Records one material-loading operation: which MaterialProperty goes into a numbered position,
 * optionally paired with a second one, and how far the load has progressed. Only the constructors
 * set Status, since its setter is private. The bool form marks an empty Start or Finished load,
 * and the material forms mark InProgress. Materials and HasTwoMaterials read the two slots so
 * callers can iterate whatever is loaded without null checks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public class MaterialLoad
    {
        [DataContract]
        public enum State
        {
            [EnumMember]
            Start,
            [EnumMember]
            InProgress,
            [EnumMember]
            Finished,
            [EnumMember]
            Error
        }

        /// <summary>
        /// Position stays 0 and both materials stay null; passing false yields Finished instead of
        /// Start.
        /// </summary>
        public MaterialLoad(bool isStarting = true)
        {
            Status = isStarting ? State.Start : State.Finished;
        }

        public MaterialLoad(MaterialProperty primaryMaterial, int position)
        {
            Position = position;
            PrimaryMaterial = primaryMaterial;
            Status = State.InProgress;
        }

        public MaterialLoad(MaterialProperty primaryMaterial, MaterialProperty secondaryMaterial, int position)
        {
            Position = position;
            PrimaryMaterial = primaryMaterial;
            SecondaryMaterial = secondaryMaterial;
            Status = State.InProgress;
        }

        [DataMember]
        public int Position { get; set; }

        [DataMember]
        public MaterialProperty PrimaryMaterial { get; set; }

        [DataMember]
        public MaterialProperty SecondaryMaterial { get; set; }

        [DataMember]
        public State Status { get; private set; }

        /// <summary>
        /// Yields the non-null materials, primary first. If only SecondaryMaterial is set, the
        /// result is a one-element array; if none is set, it is an empty array, never null.
        /// </summary>
        public IEnumerable<MaterialProperty> Materials
        {
            get
            {
                if (HasTwoMaterials)
                {
                    return new MaterialProperty[] { PrimaryMaterial, SecondaryMaterial };
                }

                if (PrimaryMaterial != null)
                {
                    return new MaterialProperty[] {PrimaryMaterial};
                }

                if (SecondaryMaterial != null)
                {
                    return new MaterialProperty[] { SecondaryMaterial };
                }

                return new MaterialProperty[0];
            }
        }

        public bool HasTwoMaterials => PrimaryMaterial != null && SecondaryMaterial != null;
    }
}
