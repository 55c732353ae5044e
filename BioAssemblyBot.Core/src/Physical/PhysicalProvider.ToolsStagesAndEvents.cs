/*
 * Gives filtered views over the provider's physical objects: tools grouped by tool type, stages
 * and media containers split by subclass, media stations, the vision tip detector and the robot,
 * plus lookups from a tool type or storage bay to its light controller. Most tool collections are
 * deferred LINQ filters over Tools, so they are evaluated again on each enumeration. The stage and
 * container lists snapshot _physicalObjects under _lockPhysicalObjects and return new lists. It
 * also holds the robot-error handler that stops the dispenser on safety or emergency stop, a
 * forwarder for digital outputs, a finalizer that detaches event handlers, and the sequence of
 * calibration sanity checks.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Temperature;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BioAssemblyBot.Core.Physical {
    /// <summary>
    /// Provides access to all Physical objects, including the list
    /// of all PhysicalObjects, the list of PhysicalObjects of each
    /// type, convenience access to a Robot object and a 
    /// Microcontroller, as well as helpful methods for accessing
    /// PhysicalObject properties.
    /// </summary>
    public sealed partial class PhysicalProvider : IPhysicalProvider {

        // Distinct list of tool types
        public IEnumerable<ToolType> ToolTypes {
            get {
                // Tools is copied into a list while the lock is held. Distinct then runs lazily
                // over that copy, so later changes to Tools do not change the result. With no
                // tools this returns null rather than an empty sequence.
                lock (_lockPhysicalObjects) {
                    // Get the list of tools
                    var toolList = Tools.ToList();
                    if (toolList == null || !toolList.Any()) {
                        return null;
                    }

                    // Get the list of distinct tool types
                    return toolList.Select(tool => tool.ToolType).Distinct();
                }
            }
        }

        /// <summary>
        /// Each of these single-type filters is deferred and reads Tools again on every
        /// enumeration. Because a tool has one ToolType, a tool appears in at most one of these
        /// per-type properties.
        /// </summary>
        public IEnumerable<Tool> AmbientTools => Tools.Where(t => t.ToolType == ToolType.Ambient);
        public IEnumerable<Tool> AmbientLargeCapacityTools => Tools.Where(t => t.ToolType == ToolType.AmbientLargeCapacity);
        public IEnumerable<Tool> AmbientDualDispenseTools => Tools.Where(t => t.ToolType == ToolType.AmbientDualDispense);
        public IEnumerable<Tool> AmbientDualTipTools => Tools.Where(t => t.ToolType == ToolType.AmbientDualTip);
        public IEnumerable<Tool> AmbientLightHead278Tools => Tools.Where(t => t.ToolType == ToolType.AmbientLightHead278);
        public IEnumerable<Tool> AmbientLightHead365Tools => Tools.Where(t => t.ToolType == ToolType.AmbientLightHead365);
        public IEnumerable<Tool> AmbientLightHead385Tools => Tools.Where(t => t.ToolType == ToolType.AmbientLightHead385);
        public IEnumerable<Tool> AmbientLightHead400Tools => Tools.Where(t => t.ToolType == ToolType.AmbientLightHead400);
        /// <summary>
        /// The result yields light heads in wavelength order: all 278 tools, then 365, then 385,
        /// then 400.
        /// </summary>
        public IEnumerable<Tool> AmbientLightHeadTools => AmbientLightHead278Tools.Concat(AmbientLightHead365Tools).Concat(AmbientLightHead385Tools).Concat(AmbientLightHead400Tools);
        public IEnumerable<Tool> AmbientMechanicalDispenseTools => Tools.Where(t => t.ToolType == ToolType.AmbientMechanicalDispense);
        public IEnumerable<Tool> AmbientMechanicalDispenseCustomTools => Tools.Where(t => t.ToolType == ToolType.AmbientMechanicalDispenseCustom);

        public IEnumerable<Tool> AmbientViproHead500Tools => Tools.Where(t => t.ToolType == ToolType.AmbientViproHead500);
        public IEnumerable<Tool> AmbientPipetteTools => Tools.Where(t => t.ToolType == ToolType.AmbientPipette);
        public IEnumerable<Tool> AmbientPipette8ChannelTools => Tools.Where(t => t.ToolType == ToolType.AmbientPipette8Channel);
        public IEnumerable<Tool> AmbientRingLight365Tools => Tools.Where(t => t.ToolType == ToolType.AmbientRingLight365);
        public IEnumerable<Tool> AmbientRingLight405Tools => Tools.Where(t => t.ToolType == ToolType.AmbientRingLight405);
        public IEnumerable<Tool> AmbientSingleCellTools => Tools.Where(t => t.ToolType == ToolType.AmbientSingleCell);
        public IEnumerable<Tool> AmbientPuredyneKitBTools => Tools.Where(t => t.ToolType == ToolType.AmbientPuredyneKitB);
        /// <summary>
        /// The controller is created once with the provider and the same instance is returned for
        /// its whole lifetime, whether or not any Puredyne Kit B tool is present.
        /// </summary>
        public DispensingTool.Puredyne.PuredyneKitBMotorController CurrentPuredyneKitBMotorController { get; } = new DispensingTool.Puredyne.PuredyneKitBMotorController();

        public IEnumerable<Tool> CoolingTools => Tools.Where(t => t.ToolType == ToolType.Cooling);
        public IEnumerable<Tool> CoolingV2Tools => Tools.Where(t => t.ToolType == ToolType.CoolingV2);

        /// <summary>
        /// The union covers plain ambient, large-capacity, dual-dispense, dual-tip, light-head,
        /// ambient ring-light, mechanical-dispense, Vipro 500, cooling and heating tools, including
        /// the V2 variants. Heating ring lights, HeatingCooling, pipette, single-cell, Puredyne,
        /// gripper and probe tools are not part of it.
        /// </summary>
        public IEnumerable<Tool> DispensableTools => AmbientTools.Concat(AmbientLargeCapacityTools).Concat(AmbientDualDispenseTools)
                .Concat(AmbientLightHead278Tools).Concat(AmbientLightHead365Tools).Concat(AmbientLightHead385Tools).Concat(AmbientLightHead400Tools)
                .Concat(AmbientRingLight365Tools).Concat(AmbientRingLight405Tools).Concat(AmbientDualTipTools)
                .Concat(AmbientMechanicalDispenseTools).Concat(AmbientMechanicalDispenseCustomTools).Concat(AmbientViproHead500Tools)
                .Concat(CoolingTools).Concat(CoolingV2Tools).Concat(HeatingTools).Concat(HeatingV2Tools);

        public IEnumerable<Tool> DisplacementSensorTools => Tools.Where(t => t.ToolType == ToolType.DisplacementSensor);
        public IEnumerable<Tool> HeatingTools => Tools.Where(t => t.ToolType == ToolType.Heating);
        public IEnumerable<Tool> HeatingCoolingTools => Tools.Where(t => t.ToolType == ToolType.HeatingCooling);
        public IEnumerable<Tool> HeatingRingLight365Tools => Tools.Where(t => t.ToolType == ToolType.HeatingRingLight365);
        public IEnumerable<Tool> HeatingRingLight405Tools => Tools.Where(t => t.ToolType == ToolType.HeatingRingLight405);
        public IEnumerable<Tool> HeatingV2Tools => Tools.Where(t => t.ToolType == ToolType.HeatingV2);
        /// <summary>
        /// Combines ambient and heating ring lights at both wavelengths. UvCuringTools below builds
        /// on it.
        /// </summary>
        public IEnumerable<Tool> RingLightTools => AmbientRingLight365Tools.Concat(AmbientRingLight405Tools).Concat(HeatingRingLight365Tools).Concat(HeatingRingLight405Tools);
        public IEnumerable<Tool> UvCuringTools => RingLightTools.Concat(AmbientLightHeadTools);
        public IEnumerable<Tool> MechanicalPickAndPlaceTools => Tools.Where(t => t.ToolType == ToolType.MechanicalPickAndPlace);
        public IEnumerable<Tool> ProbeTools => Tools.Where(t => t.ToolType == ToolType.Probe);
        /// <summary>
        /// Concat does not remove duplicates. A dispensable tool whose VisionDetectable flag is
        /// true is yielded twice, once from each part.
        /// </summary>
        public IEnumerable<Tool> VisionDetectableTools => DispensableTools.Concat(Tools.Where(t => t.VisionDetectable));
        public IEnumerable<Tool> VoltronTools => Tools.Where(t => t.ToolType == ToolType.Voltron);

        public IEnumerable<Tool> AmbientTissueGripperTools => Tools.Where(t => t.ToolType == ToolType.AmbientTissueGripper);

        /// <summary>
        /// Fixed value: this provider always reports the quick connector tool change system.
        /// </summary>
        public ToolChangeSystem ToolChangeSystem => ToolChangeSystem.QuickConnector;

        /// <summary>
        /// True only while the dispenser state is InconsistentPressure. Any other state reads as
        /// false.
        /// </summary>
        public bool IsAirPressureInconsistent => Dispenser.DispenserState == DispenserState.InconsistentPressure;

        public IStage PrimaryStage {
            get {
                lock (_lockPhysicalObjects) {
                    // Stages takes the same lock again on this thread, which Monitor allows
                    // because it is reentrant. If several stages are flagged primary, the first
                    // one in object order wins. The result is null when none is flagged or when no
                    // objects are loaded.
                    return Stages?.FirstOrDefault(s => s.PrimaryStage);
                }
            }
        }

        /// <summary>
        /// Null when there is no primary stage or when the primary stage is not a TemperatureStage.
        /// </summary>
        public TemperatureStage PrimaryTemperatureStage =>  PrimaryStage as TemperatureStage;

        // List of all stages. Stages are the objects that are in the main working area of the robot, and where media containers are moved to.
        public IList<IStage> Stages {
            get {
                // Returns null when _physicalObjects is null. Otherwise ToList builds a new list,
                // so callers can modify it without touching the provider's collection.
                lock (_lockPhysicalObjects) {
                    var physicalObjects = _physicalObjects;
                    return physicalObjects?.OfType<Stage>().Cast<IStage>().ToList();
                }
            }
        }

        // List of all stages, cast to Stage base class
        public IList<Stage> AmbientStages =>  Stages.Where(x => !(x is TemperatureStage) && !(x is ModularStage.IModularStage)).Cast<Stage>().ToList();

        // List of all Temperature stages, cast to TemperatureStage base class
        public IList<TemperatureStage> TemperatureStages => Stages.Where(x => x is TemperatureStage).Cast<TemperatureStage>().ToList();

        public IList<ModularStage.IModularStage> ModularStages => Stages.Where(x => x is ModularStage.IModularStage).Cast<ModularStage.IModularStage>().ToList();

        public IList<ModularTemperatureStage> ModularTemperatureStages => Stages.Where(x => x is ModularTemperatureStage).Cast< ModularTemperatureStage>().ToList();

        public IList<RockerStage> RockerStages => Stages.Where(x => x is RockerStage).Cast<RockerStage>().ToList();

        /// <summary>
        /// The query box must contain the stage's bounding box. The point overloads below reverse
        /// this and require the stage box to contain the point.
        /// </summary>
        public List<IStage> StagesContaining(BoundingBox box) {
            return Stages.Where(stage => box.Contains(stage.BoundingBox)).ToList();
        }

        public List<IStage> StagesContaining(Point3d point) {
            return Stages.Where(stage => stage.BoundingBox.Contains(point)).ToList();
        }

        public List<IStage> StagesContaining2D(Point3d point) {
            return Stages.Where(stage => stage.BoundingBox.Contains2D(point)).ToList();
        }

        public IEnumerable<MediaStationPhysical> MediaStations {
            get {
                // This runs without the physical-objects lock and builds new MediaStationPhysical
                // wrappers on every read. A null result from GetMediaStations gives an empty list
                // rather than null.
                var containers=  MediaStationData.GetMediaStations()?.ToList();
                var ret = new List<MediaStationPhysical>();
                if (containers == null) {
                    return ret;
                }
                foreach (var c in containers) {
                    ret.Add(new MediaStationPhysical(c, this));
                }
                return ret;
            }
        }

        public MediaStationPhysical MediaStation(string mediaStationName) {
            // Matching uses exact string equality on the station name. If several stations share a
            // name, the first is returned; if none matches, the result is null. Every call
            // rebuilds the wrappers for all stations.
            return MediaStations.FirstOrDefault(x => x.Station.Name == mediaStationName);
        }

        public IList<IMediaContainer> MediaContainers {
            get {
                // Same snapshot pattern as Stages: null when no objects are loaded, otherwise a
                // new list of every MediaContainer.
                lock (_lockPhysicalObjects) {
                    var physicalObjects = _physicalObjects;
                    return physicalObjects?.OfType<MediaContainer>().Cast<IMediaContainer>().ToList();
                }
            }
        }

        /// <summary>
        /// Splits containers by subclass: anything that is not a TemperatureMediaContainer counts
        /// as ambient.
        /// </summary>
        public IList<MediaContainer> AmbientMediaContainers => MediaContainers.Where(c => !(c is TemperatureMediaContainer)).Cast<MediaContainer>().ToList();

        public IList<TemperatureMediaContainer> TemperatureMediaContainers => MediaContainers.Where(c => c is TemperatureMediaContainer).Cast<TemperatureMediaContainer>().ToList();

        /// <summary>
        /// The temperature set is Cooling, Heating, HeatingCooling, both heating ring lights and
        /// HeatingV2. Membership is decided here by ToolType, independently of the Cooling/Heating
        /// filter properties above.
        /// </summary>
        public IEnumerable<Tool> TemperatureTools => Tools.Where(t => t.ToolType == ToolType.Cooling || t.ToolType == ToolType.Heating || t.ToolType == ToolType.HeatingCooling 
        || t.ToolType == ToolType.HeatingRingLight405 || t.ToolType == ToolType.HeatingRingLight365 || t.ToolType == ToolType.HeatingV2);
        public VisionTipDetector VisionTipDetector {
            get {
                lock (_lockPhysicalObjects) {
                    var physicalObjects = _physicalObjects;
                    // Returns the first VisionTipDetector in object order, or null if there is
                    // none.
                    return physicalObjects?.OfType<VisionTipDetector>().FirstOrDefault();
                }
            }
        }

        public IRobot Robot {
            get {
                lock (_lockPhysicalObjects) {
                    var physicalObjects = _physicalObjects;
                    // Single throws InvalidOperationException if zero or more than one object
                    // implements IRobot. When _physicalObjects is null, the null-conditional
                    // yields null and the cast returns null.
                    return (IRobot)physicalObjects?.Single(physical => physical is IRobot);
                }
            }
        }

        /// <summary>
        /// Builds a new two-element list on each call, light head controller first, holding
        /// whatever both properties reference at that moment.
        /// </summary>
        public List<ILightController> LightControllers => new List<ILightController> { LightHeadController, RingLightController };

        /// <summary>
        /// A null tool type, or any type not listed here, falls through to the null return.
        /// Light-head types map to LightHeadController; ambient and heating ring lights map to
        /// RingLightController.
        /// </summary>
        public ILightController LightControllerForToolType(ToolType? toolType) {
            switch (toolType) {
                case ToolType.AmbientLightHead365:
                case ToolType.AmbientLightHead278:
                case ToolType.AmbientLightHead385:
                case ToolType.AmbientLightHead400:
                    return LightHeadController;
                case ToolType.AmbientRingLight365:
                case ToolType.AmbientRingLight405:
                case ToolType.HeatingRingLight365:
                case ToolType.HeatingRingLight405:
                    return RingLightController;
            }
            return null;
        }

        public ILightController LightControllerForBayNumber(int bayNumber) {
            // The bay is matched by its Number. An unknown bay number or an empty bay both return
            // null before any tool type mapping happens.
            var bay = StorageBays.FirstOrDefault(b => b.Number == bayNumber);
            if (bay == null) {
                return null;
            }

            var tool = bay.CurrentTool(true);
            if (tool == null) {
                return null;
            }
            return LightControllerForToolType(tool.ToolType);
        }

        #region Event Handlers

        public event EventHandler<RobotToolIdentifiedEventArgs> RobotToolChanged;
        public event EventHandler<StorageBayToolIdentifiedEventArgs> StorageBayToolChanged;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> StageTemperatureAnalogSignalChanged;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> MediaContainerTemperatureAnalogSignalChanged;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> StorageBayToolTemperatureAnalogSignalChanged;
        public event EventHandler<MicrocontrollerInputAnalogEventArgs> RobotToolTemperatureAnalogSignalChanged;
        public event EventHandler<TemperatureEventArgs> StageTemperatureChanged;
        public event EventHandler<TemperatureEventArgs> MediaContainerTemperatureChanged;
        public event EventHandler<TemperatureEventArgs> RobotToolTemperatureChanged;

        #endregion

        #region Private methods

        /// <summary>
        /// Stops the dispenser only when the robot provider reports safety on or emergency stop;
        /// other robot errors do nothing here.
        /// </summary>
        private void RobotErrorOccurred(object sender, EventArgs e) {
            try {
                // Safety triggered
                if (_robotProvider.IsSafetyOn || _robotProvider.IsEmergencyStopped) {
                    // The null-conditional skips the whole chain, including Wait, when Dispenser
                    // is null. Wait blocks this handler until every stop completes, and its
                    // AggregateException on failure is caught below.
                    Dispenser?.StopAllAsync().Wait();
                }
            }
            catch (Exception ex) {
                // The exception is logged and swallowed so it does not propagate back into the
                // code that raised the robot error event.
                Log.Error("Error when changing robot state after IsSafetyOn or IsEmergencyStopped", ex);
            }
        }

        private void PhysicalObject_SetMicrocontrollerDigitalOutputValue(
            object sender, MicrocontrollerOutputDigitalEventArgs e) {
            // Relays a digital output request from a physical object straight to the IO layer,
            // passing the output and signal through unchanged.
            _io.SetDigitalOutput(e.OutputDigitalEnum, e.Signal);
        }

        #endregion

        #region Private

        /// <summary>
        /// Finalizers run on the finalizer thread, and an unhandled exception there ends the
        /// process. Each source is therefore null-checked before its handlers are removed.
        /// </summary>
        ~PhysicalProvider() {
            // Sometimes this class gets destroyed before the my hardware has had a chance to cancel its Observables
            if (_robotProvider != null) {
                _robotProvider.OnRobotToolPresenceChangedEvent -= _RobotController_OnRobotToolPresenceChangedEvent;
            }

            if (_microcontroller != null) {
                // Detaches every microcontroller handler: robot tool identification, analog and
                // temperature, storage bay tool identification and temperature, and stage and
                // media container temperature.
                _microcontroller.OnRobotToolIdentificationChangedEvent -= _Microcontroller_OnRobotToolIdentificationChangedEvent;
                _microcontroller.OnRobotToolValueChangedEvent -= _Microcontroller_OnRobotToolAnalogSignalChangedEvent;
                _microcontroller.OnRobotToolTemperatureValueChangedEvent -= _Microcontroller_OnRobotToolTemperatureAnalogSignalChangedEvent;
                _microcontroller.OnStorageBayTemperatureValueChangedEvent -= _Microcontroller_OnStorageBayToolTemperatureAnalogSignalChangedEvent;
                _microcontroller.OnStorageBayToolIdentificationChangedEvent -= _Microcontroller_OnStorageBayToolIdentificationChangedEvent;
                _microcontroller.OnStageTemperatureValueChangedEvent -= _Microcontroller_OnStageTemperatureValueChangedEvent;
                _microcontroller.OnMediaContainerTemperatureValueChangedEvent -= _Microcontroller_OnMediaContainerTemperatureValueChangedEvent;
            } 

            if (RingLightController != null) {
                // Power-on and power-off completion handlers are removed in pairs for each light
                // controller and for the single-cell provider.
                RingLightController.PowerOnComplete -= RingLightController_PowerOnComplete;
                RingLightController.PowerOffComplete -= RingLightController_PowerOffComplete;
            }

            if (LightHeadController != null) {
                LightHeadController.PowerOnComplete -= LightHeadController_PowerOnComplete;
                LightHeadController.PowerOffComplete -= LightHeadController_PowerOffComplete;
            }

            if (SingleCellProvider != null) {
                SingleCellProvider.PowerOnComplete -= SingleCellProvider_PowerOnComplete;
                SingleCellProvider.PowerOffComplete -= SingleCellProvider_PowerOffComplete;
            }
        }

        #endregion

        /// <summary>
        /// Basic Sanity Checks on Calibration Values to prevent you from shooting yourself in the foot.
        /// </summary>
        private void SanityCheckCalibrationValues() {
            // The checks run in this fixed sequence. If any one of them throws, the checks after
            // it do not run.
            SanityCheckIoCalibrationValues();
            SanityCheckRobotCalibrationValues();
            SanityCheckPrintJobCalibrationValues();
            SanityCheckLightControllerCalibrationValues();
            SanityCheckTemperatureSettingsCalibrationValues();
            SanityCheckPhysicalObjectsCalibrationValues();
            SanityCheckToolIdentificationValues();
            SanityCheckRingLightCalibrationValues();
            SanityCheckStorageBayCalibrationValues();
            SanityCheckVisionTipDetectorCalibrationValues();
            SanityCheckDispenserCalibrationValues();
            SanityCheckSingleCellCalibrationValues();
            SanityCheckImagerControllerCalibrationValues();
        }
    }
}
