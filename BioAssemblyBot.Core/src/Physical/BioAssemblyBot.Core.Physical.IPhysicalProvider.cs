using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.ToolSensor;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// collection of all of the physical objects of the 3dp robot
    /// </summary>
    public interface IPhysicalProvider
    {
        // Sets physical capabilities of the machine (e.g. tool and stage limits).
        ModelSeries ModelSeries { get; }

        /// <summary>
        /// Every physical object of the machine; the lists below pick out subsets of these.
        /// </summary>
        IEnumerable<PhysicalObject> PhysicalObjects { get; }

        /// <summary>
        /// Bays without temperature control; the Cooling, Heating, Universal and Voltron lists
        /// carry TemperatureStorageBay.
        /// </summary>
        IEnumerable<StorageBay> AmbientStorageBays { get; }

        IEnumerable<TemperatureStorageBay> CoolingStorageBays { get; }

        IEnumerable<StorageBay> DispensableStorageBays { get; }

        IEnumerable<TemperatureStorageBay> HeatingStorageBays { get; }

        IEnumerable<TemperatureStorageBay> UniversalStorageBays { get; }

        IEnumerable<TemperatureStorageBay> VoltronStorageBays { get; }

        /// <summary>
        /// All storage bays, of every type.
        /// </summary>
        IEnumerable<StorageBay> StorageBays { get; }

        /// <summary>
        /// Every temperature-controlled bay, whatever its kind.
        /// </summary>
        IEnumerable<TemperatureStorageBay> TemperatureStorageBays { get; }

        IEnumerable<Tool> AmbientTools { get; }

        IEnumerable<Tool> AmbientLargeCapacityTools { get; }

        IEnumerable<Tool> AmbientDualDispenseTools { get; }

        IEnumerable<Tool> AmbientDualTipTools { get; }

        IEnumerable<Tool> AmbientLightHead278Tools { get; }

        IEnumerable<Tool> AmbientLightHead365Tools { get; }

        IEnumerable<Tool> AmbientLightHead385Tools { get; }

        IEnumerable<Tool> AmbientLightHead400Tools { get; }

        /// <summary>
        /// All light head tools, across the wavelength lists above.
        /// </summary>
        IEnumerable<Tool> AmbientLightHeadTools { get; }

        IEnumerable<Tool> AmbientMechanicalDispenseTools { get; }

        IEnumerable<Tool> AmbientMechanicalDispenseCustomTools { get; }

        IEnumerable<Tool> AmbientPipetteTools { get; }

        IEnumerable<Tool> AmbientPipette8ChannelTools { get; }

        IEnumerable<Tool> AmbientPuredyneKitBTools { get; }

        DispensingTool.Puredyne.PuredyneKitBMotorController CurrentPuredyneKitBMotorController { get; }

        IEnumerable<Tool> AmbientRingLight365Tools { get; }

        IEnumerable<Tool> AmbientRingLight405Tools { get; }

        IEnumerable<Tool> AmbientSingleCellTools { get; }

        IEnumerable<Tool> AmbientViproHead500Tools { get; }

        IEnumerable<Tool> CoolingTools { get; }

        IEnumerable<Tool> CoolingV2Tools { get; }

        IEnumerable<Tool> DispensableTools { get; }

        IEnumerable<Tool> DisplacementSensorTools { get; }

        IEnumerable<Tool> HeatingCoolingTools { get; }

        IEnumerable<Tool> HeatingTools { get; }

        IEnumerable<Tool> HeatingRingLight365Tools { get; }

        IEnumerable<Tool> HeatingRingLight405Tools { get; }

        IEnumerable<Tool> HeatingV2Tools { get; }

        IEnumerable<HepaFilter> HepaFilters { get; }

        /// <summary>
        /// Whether the machine has any light output at all.
        /// </summary>
        bool HasLights { get; }

        IEnumerable<Tool> MechanicalPickAndPlaceTools { get; }

        IEnumerable<Tool> ProbeTools { get; }

        IEnumerable<Tool> RingLightTools { get; }

        IEnumerable<Tool> TemperatureTools { get; }

        /// <summary>
        /// All tools, whatever their type.
        /// </summary>
        IEnumerable<Tool> Tools { get; }

        /// <summary>
        /// The tool types present on this machine.
        /// </summary>
        IEnumerable<ToolType> ToolTypes { get; }

        IEnumerable<Tool> UvCuringTools { get; }

        IEnumerable<Tool> VisionDetectableTools { get; }

        IEnumerable<Tool> VoltronTools { get; }

        IEnumerable<MicroplateStationGroup> MicroplateStationGroups { get; }

        IEnumerable<MicroplateStation> MicroplateStations { get; }

        /// <summary>
        /// Clears what the microplate stations hold, for example before the operator moves them.
        /// </summary>
        void ResetMicroplateStations();

        IEnumerable<Microplate> Microplates { get; }

        IEnumerable<WashStationPhysical> WashStations { get; }

        /// <summary>
        /// Looks up one wash station by its name.
        /// </summary>
        WashStationPhysical WashStation(string washStationName);

        IEnumerable<WasteStationPhysical> WasteStations { get; }

        /// <summary>
        /// Looks up one waste station by its name.
        /// </summary>
        WasteStationPhysical WasteStation(string wasteStationName);

        LightTower LightTower { get; }

        /// <summary>
        /// Movement bounds for the gantry; the next four lists give the same for other devices.
        /// </summary>
        List<BehaviorBound> Gantry { get; }

        List<BehaviorBound> Imager { get; }

        List<BehaviorBound> Incubator { get; }

        List<BehaviorBound> Microscope { get; }

        List<BehaviorBound> BioStorageBot { get; }

        StorageBayIsland StorageBayIsland { get; }

        Cage Cage { get; }

        /// <summary>
        /// The main stage; PrimaryTemperatureStage is chosen by a separate rule.
        /// </summary>
        IStage PrimaryStage { get; }

        /// <summary>
        /// Returns the primary temperature stage in the system.
        /// </summary>
        /// <remarks>
        /// BioAssemblyBot devices that contain temperature stages have a single temperature stage
        /// and multiple ambient stages.  This property provides the ability to quickly access the
        /// temperature stage.  If a device does not contain any temperature stages, this property
        /// returns null.  Important note: this property is not guaranteed to return the first
        /// temperature stage nor the primary stage or the last stage.  This property simple
        /// returns the first stage it comes across that has heating and/or cooling enabled.  If
        /// finer control is needed use the TemperatureStages property.
        /// </remarks>
        TemperatureStage PrimaryTemperatureStage { get; }

        /// <summary>
        /// All stages; the typed lists below each hold a subset of them.
        /// </summary>
        IList<IStage> Stages { get; }

        IList<Stage> AmbientStages { get; }

        IList<TemperatureStage> TemperatureStages{ get; }

        IList<BioAssemblyBot.Core.Physical.ModularStage.IModularStage> ModularStages { get; }

        IList<ModularTemperatureStage> ModularTemperatureStages { get; }

        IList<RockerStage> RockerStages { get; }

        /// <summary>
        /// Stages whose bounds contain the whole box; the result may be empty.
        /// </summary>
        List<IStage> StagesContaining(BoundingBox box);

        /// <summary>
        /// Stages whose bounds contain the point in three dimensions.
        /// </summary>
        List<IStage> StagesContaining(Point3d point);

        /// <summary>
        /// As above, but the height of the point is ignored.
        /// </summary>
        List<IStage> StagesContaining2D(Point3d point);

        IEnumerable<MediaStationPhysical> MediaStations { get; }

        /// <summary>
        /// Looks up one media station by its name.
        /// </summary>
        MediaStationPhysical MediaStation(string mediaStationName);

        IList<IMediaContainer> MediaContainers { get; }

        IList<TemperatureMediaContainer> TemperatureMediaContainers { get; }

        VisionTipDetector VisionTipDetector { get; }

        PhysicalSettings Settings { get; }

        /// <summary>
        /// The first well plate of the calibration, null when it holds none.
        /// </summary>
        WellPlate Plate { get; }

        IRobot Robot { get; }

        IDispenserProvider Dispenser { get; }

        List<ILightController> LightControllers { get; }

        /// <summary>
        /// Takes a nullable ToolType, so a caller can ask without a tool type.
        /// </summary>
        ILightController LightControllerForToolType(ToolType? toolType);

        /// <summary>
        /// Finds the light controller wired to the given storage bay number.
        /// </summary>
        ILightController LightControllerForBayNumber(int bayNumber);

        ISingleCellProvider SingleCellProvider { get; }

        IDualCameraToolSensor ToolSensor { get; }

        IMotorController MotorController { get; }

        ToolChangeSystem ToolChangeSystem { get; }

        /// <summary>
        /// Mirrors DispenserState.InconsistentPressure at machine level.
        /// </summary>
        bool IsAirPressureInconsistent { get; }

        CalibrationValues CalibrationValues { get; }

        // Tool identification sensor value
        ushort LastToolIdentificationSignalRobotArm { get; }

        // Microcontroller methods
        void TurnOffAllLightOutputChannels();

        /// <summary>
        /// Turns off outputs only; StopAllTemperatureControllers stops the controllers themselves.
        /// </summary>
        void TurnOffAllTemperatureOutputChannels();

        // Temperature Controller Methods
        void StopAllTemperatureControllers();

        /// <summary>
        /// Null when no shutoff time is set.
        /// </summary>
        DateTime? TemperatureControlShutoffTime { get; set; }

        /// <summary>
        /// Whether this machine allows the mode at all; the next method also checks a given bay.
        /// </summary>
        bool IsToolTemperatureModeAllowed(TemperatureOperationMode mode);

        /// <summary>
        /// requireUpdate defaults to true, so bay state is refreshed before the check unless the
        /// caller opts out.
        /// </summary>
        bool IsToolTemperatureModePossible(TemperatureOperationMode mode, TemperatureStorageBay temperatureStorageBay, bool requireUpdate = true);

        /// <summary>
        /// Starts the temperature controller of the holder that controls a print tool: the given
        /// storage bay's, or the robot's when no bay is given.
        /// </summary>
        TemperatureStartResult SetToolTemperature(int tipIndex, TemperatureOperationMode mode, float temperature, TemperatureStorageBay temperatureStorageBay, float temperatureOffset, float temperatureTolerance, TemperatureMonitorMode monitorMode);

        bool IsAnyTemperatureToolHolderActive();

        /// <summary>
        /// Takes a nullable ToolType, so a caller can ask for a bay without giving a tool type.
        /// </summary>
        TemperatureStorageBay GetFirstTemperatureStorageBay(ToolType? tool);

        /// <summary>
        /// Checks a requested irradiance before a light is switched on.
        /// </summary>
        bool IsToolIrradianceAllowed(float irradiance);

        bool IsToolIrradianceCageShieldingAdequate();

        /// <summary>
        /// On false, error holds the reason.
        /// </summary>
        bool IsLightControllerCapable(LightHeadUsage headUsage, out string error);

        /// <summary>
        /// toolPresence defaults to true, so by default only bays holding the tool match; null
        /// allows either state.
        /// </summary>
        StorageBay GetFirstStorageBay(ToolType tool, bool? toolPresence = true);

        Tool GetFirstTool(ToolType toolType);

        MicroplateStation GetMicroplateStation(string stationName);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="stationName">the name of the station with a microplate</param>
        MicroplateStation GetMicroplateStationWithRoom(string stationName);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="microplateStationGroup">th color of the microplate to dispense to</param>
        MicroplateStation GetMicroplateStationWithRoom(MicroplateStationGroup microplateStationGroup);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="microplateStationGroup">th color of the microplate to dispense to</param>
        MicroplateStation GetMicroplateStationWithRoom(MicroplateStationGroup microplateStationGroup, MicroplateStation microplateStationExclusion);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="microplateStationGroup">th color of the microplate to dispense to</param>
        /// <param name="microplateStationExclusionList">list of microplate station exclusions, i.e., stations we don't want returned</param>
        MicroplateStation GetMicroplateStationWithRoom(MicroplateStationGroup microplateStationGroup, List<MicroplateStation> microplateStationExclusionList);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="stationName">the name of the station with a microplate</param>
        MicroplateStation GetMicroplateStationWithMicroplates(string stationName);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="microplateStationGroup">the color of the microplate to dispense to</param>
        MicroplateStation GetMicroplateStationWithMicroplates(MicroplateStationGroup microplateStationGroup);

        /// <summary>
        /// Find a microplate station assuming it has a microplate already on it.  If more than 1
        /// exist (should not happen), the first found will be returned.
        /// </summary>
        /// <param name="microplateIdentifier">the specific microplate identifier to return</param>
        /// <param name="identifiersAbove">the list of identifiers above the desired microplate, in the same or other stations</param>
        MicroplateStation GetMicroplateStationWithSpecificMicroplate(string microplateIdentifier, out List<string> identifiersAbove);

        /// <summary>
        /// Gets the microplate stations in a group that is the complement of all I/O microplate
        /// stations. Primarily used to determine which microplate stations can be entirely reset
        /// without considering stations the operator must be able to access. If the group does not
        /// have I/O stations the returned list will be the group's MicroplateStations property and
        /// if all the group's stations are I/O stations the returned list will be empty.
        /// </summary>
        List<MicroplateStation> GetMicroplateStationInputOutputComplement(MicroplateStationGroup microplateStationGroup, MicroplateStation station);

        /// <summary>
        /// The user is going to be asked to move the microplate stations. Check to see if any of
        /// them have microplates/lids on them and, if some do, then they will not be able to be
        /// moved unless they are reset. Return whether this is the case along with the list of
        /// microplate stations to move.
        /// </summary>
        (bool canUpdate, List<MicroplateStation> microplateStations) CanUpdateMicroplateStationsWithoutReset(List<MicroplateStation> updatedMicroplateStationList);

        // Tool Identification
        event EventHandler<RobotToolIdentifiedEventArgs> RobotToolChanged;

        event EventHandler<StorageBayToolIdentifiedEventArgs> StorageBayToolChanged;

        /// <summary>
        /// This event holds the InputAnalogValue, InputAnalogEnum, and received time that the event was received.
        /// </summary>
        event EventHandler<MicrocontrollerInputAnalogEventArgs> StageTemperatureAnalogSignalChanged;

        /// <summary>
        /// This event holds the InputAnalogValue, InputAnalogEnum, and received time that the event was received.
        /// </summary>
        event EventHandler<MicrocontrollerInputAnalogEventArgs> MediaContainerTemperatureAnalogSignalChanged;

        /// <summary>
        /// This event holds the InputAnalogValue, InputAnalogEnum, and received time that the event was received.
        /// </summary>
        event EventHandler<MicrocontrollerInputAnalogEventArgs> StorageBayToolTemperatureAnalogSignalChanged;

        /// <summary>
        /// This event holds the InputAnalogValue, InputAnalogEnum, and received time that the event was received.
        /// </summary>
        event EventHandler<MicrocontrollerInputAnalogEventArgs> RobotToolTemperatureAnalogSignalChanged;

        event EventHandler<TemperatureEventArgs> StageTemperatureChanged;

        event EventHandler<TemperatureEventArgs> MediaContainerTemperatureChanged;

        event EventHandler<TemperatureEventArgs> RobotToolTemperatureChanged;
    }
}
