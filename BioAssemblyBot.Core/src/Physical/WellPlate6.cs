/*
 * Fixed 6-well plate: 3 wells in X, 2 in Y, height 19.9 and no ridge offset.
 */
namespace BioAssemblyBot.Core.Physical
{
    [System.Serializable]
    public class WellPlate6 : WellPlate
    {
        public WellPlate6()
            : base(null, 3, 2, 19.9F, 0)
        {
        }

        public WellPlate6(IPhysicalProvider physical)
            : base(physical, 3, 2, 19.9F, 0)
        {
        }
    }
}
