/*
 * OffsetZ gives a plate's height minus the 384-well plate's 14.3, so a 96-well plate gives 0.2.
 * RidgeOffsetZ simply passes the plate's own value through.
 */
namespace BioAssemblyBot.Core.Physical
{
    public static class WellPlateHelper
    {
        #region Public Methods

        public static float OffsetZ(IWellPlate wellPlate)
        {
            var wp384 = new WellPlate384();
            return wellPlate.HeightZ - wp384.HeightZ;
        }

        public static float RidgeOffsetZ(IWellPlate wellPlate)
        {
            return wellPlate.RidgeOffsetZ;
        }

        #endregion Public Methods
    }
}
