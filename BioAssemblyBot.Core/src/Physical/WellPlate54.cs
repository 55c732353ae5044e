/*
 * Fixed 54-well plate: 9 wells in X, 6 in Y, height 14.5 and no ridge offset.
 */
namespace BioAssemblyBot.Core.Physical
{
    [System.Serializable]
    public class WellPlate54 : WellPlate
    {
        public WellPlate54()
            : base(null, 9, 6, 14.5F, 0)
        {
        }

        public WellPlate54(IPhysicalProvider physical)
            : base(physical, 9, 6, 14.5F, 0)
        {
        }
    }
}
