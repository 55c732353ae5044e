/*
 * Fixed 12-well plate: 4 wells in X, 3 in Y, height 20.2 and a ridge offset of 3.
 */
namespace BioAssemblyBot.Core.Physical
{
    [System.Serializable]
    public class WellPlate12 : WellPlate
    {
        public WellPlate12()
            : base(null, 4, 3, 20.2F, 3)
        {
        }

        public WellPlate12(IPhysicalProvider physical)
            : base(physical, 4, 3, 20.2F, 3)
        {
        }
    }
}
