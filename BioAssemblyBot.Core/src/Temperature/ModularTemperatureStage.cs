/*
 * Extends the temperature stage with modular-stage behaviour: it keeps a list of inserts and can
 * switch the modular stage's power output through the GPIO manager. The full constructor forwards
 * every calibration, geometry and corner-access argument to the base class, then marks the stage
 * type as Modular and stores the inserts and GPIO manager. The parameterless one passes empty or
 * null values with all four corners accessible and leaves the insert list empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.ModularStage;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;


namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// NOT THREAD SAFE
    /// 
    /// This class represents all of the temperature-related functions of a Modular Stage
    /// It is not thread safe.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ModularTemperatureStage : TemperatureStage, IModularStage
    {
        /// <summary>
        /// Stays null when built through the parameterless constructor, so SetModularStagePower
        /// needs an instance from the full constructor.
        /// </summary>
        private readonly IGpioManager _io;

        public List<IModularStageInsert> Inserts { get; } = new List<IModularStageInsert>();

        public ModularTemperatureStage(
            Guid id,
            string name,
            CalibrationBoundary bounds,
            List<RobotTransitionPoint> transitionPointList,
            CalibrationValues calibrationValues,
            IPhysicalProvider physical,
            IGpioManager io,
            bool frontLeftCornerAccessible,
            bool frontRightCornerAccessible,
            bool backLeftCornerAccessible,
            bool backRightCornerAccessible,
            List<IModularStageInsert> modularStageInserts)
            : base(
                id,
                name,
                bounds,
                transitionPointList,
                calibrationValues,
                physical,
                io,
                frontLeftCornerAccessible,
                frontRightCornerAccessible,
                backLeftCornerAccessible,
                backRightCornerAccessible)
        {
            StageType = StageType.Modular;
            // Replaces the empty list from the property initializer with the caller's list
            // reference, so later changes to that list show up here.
            Inserts = modularStageInserts;
            _io = io;
        }

        public ModularTemperatureStage() : base(Guid.Empty, string.Empty, null, null, null, null, null, true, true, true, true)
        {
            StageType = StageType.Modular;
        }

        /// <summary>
        /// Turns the modular stage power output on or off and returns the result the GPIO manager
        /// reports for that write.
        /// </summary>
        public bool SetModularStagePower(bool on)
        {
            return _io.SetDigitalOutput(OutputDigitalEnum.ModularStagePowerSignal, on);
        }
    }
}
