/*
 * Enumerates the tool kinds; every member but the last four has a Description attribute whose
 * display text can differ from its name, such as Pick And Place for MechanicalPickAndPlace.
 */
using System;
using System.ComponentModel;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Values are implicit, counting from 0 in declaration order, and Serializable stores the
    /// number, so inserting or reordering members changes what stored values mean; only members
    /// added after the last keep earlier numbers intact.
    /// </summary>
    [Serializable]
    public enum ToolType
    {
        /// <summary>
        /// Unknown is 0, the value a ToolType field holds before assignment.
        /// </summary>
        [Description("Unknown tool")]
        Unknown,

        [Description("Ambient")]
        Ambient,

        [Description("Heating")]
        Heating,  // Heat and / or UV

        [Description("Cooling")]
        Cooling,

        [Description("Cooling V2")]
        CoolingV2,

        [Description("Displacement")]
        DisplacementSensor,

        [Description("Pick And Place")]
        MechanicalPickAndPlace,

        [Description("Ambient Light Head 278 nm")]
        AmbientLightHead278,

        [Description("Ambient Light Head 365 nm")]
        AmbientLightHead365,

        [Description("Ambient Light Head 385 nm")]
        AmbientLightHead385,

        [Description("Ambient Light Head 400 nm")]
        AmbientLightHead400,

        [Description("Ambient Dual Dispense")]
        AmbientDualDispense,

        [Description("Probe")]
        Probe,

        /// <summary>
        /// HeatingCooling is 13, separate from Heating at 2 and Cooling at 3.
        /// </summary>
        [Description("Heating And Cooling")]
        HeatingCooling,

        [Description("Ambient Mechanical Dispense")]
        AmbientMechanicalDispense,

        [Description("Ambient Mechanical Dispense Custom")]
        AmbientMechanicalDispenseCustom,

        [Description("Ambient Dual Tip")]
        AmbientDualTip,

        [Description("Ambient Ring Light 365 nm")]
        AmbientRingLight365,

        [Description("Heating Ring Light 365 nm")]
        HeatingRingLight365,

        [Description("Ambient Pipette")]
        AmbientPipette,

        [Description("Ambient Pipette, 8 Channel")]
        AmbientPipette8Channel,

        [Description("Voltron")]
        Voltron,

        /// <summary>
        /// Ambient500 is 22; its display text says 500cc while the name does not.
        /// </summary>
        [Description("Ambient 500cc")]
        Ambient500,

        [Description("Ambient Ring Light 405 nm")]
        AmbientRingLight405,

        [Description("Heating Ring Light 405 nm")]
        HeatingRingLight405,

        [Description("Vipro Head 500cc")]
        AmbientViproHead500,

        [Description("Ambient Single Cell")]
        AmbientSingleCell,

        [Description("Ambient Puredyne kit b")]
        AmbientPuredyneKitB,

        [Description("Ambient Large Capacity")]
        AmbientLargeCapacity,

        [Description("Ambient Tissue Gripper")]
        AmbientTissueGripper,

        [Description("Heating V2 (200 C)")]
        HeatingV2,

        // Camera and nozzle tools that the sanity checks name (heating/cooling signal, light
        // controller power).
        [Description("Dual Bore")]
        DualBore,

        [Description("Nozzle Calibration")]
        NozzleCalibration,

        [Description("Nozzle Depth Profiler")]
        NozzleDepthProfiler,

        [Description("Pipette Gripper")]
        PipetteGripper,

        [Description("Sirfa")]
        Sirfa,

        [Description("TrueAlign")]
        TrueAlign,

        [Description("TrueAlign V2")]
        TrueAlignV2,

        [Description("TrueAlign Nozzle Holder")]
        TrueAlignNozzleHolder,

        [Description("Imaging")]
        Imaging,

        [Description("Imaging V2")]
        ImagingV2,

        [Description("Imaging V3")]
        ImagingV3,

        /// <summary>
        /// ImagingV4 is 42, the last member with a Description.
        /// </summary>
        [Description("Imaging V4")]
        ImagingV4,

        /// <summary>
        /// ThermoplasticExtruder is 43 and PneumaticDispenser 44; with no Description attribute, a
        /// lookup of display text finds none for them.
        /// </summary>
        ThermoplasticExtruder, PneumaticDispenser, // tools the Epson provider (012) raises before moving to safety
        /// <summary>
        /// These two take 45 and 46, the highest values, and likewise have no Description.
        /// </summary>
        AmbientAspirateHighResolution, AmbientAspirateLowResolution, // aspirate tools on the IDEA drive, which re-runs its program on a new pressure
    }
}
