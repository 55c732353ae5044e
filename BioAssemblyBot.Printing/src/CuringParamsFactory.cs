/*
 * Turns a material's settings and the machine calibration into a CuringParams object for UV
 * curing. Create dispatches on the material's UV light source. The OmniCure path takes beam width
 * and irradiance from the calibrated lens of the first light head for the wavelength and computes
 * a rotated tip offset. The ring-light path picks a heating or ambient ring-light tool by
 * wavelength and copies that tool's calibrated offset and acceleration. An unsupported source or
 * wavelength, or missing ring-light calibration, raises an exception.
 */
namespace BioAssemblyBot.Printing
{
    using BioAssemblyBot.Core;
    using BioAssemblyBot.Core.Calibration;
    using BioAssemblyBot.Core.Calibration.LightHead;
    using BioAssemblyBot.Core.LightController.CALBETOR;
    using BioAssemblyBot.Core.Physical;

    using log4net;

    using MathNet.Numerics.LinearAlgebra;
    using MathNet.Spatial.Euclidean;
    using MathNet.Spatial.Units;

    using System;
    using System.ComponentModel;
    using System.Reflection;

    public static class CuringParamsFactory
    {
        #region Static Fields

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Methods

        private static CuringParams CureParametersCfm(MaterialProperty matProp, CalibrationValues calibration)
        {
            var lightHead = calibration.LightEmitterHardware.GetFirstHead(matProp.LightWavelength);
            var lensDiameter = (float)matProp.FocusingLensDiameter;
            var lens = lightHead.getLens(lensDiameter);

            var irradiance = matProp.LightIrradiance;
            // The working distance is fixed at 30 mm; it feeds both the lens beam-width lookup and
            // the Z part of the tip offset.
            var distance = 30f;
            float irradiance2;
            // getBeamwidth returns the beam width and passes back the irradiance at that distance
            // through irradiance2, which becomes ComputedIrradiance.
            var beamwidth = lens.getBeamwidth(distance, out irradiance2);
            Log.Debug(string.Format("Computed Irradiance (mW/cm^2) for Material Id {0} using 30mm distance:   {1},  Old Computed Irradiance:  {2}", matProp.Id.ToString(), beamwidth, irradiance2));

            // The head's focused downward offset is negated on all three axes before the working
            // distance is added to Z.
            var xOffset = -lightHead.FocusedDownwardOffset.XYZ.X;
            var yOffset = -lightHead.FocusedDownwardOffset.XYZ.Y;

            var zOffset = -lightHead.FocusedDownwardOffset.XYZ.Z;

            zOffset += distance;

            // Z is clamped at zero, so an offset Z above 30 never yields a negative component; an
            // offset of (2, 0, 10) gives (-2, 0, 20).
            var vo = Vector<double>.Build.Dense(new double[] { xOffset, yOffset, Math.Max(0, zOffset) });

            // The vector is rotated about Z by the calibrated U rotation in degrees; at 90
            // degrees, (-2, 0, 20) becomes (0, -2, 20).
            var mo = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(calibration.Default.URotation));
            var velo = mo * vo;

            var cureParams = new CuringParams
            {
                Beamwidth = beamwidth,
                DistanceToTarget = distance,
                ComputedIrradiance = irradiance2,
                TipOffsetToUvCurePointTc = new CALBETOR.Core.Geometry.Point3d(velo[0], velo[1], velo[2]),
                CureVelocityMmPerSec = matProp.CureVelocityMmPerSec,
                CureAccelerationMmPerSec2 = lightHead.CureAccelerationMmPerSec2
            };

            Log.Debug(string.Format("Curing params for Cure Velocity {0}, Acceleration {1}", cureParams.CureVelocityMmPerSec, cureParams.CureAccelerationMmPerSec2));

            return cureParams;
        }

        private static CuringParams CureParametersRingLight(MaterialProperty matProp, CalibrationValues calibration)
        {
            // Ring-light beam width comes from the loaded irradiance values rather than from
            // per-tool calibration.
            var ringIrradiance = RingLightIrradianceValues.Load();

            ToolType? wavelengthToolType;
            // Only wavelengths of exactly 365 or 405 match. NeedsHeating chooses the heated or
            // ambient tool type, and any other wavelength throws.
            switch (matProp.LightWavelength)
            {
                case 365.0:
                    wavelengthToolType = matProp.NeedsHeating ? ToolType.HeatingRingLight365 : ToolType.AmbientRingLight365;
                    break;

                case 405.0:
                    wavelengthToolType = matProp.NeedsHeating ? ToolType.HeatingRingLight405 : ToolType.AmbientRingLight405;
                    break;
                default:
                    throw new NotImplementedException(string.Format("Wavelength {0} is not implemented for Ring Light", matProp.LightWavelength));
            }

            // The tool type's calibration supplies the cure distance, offset and acceleration; a
            // null result means none was recorded and aborts.
            var ringLightValues = calibration.RingLightMeasurement.RingLightPosition(wavelengthToolType.Value);
            if (ringLightValues == null)
            {
                throw new InvalidOperationException(string.Format("Ring Light Calibration values for tooltype {0} are missing", wavelengthToolType));
            }

            var cureParams = new CuringParams
            {
                Beamwidth = (float)ringIrradiance.BeamWidthMm,
                DistanceToTarget = (float)ringLightValues.DistanceToCurePoint,
                ComputedIrradiance = (float)matProp.PrintALayerCureALayerLightIrradiance,

                TipOffsetToUvCurePointTc = ringLightValues.PrintALayerCureALayerCuringOffset,
                CureVelocityMmPerSec = matProp.CureVelocityMmPerSec,
                CureAccelerationMmPerSec2 = ringLightValues.PrintALayerCureALayerCuringAcceleration
            };

            return cureParams;
        }

        public static CuringParams Create(MaterialProperty mat, CalibrationValues cal)
        {
            switch (mat.UvLightSource)
            {
                case MaterialProperty.UvLightSourceTypes.OmniCure:
                    return CureParametersCfm(mat, cal);
                case MaterialProperty.UvLightSourceTypes.RingLight:
                    return CureParametersRingLight(mat, cal);
            }

            // Reached only for a UV light source other than OmniCure or RingLight.
            throw new InvalidEnumArgumentException("Uv light source must be 0 (BasmentBv) or 1 (RingLight)");
        }

        #endregion
    }
}
