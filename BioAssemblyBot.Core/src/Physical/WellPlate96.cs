/*
 * Fixed 96-well plate: 12 wells in X, 8 in Y, height 14.5 and no ridge offset.
 */
namespace BioAssemblyBot.Core.Physical
{
    [System.Serializable]
    public class WellPlate96 : WellPlate
    {
        public WellPlate96()
            : base(null, 12, 8, 14.5F, 0)
        {
        }

        public WellPlate96(IPhysicalProvider physical)
            : base(physical, 12, 8, 14.5F, 0)
        {
        }
    }
}
