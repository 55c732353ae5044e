using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CALBETOR.Core;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Microcontroller;
using BioAssemblyBot.Core.MotorController;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.Temperature;
using BioAssemblyBot.Core.ToolSensor;
using log4net;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    ///     PhysicalProvider provides physical properties of the bot.
    /// </summary>
    [DataContract(IsReference = true)]
	public sealed partial class PhysicalProvider : IPhysicalProvider
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly IRobotProvider _robotProvider;
		private readonly object _lockAddRemoveToolsRobotArm = new object();
		private readonly List<object> _lockAddRemoveToolsBays = new List<object>();
		private readonly object _lockPhysicalObjects = new object();
		private readonly IMicrocontroller _microcontroller;
		private readonly IGpioManager _io;
		private readonly ICollection<PhysicalObject> _physicalObjects;
		public IDispenserProvider Dispenser { get; }
		public IDualCameraToolSensor ToolSensor { get; }
		private ILightController LightHeadController { get; }
		private ILightController RingLightController { get; }
		public IMotorController MotorController { get; }
		public ISingleCellProvider SingleCellProvider { get; }
		public CalibrationValues _calibrationValues;
		private DateTime _lastToolIdentificationReceivedRobotArm;
		public ushort LastToolIdentificationSignalRobotArm { get; private set; }
		private List<DateTime> _lastToolIdentificationReceivedBays;

		/// <summary>
		/// Builds the physical model from the calibration: tools, the robot, storage bays, stages,
		/// media containers, HEPA filters, the vision tip detector, the cage and the bay island.
		/// Then runs the calibration sanity checks, listens to the robot, the microcontroller, the
		/// light controllers and the single-cell tool, loads the microplate stations and starts
		/// the temperature shut-off monitor. The devices are handed in by whoever starts the
		/// program; a null device is simply absent.
		/// </summary>
		public PhysicalProvider(IRobotProvider robotProvider, IMicrocontroller microcontroller, IGpioManager io, CalibrationValues calibrationValues,
			IDispenserProvider dispenser = null, IDualCameraToolSensor toolSensor = null, ILightController lightHeadController = null,
			ILightController ringLightController = null, IMotorController motorController = null, ISingleCellProvider singleCellProvider = null)
		{
			_robotProvider = robotProvider;
			_microcontroller = microcontroller;
			_io = io;
			_calibrationValues = calibrationValues ?? throw new ArgumentNullException(nameof(calibrationValues));
			ModelSeries = _calibrationValues.Default.ModelSeries;
			Dispenser = dispenser;
			ToolSensor = toolSensor;
			LightHeadController = lightHeadController;
			RingLightController = ringLightController;
			MotorController = motorController;
			SingleCellProvider = singleCellProvider;
			_physicalObjects = new List<PhysicalObject>();

			var physicalObjectsCalibration = _calibrationValues.PhysicalObjects;

			// Tools come first: the robot reads them to build its tool holder channels.
			foreach (var tool in physicalObjectsCalibration?.Tools ?? new Tool[0])
			{
				_physicalObjects.Add(new Tool(this, tool.ToolType, tool.Identifier)
				{
					DisallowedStorageBayNumbers = tool.DisallowedStorageBayNumbers,
					IsBayTool = tool.IsBayTool,
					VisionDetectable = tool.VisionDetectable,
				});
			}

			var robot = physicalObjectsCalibration?.Robots?.FirstOrDefault();
			if (robot != null)
			{
				_physicalObjects.Add(Robots.RobotFactory.CreateRobot(this, _robotProvider, robot.RobotType, robot.ControllerType, _microcontroller, _io, robot.ToolInputIdentification,
					robot.ToolDigitalOutputChannel1, robot.ToolDigitalOutputChannel2, robot.ToolDigitalOutputChannel3, robot.ToolDigitalOutputChannel4, robot.ToolDigitalOutputChannel5,
					robot.HeatingCoolingToolPlcUpdateApplied, robot.MountingBase, robot.Flip, _calibrationValues));
			}

			// A bay's order is its one-based place among the bays of its type, which picks its
			// identification channel.
			var bays = _calibrationValues.StorageBays?.Bays ?? new StorageBay[0];
			foreach (var bay in bays)
			{
				var order = bays.TakeWhile(b => !ReferenceEquals(b, bay)).Count(b => b.Type == bay.Type) + 1;
				if (bay.IsTemperatureControlled)
				{
					_physicalObjects.Add(new TemperatureStorageBay(this, bay.Id, bay.Number, bay.Type, bay.Position, bay.IsCalibrated, _io, bay.DistanceOutsideVector, _calibrationValues, order));
				}
				else
				{
					_physicalObjects.Add(new StorageBay(this, bay.Id, bay.Number, bay.Type, bay.Position, bay.IsCalibrated, bay.DistanceOutsideVector, _calibrationValues, order));
				}
			}
			var bayCount = bays.Length == 0 ? 0 : bays.Max(b => b.Number) + 1;
			_lockAddRemoveToolsBays.AddRange(Enumerable.Range(0, bayCount).Select(_ => new object()));
			_lastToolIdentificationReceivedBays = Enumerable.Repeat(DateTime.MinValue, bayCount).ToList();

			foreach (var stage in physicalObjectsCalibration?.StagesV2 ?? new Calibration.PhysicalObject.StageV2[0])
			{
				switch (stage.StageType)
				{
					case StageType.HeatingCooling:
						_physicalObjects.Add(new TemperatureStage(stage.Id, stage.Name, stage.Bounds, stage.TransitionPoints, _calibrationValues, this, _io,
							stage.FrontLeftCornerAccessible, stage.FrontRightCornerAccessible, stage.BackLeftCornerAccessible, stage.BackRightCornerAccessible) { StageType = stage.StageType });
						break;
					case StageType.Rocker:
						_physicalObjects.Add(new RockerStage(stage.Id, stage.Name, stage.MotorControllerCalbetorIdentifier, stage.MotorIdentifier, stage.StageLevel, stage.MinimumTiltDuration,
							stage.Bounds, stage.TransitionPoints, _calibrationValues, this, MotorController,
							stage.FrontLeftCornerAccessible, stage.FrontRightCornerAccessible, stage.BackLeftCornerAccessible, stage.BackRightCornerAccessible) { StageType = stage.StageType });
						break;
					default:
						_physicalObjects.Add(new Stage(stage.Id, stage.Name, stage.Bounds, stage.TransitionPoints, this,
							stage.FrontLeftCornerAccessible, stage.FrontRightCornerAccessible, stage.BackLeftCornerAccessible, stage.BackRightCornerAccessible) { StageType = stage.StageType });
						break;
				}
			}

			// A media container is temperature controlled when its cooling output is wired.
			var mediaContainerCooled = _calibrationValues.Channels?.OutputDigital(OutputDigitalEnum.MediaContainerCoolingSignal1, false).HasValue == true;
			foreach (var mediaContainer in physicalObjectsCalibration?.MediaContainers ?? new MediaContainer[0])
			{
				_physicalObjects.Add(mediaContainerCooled
					? new TemperatureMediaContainer(mediaContainer.Id, mediaContainer.Name, mediaContainer.MediaContainerType, this, _calibrationValues, _io)
					: new MediaContainer(mediaContainer.Id, mediaContainer.Name, mediaContainer.MediaContainerType, this));
			}

			foreach (var hepaFilter in physicalObjectsCalibration?.HepaFilters ?? new HepaFilter[0])
			{
				_physicalObjects.Add(new HepaFilter(this, hepaFilter.Enabled) { ControlType = hepaFilter.ControlType });
			}

			foreach (var detector in physicalObjectsCalibration?.VisionTipDetectors ?? new VisionTipDetector[0])
			{
				_physicalObjects.Add(new VisionTipDetector(detector.Id, detector.Position, detector.Size, detector.DistanceOutsideVector, this));
			}

			_physicalObjects.Add(new Cage(this, _calibrationValues));
			_physicalObjects.Add(new StorageBayIsland(this, _calibrationValues));

			SanityCheckCalibrationValues();

			if (_robotProvider != null)
			{
				_robotProvider.OnError += RobotErrorOccurred;
				_robotProvider.OnRobotToolPresenceChangedEvent += _RobotController_OnRobotToolPresenceChangedEvent;
			}

			if (_microcontroller != null)
			{
				_microcontroller.OnRobotToolIdentificationChangedEvent += _Microcontroller_OnRobotToolIdentificationChangedEvent;
				_microcontroller.OnRobotToolValueChangedEvent += _Microcontroller_OnRobotToolAnalogSignalChangedEvent;
				_microcontroller.OnRobotToolTemperatureValueChangedEvent += _Microcontroller_OnRobotToolTemperatureAnalogSignalChangedEvent;
				_microcontroller.OnStorageBayTemperatureValueChangedEvent += _Microcontroller_OnStorageBayToolTemperatureAnalogSignalChangedEvent;
				_microcontroller.OnStorageBayToolIdentificationChangedEvent += _Microcontroller_OnStorageBayToolIdentificationChangedEvent;
				_microcontroller.OnStageTemperatureValueChangedEvent += _Microcontroller_OnStageTemperatureValueChangedEvent;
				_microcontroller.OnMediaContainerTemperatureValueChangedEvent += _Microcontroller_OnMediaContainerTemperatureValueChangedEvent;
			}

			if (RingLightController != null)
			{
				RingLightController.PowerOnComplete += RingLightController_PowerOnComplete;
				RingLightController.PowerOffComplete += RingLightController_PowerOffComplete;
			}

			if (LightHeadController != null)
			{
				LightHeadController.PowerOnComplete += LightHeadController_PowerOnComplete;
				LightHeadController.PowerOffComplete += LightHeadController_PowerOffComplete;
			}

			if (SingleCellProvider != null)
			{
				SingleCellProvider.PowerOnComplete += SingleCellProvider_PowerOnComplete;
				SingleCellProvider.PowerOffComplete += SingleCellProvider_PowerOffComplete;
			}

			MicroplateStationData.Instance.MicroplateStationDataChanged += MicroplateStationDataChanged;
			ResetMicroplateStations();

			new System.Threading.Thread(TemperatureControlShutoffTimer) { IsBackground = true, Name = nameof(TemperatureControlShutoffTimer) }.Start();
		}

		public IEnumerable<PhysicalObject> PhysicalObjects
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return _physicalObjects;
				}
			}
		}

		public IEnumerable<StorageBay> StorageBays
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return _physicalObjects?.OfType<StorageBay>();
				}
			}
		}

		private StorageBay GetStorageBayByNumber(int number, StorageBayType bayType)
		{
			// Bays are keyed by their one-based number plus bay type, so two bay types can share a
			// number. The first match wins, and the result is null when none matches.
			return StorageBays.FirstOrDefault(bay => bay.Number + 1 == number && bay.Type == bayType);
		}

		public bool IsAnyTemperatureToolHolderActive()
		{
			if (TemperatureStorageBays.Any(baySlot => baySlot.IsActive()))
			{
				return true;
			}
			if (PrimaryStage is TemperatureStage temperatureStage && temperatureStage.IsActive())
			{
				return true;
			}
			// Comparing to true makes a missing robot or a missing holder count as inactive,
			// instead of throwing.
			return Robot?.TemperatureToolHolder?.IsActive() == true;
		}

		public IEnumerable<TemperatureStorageBay> TemperatureStorageBays
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return _physicalObjects?.OfType<TemperatureStorageBay>();
				}
			}
		}

		public IEnumerable<StorageBay> AmbientStorageBays
		{
			get
			{
				// Universal bays are appended, so they count as ambient as well as cooling and
				// heating.
				return StorageBays.Where(storage => storage.LoadLocationDirection == StorageBayLoadLocationDirection.Ambient).Concat(UniversalStorageBays);
			}
		}

		public IEnumerable<TemperatureStorageBay> CoolingStorageBays
		{
			// The split is at 30 °C: a bay at 29.9 counts as cooling and one at 30.0 as heating.
			// Universal and Voltron bays are added to both lists whatever their setpoint, so a
			// universal bay can appear twice here, once through the threshold filter and once
			// through the concatenation.
			get { return TemperatureStorageBays.Where(tsb => tsb.TemperatureCelsius < 30).Concat(UniversalStorageBays).Concat(VoltronStorageBays); }
		}

		public IEnumerable<TemperatureStorageBay> HeatingStorageBays
		{
			// Same 30 °C split as the cooling list. Universal and Voltron bays are included
			// regardless of setpoint.
			get { return TemperatureStorageBays.Where(tsb => tsb.TemperatureCelsius >= 30).Concat(UniversalStorageBays).Concat(VoltronStorageBays); }
		}

		public IEnumerable<TemperatureStorageBay> UniversalStorageBays
		{
			// Universal means temperature controlled but not Voltron. The two sets never overlap.
			get { return TemperatureStorageBays.Where(tsb => tsb.IsTemperatureControlled && !tsb.IsVoltron); }
		}

		public IEnumerable<TemperatureStorageBay> VoltronStorageBays
		{
			get { return TemperatureStorageBays.Where(tsb => tsb.IsTemperatureControlled && tsb.IsVoltron); }
		}

		public IEnumerable<StorageBay> DispensableStorageBays
		{
			get
			{
				// One bay can be reached through several of these lists. Distinct collapses the
				// repeats so each bay is yielded once.
				return AmbientStorageBays.Concat(CoolingStorageBays).Concat(HeatingStorageBays).Concat(UniversalStorageBays).Concat(VoltronStorageBays).Distinct();
			}
		}

		public IEnumerable<HepaFilter> HepaFilters
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return _physicalObjects?.OfType<HepaFilter>();
				}
			}
		}

		public bool HasLights
		{
			get
			{
				// if we are missing the channel we cannot try controlling the lights.
				lock (_lockPhysicalObjects)
				{
					// Lights count as available only when both the input and the output channel
					// are configured. Either one missing reports false.
					return _calibrationValues.Channels.InputDigital(InputDigitalEnum.Lights, false).HasValue && _calibrationValues.Channels.OutputDigital(OutputDigitalEnum.Lights, false).HasValue;
				}
			}
		}

		public MicroplateStation GetMicroplateStationWithMicroplates(string stationName)
		{
			var microplateStation = MicroplateStations.FirstOrDefault(tmp => tmp.Name == stationName);
			// Returns null both when no station has this name and when the named station holds no
			// microplates.
			return microplateStation?.MicroplateCount > 0 ? microplateStation : null;
		}

		public MicroplateStation GetMicroplateStationWithMicroplates(MicroplateStationGroup microplateStationGroup)
		{
			lock (_lockPhysicalObjects)
			{
				// check for null and empty
				if (!microplateStationGroup.MicroplateStationNames.Any())
				{
					// An empty group yields null, not an empty result.
					return null;
				}

				// this sort ensures we start looking for a microplate to aspirate from the input hotel,
				// then decks (East, then West, then Center)
				var groupNames = microplateStationGroup.MicroplateStationNames.OrderBy(t => t);

				// get the first station in the group which has a microplate to dispense (it will be the first input hotel, or the first with microplates deck)
				MicroplateStation stationToAspirateFrom = null;
				// The order-by gives the starting preference, but the fullest station wins. The
				// comparison is strict, so on a tie the earlier name is kept. For example, counts
				// 3, 5, 5 in sorted order select the second station.
				foreach (var stationName in groupNames)
				{
					var station = GetMicroplateStationWithMicroplates(stationName);
					if (station != null)
					{
						// if we don't have a station yet, just set it.
						// otherwise, only use this station if it has more microplates than the station we already have
						if (stationToAspirateFrom == null || (stationToAspirateFrom.MicroplateCount < station.MicroplateCount))
						{
							stationToAspirateFrom = station;
						}
					}
				}

				return stationToAspirateFrom;
			}
		}


		public MicroplateStation GetMicroplateStationWithSpecificMicroplate(string microplateIdentifier, out List<string> identifiersAbove)
		{
			lock (_lockPhysicalObjects)
			{
				identifiersAbove = new List<string>();
				// identifiersAbove is assigned before any early return, so callers always receive
				// a list.
				if (string.IsNullOrEmpty(microplateIdentifier))
				{
					return null;
				}
				var microplateStation = MicroplateStations.FirstOrDefault(ms => ms.HasMicroplate(microplateIdentifier));
				// A station that holds the microplate is still rejected when the peek above it
				// fails. Null therefore also means "found but not reachable".
				if (microplateStation != null && !microplateStation.GetPeekAboveMicroplates(microplateIdentifier, out identifiersAbove))
				{
					return null;
				}
				return microplateStation;
			}
		}

		public List<MicroplateStation> GetMicroplateStationInputOutputComplement(MicroplateStationGroup microplateStationGroup, MicroplateStation station)
		{
			// based on the station's MicroplateStationType, we might want the matching input for the output and vice versa.
			MicroplateStationType inputOrOutputMicroplateStationType;
			// Only Input and Output stations have a complement. Any other type returns null, while
			// a station with no counterpart returns an empty list.
			if (station.MicroplateStationType == MicroplateStationType.Input)
			{
				inputOrOutputMicroplateStationType = MicroplateStationType.Output;
			}
			else if (station.MicroplateStationType == MicroplateStationType.Output)
			{
				inputOrOutputMicroplateStationType = MicroplateStationType.Input;
			}
			else
			{
				return null;
			}
			// first find the index of the station to move to in the MicroplateStationGroup's list

			int index;
			for (index = 0; index < microplateStationGroup.MicroplateStationNames.Count(); index++)
			{
				if (station.Name == microplateStationGroup.MicroplateStationNames[index])
				{
					break;
				}
			}

			// check to see if we aren't part of this group (the station we want to find its pair is not part of the microplate station group). 
			// In other words, we didn't find it.
			if (index == microplateStationGroup.MicroplateStationNames.Count())
			{
				return null;
			}

			// now go through all the microplate station groups, find the input/output station at the same index
			var pair = new List<MicroplateStation>();
			// Pairing is by list position. The station at the same index in every group, including
			// the caller's own group, is a candidate, and it is kept only if its type is the
			// opposite one. Groups shorter than the index are skipped.
			foreach (var microplateStationGroupDestination in MicroplateStationGroups)
			{
				// try to find a station at the same list index
				if (microplateStationGroupDestination.MicroplateStationNames.Count() > index)
				{
					var matchingIndexStationName = microplateStationGroupDestination.MicroplateStationNames[index];
					// get the thing:
					var matchingStation = MicroplateStations.FirstOrDefault(stn => stn.Name == matchingIndexStationName);
					// only include if the input/output type is the type we want (input if the passed in station is output, output if the passed in station is input)
					if (matchingStation.MicroplateStationType == inputOrOutputMicroplateStationType)
					{
						pair.Add(matchingStation);
					}
				}
			}
			return pair;
		}


		public MicroplateStation GetMicroplateStation(string stationName)
		{
			return MicroplateStations.FirstOrDefault(tmp => tmp.Name == stationName);
		}

		public MicroplateStation GetMicroplateStationWithRoom(string stationName)
		{
			var microplateStation = MicroplateStations.FirstOrDefault(tmp => tmp.Name == stationName);
			// With a missing station, both sides are null, the lifted comparison is false, and
			// null is returned. A full station (count equal to max) also returns null.
			return microplateStation?.MicroplateCount < microplateStation?.MaxMicroplateCount ? microplateStation : null;
		}

		public MicroplateStation GetMicroplateStationWithRoom(MicroplateStationGroup microplateStationGroup)
		{
			return GetMicroplateStationWithRoom(microplateStationGroup, microplateStationExclusionList: null);
		}

		public MicroplateStation GetMicroplateStationWithRoom(MicroplateStationGroup microplateStationGroup, MicroplateStation microplateStationExclusion)
		{
			// A single exclusion is wrapped in a list so that the list overload does the
			// filtering.
			return GetMicroplateStationWithRoom(microplateStationGroup, new List<MicroplateStation> { microplateStationExclusion });
		}

		public MicroplateStation GetMicroplateStationWithRoom(MicroplateStationGroup microplateStationGroup, List<MicroplateStation> microplateStationExclusionList)
		{
			lock (_lockPhysicalObjects)
			{
				// check for null and empty
				var microplateStationNames = microplateStationGroup.MicroplateStationNames;
				// An empty group yields null.
				if (!microplateStationNames.Any())
				{
					return null;
				}
				// there is a list of stations to exclude
				// only continue if it is neither null nor empty
				if (microplateStationExclusionList != null && microplateStationExclusionList.Any())
				{
					// convert the station list into name list
					var excludeList = microplateStationExclusionList.Select(t => t.Name).ToList();
					// from the microplateStationGroup list, only choose the ones not in the excludeList
					microplateStationNames = microplateStationNames.Where(stnName => !excludeList.Contains(stnName)).ToList();
				}

				// this sort ensures we start looking for an open station to dispense into the output hotel, then into the decks (East, then West, then Center)
				var groupNames = microplateStationNames.OrderBy(t => t);

				// get the first station in the group which has room for a microplate (it will be the first output hotel, or the first with room deck)
				MicroplateStation stationToDispenseInto = null;
				// Among stations with room, the emptiest one wins. The comparison is strict, so on
				// a tie the earlier sorted name is kept. For example, counts 2, 0, 0 select the
				// second station.
				foreach (var stationName in groupNames)
				{
					var station = GetMicroplateStationWithRoom(stationName);
					if (station == null)
					{
						continue;
					}

					// if we don't have a station yet, just set it.
					// otherwise, only use this station if it has fewer microplates than the station we already have
					if (stationToDispenseInto == null || (stationToDispenseInto.MicroplateCount > station.MicroplateCount))
					{
						stationToDispenseInto = station;
					}
				}

				return stationToDispenseInto;
			}
		}

		public IEnumerable<MicroplateStationGroup> MicroplateStationGroups
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return MicroplateStationGroupData.GetMicroplateStationGroups();
				}
			}
		}

		private IList<MicroplateStation> _microplateStations;
		public IEnumerable<MicroplateStation> MicroplateStations
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return _microplateStations;
				}
			}
		}

		public void ResetMicroplateStations()
		{
			lock (_lockPhysicalObjects)
			{
				var stations = MicroplateStationData.Instance.GetMicroplateStations();
				// The id is passed by ref through every station, so numbering continues across
				// stations instead of restarting per station.
				var id = 1; // start the microplate instance count at 1, because later the websites assume its starting at 1 and goes up from there
				if (stations.Any())
				{
					// The station width serves as the clustering tolerance, so stations whose Y
					// positions lie within one width fall into the same row.
					var heightDoesNotMatterWidth = stations[0].Width; //all silpuits are the same X width, so just pick one
					// Stations are grouped into rows by Y and ordered by X within each row. The
					// numbering therefore runs row by row, left to right in X.
					var clusters = Cluster<double, string>.Cluster1D(stations.Select<MicroplateStation, (double, string)>(station => (station.FirstMicroplateGripperLocation.XYZ.Y, station.Name)).ToList(), heightDoesNotMatterWidth);
					foreach (var cluster in clusters)
					{
						foreach (var (_, name) in cluster.OrderBy(t => stations.First(stn => stn.Name == t.Item2).FirstMicroplateGripperLocation.XYZ.X).ToList())
						{
							stations.FirstOrDefault(stn => stn.Name == name)?.ResetMicroplateInstances(ref id);
						}
					}
				}
				// The list is published only after every station's instances are renumbered, and
				// it replaces the previous list as a whole.
				_microplateStations = stations;
			}
		}

		public IEnumerable<Microplate> Microplates
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return MicroplateData.GetMicroplates();
				}
			}
		}

		public IEnumerable<WashStationPhysical> WashStations
		{
			get
			{
				// Each read builds new wrapper objects, so two reads never return the same
				// instances.
				var washStations = WashStationData.GetWashStations();
				var physWashStations = new List<WashStationPhysical>();
				foreach (var washStation in washStations)
				{
					physWashStations.Add(new WashStationPhysical(washStation, this));
				}
				return physWashStations;
			}
		}

		public WashStationPhysical WashStation(string washStationName)
		{
			return WashStations.FirstOrDefault(ws => ws.Station.Name == washStationName);
		}

		public IEnumerable<WasteStationPhysical> WasteStations
		{
			get
			{
				// As with wash stations, each read builds fresh wrappers.
				var wasteStations = WasteStationData.GetWasteStations();
				var physWasteStations = new List<WasteStationPhysical>();
				foreach (var wasteStation in wasteStations)
				{
					physWasteStations.Add(new WasteStationPhysical(wasteStation, this));
				}
				return physWasteStations;
			}
		}

		public WasteStationPhysical WasteStation(string wasteStationName)
		{
			return WasteStations.FirstOrDefault(ws => ws.Station.Name == wasteStationName);
		}

		public PhysicalSettings Settings { get; } = new PhysicalSettings();

		public WellPlate Plate => _calibrationValues?.PhysicalObjects?.WellPlates?.FirstOrDefault(p => p != null);

		public LightTower LightTower
		{
			get
			{
				// With no light tower bounding box calibrated, there is no light tower and null is
				// returned.
				if (_calibrationValues?.SingleCellStageProvider?.LightTowerCalibrationBoundingBox == null)
				{
					return null;
				}
				CalibrationBoundary boundary = _calibrationValues.SingleCellStageProvider.LightTowerCalibrationBoundingBox;
				// The tower sits at the boundary center with zero rotation on every axis.
				SixAxisPoint position = new SixAxisPoint(boundary.Center, new Point3d(0, 0, 0));
				return new LightTower(this, position, boundary.Size);
			}
		}

		public List<BehaviorBound> Gantry
		{
			get
			{
				// Null means the controller is not calibrated. An empty list means it is
				// calibrated with no bounds.
				if (_calibrationValues?.GantryController == null)
				{
					return null;
				}
				List<BehaviorBound> behaviors = new List<BehaviorBound>();
				// Each calibration entry is copied into a new BehaviorBound on every read, field
				// for field in constructor order.
				foreach (var calibration in _calibrationValues?.GantryController.BehaviorBounds)
				{
					behaviors.Add(new BehaviorBound(calibration.ToolType, calibration.CalibrationBoundingBox, calibration.CrossoverPoints, calibration.EntryPoints,
						calibration.StopsLinkGantryMovement, calibration.StopsBioStorageBotGantryMovement, calibration.StopsPickAndPlaceWorkflow, calibration.StopsMoveToHome,
						calibration.StopsImagerDoorMovement, calibration.StopsIncubatorDoorMovement, calibration.StopsMicroscopeDoorMovement, calibration.ImagerCALBETORIdentifier,
						calibration.IncubatorCALBETORIdentifier, calibration.MicroscopeCALBETORIdentifier));
				}
				return behaviors;
			}
		}

		public List<BehaviorBound> Imager
		{
			get
			{
				// Null when the imager controller is not calibrated. The copying follows the same
				// pattern as Gantry.
				if (_calibrationValues?.ImagerController == null)
				{
					return null;
				}
				List<BehaviorBound> behaviors = new List<BehaviorBound>();
				foreach (var calibration in _calibrationValues?.ImagerController.BehaviorBounds)
				{
					behaviors.Add(new BehaviorBound(calibration.ToolType, calibration.CalibrationBoundingBox, calibration.CrossoverPoints, calibration.EntryPoints,
						calibration.StopsLinkGantryMovement, calibration.StopsBioStorageBotGantryMovement, calibration.StopsPickAndPlaceWorkflow, calibration.StopsMoveToHome,
						calibration.StopsImagerDoorMovement, calibration.StopsIncubatorDoorMovement, calibration.StopsMicroscopeDoorMovement, calibration.ImagerCALBETORIdentifier,
						calibration.IncubatorCALBETORIdentifier, calibration.MicroscopeCALBETORIdentifier));
				}
				return behaviors;
			}
		}

		public List<BehaviorBound> Incubator
		{
			get
			{
				// Null when the incubator controller is not calibrated. The copying follows the
				// same pattern as Gantry.
				if (_calibrationValues?.IncubatorController == null)
				{
					return null;
				}
				List<BehaviorBound> behaviors = new List<BehaviorBound>();
				foreach (var calibration in _calibrationValues?.IncubatorController.BehaviorBounds)
				{
					behaviors.Add(new BehaviorBound(calibration.ToolType, calibration.CalibrationBoundingBox, calibration.CrossoverPoints, calibration.EntryPoints,
						calibration.StopsLinkGantryMovement, calibration.StopsBioStorageBotGantryMovement, calibration.StopsPickAndPlaceWorkflow, calibration.StopsMoveToHome,
						calibration.StopsImagerDoorMovement, calibration.StopsIncubatorDoorMovement, calibration.StopsMicroscopeDoorMovement, calibration.ImagerCALBETORIdentifier,
						calibration.IncubatorCALBETORIdentifier, calibration.MicroscopeCALBETORIdentifier));
				}
				return behaviors;
			}
		}

		public List<BehaviorBound> Microscope
		{
			get
			{
				// Null when the microscope controller is not calibrated. The copying follows the
				// same pattern as Gantry.
				if (_calibrationValues?.MicroscopeController == null)
				{
					return null;
				}
				List<BehaviorBound> behaviors = new List<BehaviorBound>();
				foreach (var calibration in _calibrationValues?.MicroscopeController.BehaviorBounds)
				{
					behaviors.Add(new BehaviorBound(calibration.ToolType, calibration.CalibrationBoundingBox, calibration.CrossoverPoints, calibration.EntryPoints,
						calibration.StopsLinkGantryMovement, calibration.StopsBioStorageBotGantryMovement, calibration.StopsPickAndPlaceWorkflow, calibration.StopsMoveToHome,
						calibration.StopsImagerDoorMovement, calibration.StopsIncubatorDoorMovement, calibration.StopsMicroscopeDoorMovement, calibration.ImagerCALBETORIdentifier,
						calibration.IncubatorCALBETORIdentifier, calibration.MicroscopeCALBETORIdentifier));
				}
				return behaviors;
			}
		}

		public List<BehaviorBound> BioStorageBot
		{
			get
			{
				// Null when the BioStorageBot controller is not calibrated. The copying follows
				// the same pattern as Gantry.
				if (_calibrationValues?.BioStorageBotController == null)
				{
					return null;
				}
				List<BehaviorBound> behaviors = new List<BehaviorBound>();
				foreach (var calibration in _calibrationValues?.BioStorageBotController.BehaviorBounds)
				{
					behaviors.Add(new BehaviorBound(calibration.ToolType, calibration.CalibrationBoundingBox, calibration.CrossoverPoints, calibration.EntryPoints,
						calibration.StopsLinkGantryMovement, calibration.StopsBioStorageBotGantryMovement, calibration.StopsPickAndPlaceWorkflow, calibration.StopsMoveToHome,
						calibration.StopsImagerDoorMovement, calibration.StopsIncubatorDoorMovement, calibration.StopsMicroscopeDoorMovement, calibration.ImagerCALBETORIdentifier,
						calibration.IncubatorCALBETORIdentifier, calibration.MicroscopeCALBETORIdentifier));
				}
				return behaviors;
			}
		}

		public StorageBayIsland StorageBayIsland
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					// First throws when no island exists. Null comes back only when the object
					// collection itself is null.
					return _physicalObjects?.OfType<StorageBayIsland>().First();
				}
			}
		}

		public Cage Cage
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					// First throws when no cage exists. Null comes back only when the object
					// collection itself is null.
					return _physicalObjects?.OfType<Cage>().First();
				}
			}
		}

		public IEnumerable<Tool> Tools
		{
			get
			{
				lock (_lockPhysicalObjects)
				{
					return _physicalObjects?.OfType<Tool>();
				}
			}
		}

		private readonly object _temperatureControlShutoffLock = new object();
		private DateTime? _temperatureControlShutoffTime;
		/// <summary>
		/// The interval is in seconds.
		/// </summary>
		private const double TemperatureControlShutoffMonitorInterval = 1.0; //seconds

	}
}
