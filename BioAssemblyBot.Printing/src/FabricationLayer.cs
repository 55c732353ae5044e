/*
 * Collects the EntityLayer objects of one fabrication layer together with a Z value, which starts
 * at double.MinValue, and a completed-entity counter.
 */
namespace BioAssemblyBot.Printing
{
    using System.Collections.Generic;

    public class FabricationLayer
    {
        #region Constructors and Destructors

        /// <summary>
        /// The list starts empty, so callers can add entity layers without creating it first.
        /// </summary>
        public FabricationLayer()
        {
            this.EntityLayers = new List<EntityLayer>();
        }

        #endregion

        #region Public Fields

        public int CompletedEntitiesCount;

        public List<EntityLayer> EntityLayers;

        public double Z = double.MinValue;

        #endregion

        #region Public Methods and Operators

        #endregion
    }
}
