using CALBETOR.Core.Geometry;
using CALBETOR.PickAndPlace;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical.ModularStage;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using RobotCalibration = BioAssemblyBot.Core.Calibration.RobotCalibration;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract]
    public class ModularAmbientStage : Stage, IModularStage, IStage
    {
        /// <summary>
        /// Neither this field nor Inserts carries DataMember, so DataContract serialization leaves
        /// both out.
        /// </summary>
        private readonly IGpioManager _io;
        public List<IModularStageInsert> Inserts { get; } = new List<IModularStageInsert>();

        /// <summary>
        /// XmlSerializer constructor
        /// </summary>
        public ModularAmbientStage() : 
            base(Guid.Empty, string.Empty, null, null,
                null, true, true, true, true)
        {
            StageType = StageType.Modular;
        }

        public ModularAmbientStage(Guid id, string name, CalibrationBoundary bounds, 
            List<RobotCalibration.RobotTransitionPoint> transitionPointList, CalibrationValues calibrationValues,
            IPhysicalProvider physical, IGpioManager io, bool frontLeftCornerAccessible,
            bool frontRightCornerAccessible, bool backLeftCornerAccessible, bool backRightCornerAccessible, List<IModularStageInsert> modularStageInserts) : 
            base(id, name, bounds, transitionPointList, physical, frontLeftCornerAccessible, frontRightCornerAccessible,
                backLeftCornerAccessible, backRightCornerAccessible)
        {
            StageType = StageType.Modular;
            // Inserts holds the caller's list itself, so later changes the caller makes show here,
            // and passing null makes Inserts null.
            Inserts = modularStageInserts;
            _io = io;
        }

        /// <summary>
        /// Instances built by the parameterless constructor have no GPIO manager, so call this only
        /// on instances built with the full constructor.
        /// </summary>
        public bool SetModularStagePower(bool on)
        {
            return _io.SetDigitalOutput(OutputDigitalEnum.ModularStagePowerSignal, on);
        }
    }
}
