/*
 * Fixed 24-well plate: 6 wells in X, 4 in Y, height 20.2 and no ridge offset.
 */
namespace BioAssemblyBot.Core.Physical
{
    [System.Serializable]
    public class WellPlate24 : WellPlate
    {
        public WellPlate24()
            : base(null, 6, 4, 20.2F, 0)
        {
        }

        public WellPlate24(IPhysicalProvider physical)
            : base(physical, 6, 4, 20.2F, 0)
        {
        }
    }
}
