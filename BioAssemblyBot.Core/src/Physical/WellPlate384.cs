/*
 * Fixed 384-well plate: 24 by 16 wells, height 14.3; WellPlateHelper measures Z offsets from it.
 */
namespace BioAssemblyBot.Core.Physical
{
    [System.Serializable]
    public class WellPlate384 : WellPlate
    {
        public WellPlate384()
            : base(null, 24, 16, 14.3F, 0f)
        {
        }

        public WellPlate384(IPhysicalProvider physical)
            : base(physical, 24, 16, 14.3F, 0f)
        {
        }
    }
}
