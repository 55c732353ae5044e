/*
 * Checks that CuringParamsFactory.Create builds cure parameters from a MaterialProperty and
 * CalibrationValues for both light sources. For an OmniCure material the distance, irradiance and
 * beam width come from the head's beam profile, and the tip offset is worked out from the head.
 * For a ring light the distance comes from a calibrated ring light position and the irradiance
 * from the material, and Create throws when no such position exists. One calibration and one
 * material are reused and changed in place between the cases.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.LightController;
using BioAssemblyBot.Core.Calibration.LightHead;
using BioAssemblyBot.Core.Calibration.RingLight;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Printing;
using Xunit;

public class CuringTests
{
    [Fact]
    public void CureParametersComeFromMaterialAndCalibration()
    {
        // The 90 set here is the turn later applied to the focused tip offset.
        var calibration = new CalibrationValues();
        calibration.Default.URotation = 90;
        var profile = new BeamProfile(30, new List<BeamProfilePoint> { new BeamProfilePoint(1, 100), new BeamProfilePoint(2, 60), new BeamProfilePoint(4, 10) });
        var head = new LightHead { Wavelength = LightIrradianceOperationMode.Irradiance365, Lenses = new List<Lens> { new Lens(5, new BeamProfiles(new List<BeamProfile> { profile })) } };
        // The focused case is expected to find its lens and beam profile through this ambient 365
        // arm assembly.
        calibration.LightEmitterHardware.LightHeadArmAssemblies.Add(new LightHeadArmAssembly(ToolType.AmbientLightHead365, head));
        var material = new MaterialProperty { UvLightSource = MaterialProperty.UvLightSourceTypes.OmniCure, LightWavelength = 365, FocusingLensDiameter = 5, CureVelocityMmPerSec = 8 };

        var focused = CuringParamsFactory.Create(material, calibration);
        Assert.Equal(30f, focused.DistanceToTarget);
        // The material sets no irradiance at this point, so the 100 must come from the beam
        // profile.
        Assert.Equal(100f, focused.ComputedIrradiance);
        Assert.Equal(profile.GetBeamWidthMm(), focused.Beamwidth);
        // The head's offset (0, 53, 24.051) negated, 30 mm added to Z, then turned 90° about Z.
        Assert.True(focused.TipOffsetToUvCurePointTc.NearEqual(53f, 0f, 5.949f), focused.TipOffsetToUvCurePointTc.ToString());
        Assert.Equal(8, focused.CureVelocityMmPerSec);
        // The material sets only a velocity, so this 650, like the ring case's, is supplied by
        // Create itself.
        Assert.Equal(650, focused.CureAccelerationMmPerSec2);

        // The material is switched to a ring light on a heated material, and its 12 is the
        // irradiance the ring case should report unchanged.
        material.UvLightSource = MaterialProperty.UvLightSourceTypes.RingLight;
        material.Material = new Material { TemperatureControl = TemperatureControlType.Heated };
        material.PrintALayerCureALayerLightIrradiance = 12;
        // No ring light calibrated for the heated 365 nm tool yet.
        Assert.Throws<InvalidOperationException>(() => CuringParamsFactory.Create(material, calibration));

        // The position's tool type must be the heated 365 ring light, and its 20 becomes the
        // distance.
        calibration.RingLightMeasurement.RingLightPositions = new[] { new RingLightPosition { ToolType = ToolType.HeatingRingLight365, DistanceToCurePoint = 20 } };
        var ring = CuringParamsFactory.Create(material, calibration);
        Assert.Equal(20f, ring.DistanceToTarget);
        Assert.Equal(12f, ring.ComputedIrradiance);
        // Nothing of the head's 53 or 24.051 appears here, so the ring case does not use the light
        // head's offset.
        Assert.True(ring.TipOffsetToUvCurePointTc.NearEqual(0f, 0f, 2f));
        Assert.Equal(650, ring.CureAccelerationMmPerSec2);
    }
}
