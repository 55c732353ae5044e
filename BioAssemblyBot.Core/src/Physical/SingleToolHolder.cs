/*
 * Keeps track of the tool held in a single holder, and turns a raw analog reading into a tool type
 * plus an optional per-tool identifier. When the constructor gets an identification channel, it
 * copies calibration data into fields grouped by tool type: lists of entries that carry their own
 * identifiers, and single type-level entries. IdentifyToolType converts the reading to volts and
 * tests those fields in a fixed order, unique-id lists first, so the first matching window decides
 * the result. The provider's enabled tool types then filter that result. All reads and writes of
 * the held tool go through one shared lock object, and AddTool and RemoveTool raise
 * OnToolHolderToolIdentifiedEvent while holding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Identification;
using BioAssemblyBot.Core.Calibration.Gpio;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// IsReference = true makes the serializer keep object identity, so the cycle formed by the
    /// holder and its tool's ToolHolder back-reference is written as references instead of being
    /// nested again.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SingleToolHolder : PhysicalObject, IToolHolder
    {
        /// <summary>
        /// Logger named after the declaring type, which is found by reflection on the current
        /// method.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        #region Fields with DataMembers

        /// <summary>
        /// An object to lock on when interacting with the tool.
        /// </summary>
        [DataMember]
        private readonly object _toolLockObject = new object();

        /// <summary>
        /// This member stores a reference to the tool held in this tool holder.
        /// </summary>
        [DataMember]
        private Tool _toolHeld;

        /// <summary>
        /// Each unique-id list holds every calibration entry of one tool type, and each entry's Ids
        /// carry their own identifier. The lists are filled only when an identification channel is
        /// given; otherwise they stay null, and InUniqueIdRange treats null as no match.
        /// </summary>
        [DataMember]
        private List<ToolUniqueIdentification> _ambientRingLight365ToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _ambientRingLight405ToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _ambientSingleCellToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _coolingV2ToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _heatingToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _heatedRingLight365ToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _heatedRingLight405ToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _heatingV2ToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _voltronToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _ambientDualTipToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _ambientTissueGripperToolUniqueIds;

        [DataMember]
        private List<ToolUniqueIdentification> _ambientPipette8ChannelToolUniqueIds;

        /// <summary>
        /// Each ToolIdentification field holds the first calibration entry for one tool type, or
        /// null when there is none; InIdRange returns false for null. Being readonly, these fields
        /// can be set only in the constructor.
        /// </summary>
        [DataMember]
        private readonly ToolIdentification _ambientToolId;

        [DataMember]
        private readonly ToolIdentification _ambientLargeCapacityToolId;

        [DataMember]
        private readonly ToolIdentification _ambientDualDispenseToolId;

        [DataMember]
        private readonly ToolIdentification _ambientLightHead278ToolId;

        [DataMember]
        private readonly ToolIdentification _ambientLightHead365ToolId;

        [DataMember]
        private readonly ToolIdentification _ambientLightHead385ToolId;

        [DataMember]
        private readonly ToolIdentification _ambientLightHead400ToolId;

        [DataMember]
        private readonly ToolIdentification _ambientMechanicalDispenseToolId;

        [DataMember]
        private readonly ToolIdentification _ambientMechanicalDispenseCustomToolId;

        [DataMember]
        private readonly ToolIdentification _ambientPipetteToolId;

        [DataMember]
        private readonly ToolIdentification _ambientPipette8ChannelToolId;

        [DataMember]
        private readonly ToolIdentification _ambientViproHead500ToolId;

        [DataMember]
        private readonly ToolIdentification _ambientSingleCellToolId;

        [DataMember]
        private readonly ToolIdentification _coolingToolId;

        [DataMember]
        private readonly ToolIdentification _coolingV2ToolId;

        [DataMember]
        private readonly ToolIdentification _displacementSensorToolId;

        [DataMember]
        private readonly ToolIdentification _heatingToolId;

        [DataMember]
        private readonly ToolIdentification _heatingRingLight365ToolId;

        [DataMember]
        private readonly ToolIdentification _heatingRingLight405ToolId;

        [DataMember]
        private readonly ToolIdentification _heatingV2ToolId;

        [DataMember]
        private readonly ToolIdentification _mechanicalPickAndPlaceToolId;

        [DataMember]
        private readonly ToolIdentification _probeToolId;

        [DataMember]
        private readonly ToolIdentification _heatingCoolingToolId;

        [DataMember]
        private readonly ToolIdentification _ambientDualTipToolId;

        [DataMember]
        private readonly ToolIdentification _ambientPuredyneKitBToolId;

        /// <summary>
        /// The object passed to the constructor as the controller of this holder; it is stored and
        /// serialized with the holder.
        /// </summary>
        [DataMember]
        public PhysicalObject ControllingPhysicalObject;

        #endregion
        #region Events

        /// <summary>
        /// Raised by every AddTool and RemoveTool call, on the calling thread and while the tool
        /// lock is held.
        /// </summary>
        public event EventHandler<ToolHolderToolIdentifiedEventArgs> OnToolHolderToolIdentifiedEvent;

        #endregion
        #region Properties

        /// <summary>
        /// The analog input used for identification. When it is null at construction, none of the
        /// identification fields are loaded.
        /// </summary>
        [DataMember]
        public InputAnalogEnum? ToolIdentificationChannel { get; set; }

        #endregion
        #region Public Methods

        /// <summary>
        /// Rertrieves the tool currently held within the tool holder.
        /// </summary>
        /// <returns>The currently held tool.</returns>
        public Tool CurrentTool(bool delay = true)
        {
            // Blocks the calling thread for 500 ms before reading; pass false to read at once.
            if (delay)
            {
                System.Threading.Thread.Sleep(500);
            }
            // The lock makes the read wait for any AddTool or RemoveTool in progress, so it sees
            // the holder's state before or after the change, never during it.
            lock (_toolLockObject)
            {
                return _toolHeld;
            }
        }

        /// <summary>
        /// Rertrieves the tool currently held within the tool holder.
        /// </summary>
        /// <returns>The currently held tool.</returns>
        public async Task<Tool> CurrentToolAsync(bool delay = true, System.Threading.CancellationToken cancelToken = default)
        {
            if (delay)
            {
                // A token cancelled before or during the wait throws instead of returning the
                // tool. ConfigureAwait(false) lets the read run on a thread-pool thread.
                await Task.Delay(500, cancelToken).ConfigureAwait(false);
            }
            lock (_toolLockObject)
            {
                return _toolHeld;
            }
        }

        /// <summary>
        /// True when any tool is held. The delay length is set by the caller, and without
        /// ConfigureAwait the continuation resumes on the captured context.
        /// </summary>
        public async Task<bool> HasTool(bool delay = true, int delayTimeMs = 500)
        {
            if (delay) await Task.Delay(delayTimeMs);
            lock (_toolLockObject)
            {
                return _toolHeld != null;
            }
        }

        /// <summary>
        /// Sets this tool holder to be the tool holder of the tool.
        /// </summary>
        public virtual void AddTool(Tool tool)
        {
            lock (_toolLockObject)
            {
                // A null tool throws before any field or the event is touched, so the holder keeps
                // whatever it held before.
                _toolHeld = tool ?? throw new Exception("Cannot add a null tool to the tool holder.");
                // Sets the tool's back-reference so the tool can reach this holder.
                tool.ToolHolder = this;
                // Listeners receive the type and Identifier of the tool just added, built while
                // the lock is still held.
                OnToolHolderToolIdentifiedEvent?.Invoke(this, new ToolHolderToolIdentifiedEventArgs(new ToolIdentifier(_toolHeld.ToolType, _toolHeld.Identifier)));
            }
        }

        /// <summary>
        /// The argument is not consulted; whatever tool is currently held is removed.
        /// </summary>
        public virtual void RemoveTool(Tool tool)
        {
            RemoveTool();
        }

        public virtual void RemoveTool()
        {
            lock (_toolLockObject)
            {
                // The null check lets RemoveTool be called on an empty holder; the event below is
                // raised in either case.
                if (_toolHeld != null)
                {
                    _toolHeld.ToolHolder = null;
                    _toolHeld = null;
                }
                // ToolType.Unknown with a null identifier tells listeners that the holder is now
                // empty.
                OnToolHolderToolIdentifiedEvent?.Invoke(this, new ToolHolderToolIdentifiedEventArgs(new ToolIdentifier(ToolType.Unknown, default(Guid?))));
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// The provider goes to the base class, and the identification lookups below read it
        /// through PhysicalProvider.
        /// </summary>
        public SingleToolHolder(PhysicalObject controllingPhysicalObject, InputAnalogEnum? toolInputIdentificationChannel, IPhysicalProvider physicalProvider) : base(physicalProvider)
        {
            // A provider is required only when identification is configured; with no channel, a
            // null provider is accepted.
            if (toolInputIdentificationChannel != null && physicalProvider == null)
            {
                throw new Exception("Must provided a Physical provider instance to configure the device driver.");
            }

            ControllingPhysicalObject = controllingPhysicalObject;
            ToolIdentificationChannel = toolInputIdentificationChannel;

            // Without a channel, every identification field stays null.
            if (toolInputIdentificationChannel == null)
                return;

            // A missing UniqueTools collection is treated as empty, so each list below becomes
            // empty rather than null.
            var uniqueTools = PhysicalProvider.CalibrationValues.Identification.UniqueTools ?? new List<ToolUniqueIdentification>();

            // Each list keeps all entries of its type in calibration order, and InUniqueIdRange
            // searches them in that same order.
            _ambientRingLight365ToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.AmbientRingLight365).ToList();
            _ambientRingLight405ToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.AmbientRingLight405).ToList();
            _ambientSingleCellToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.AmbientSingleCell).ToList();
            _coolingV2ToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.CoolingV2).ToList();
            _heatingToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.Heating).ToList();
            _heatedRingLight365ToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.HeatingRingLight365).ToList();
            _heatedRingLight405ToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.HeatingRingLight405).ToList();
            _heatingV2ToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.HeatingV2).ToList();
            _voltronToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.Voltron).ToList();
            _ambientDualTipToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.AmbientDualTip).ToList();
            _ambientTissueGripperToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.AmbientTissueGripper).ToList();
            _ambientPipette8ChannelToolUniqueIds = uniqueTools.Where(x => x.ToolType == ToolType.AmbientPipette8Channel).ToList();

            // FirstOrDefault keeps only the first entry of each type and yields null when no entry
            // has that type; later entries of the same type are ignored.
            _ambientToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.Ambient);
            _ambientLargeCapacityToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientLargeCapacity);
            _ambientDualDispenseToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientDualDispense);
            _ambientLightHead278ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientLightHead278);
            _ambientLightHead365ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientLightHead365);
            _ambientLightHead385ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientLightHead385);
            _ambientLightHead400ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientLightHead400);
            _ambientMechanicalDispenseToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientMechanicalDispense);
            _ambientMechanicalDispenseCustomToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientMechanicalDispenseCustom);
            _ambientPipetteToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientPipette);
            _ambientPipette8ChannelToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientPipette8Channel);
            _ambientSingleCellToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientSingleCell);
            _ambientViproHead500ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientViproHead500);
            _coolingToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.Cooling);
            _coolingV2ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.CoolingV2);
            _displacementSensorToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.DisplacementSensor);
            _heatingToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.Heating);
            _heatingRingLight365ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.HeatingRingLight365);
            _heatingRingLight405ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.HeatingRingLight405);
            _heatingV2ToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.HeatingV2);
            _mechanicalPickAndPlaceToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.MechanicalPickAndPlace);
            _probeToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.Probe);
            _heatingCoolingToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.HeatingCooling);
            _ambientDualTipToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientDualTip);
            _ambientPuredyneKitBToolId = PhysicalProvider.CalibrationValues.Identification.Tools.FirstOrDefault(x => x.ToolType == ToolType.AmbientPuredyneKitB);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Both bounds are exclusive. With reference 5.0 and range 0.2, readings strictly between
        /// 4.8 and 5.2 match, while exactly 4.8 or 5.2 do not.
        /// </summary>
        private static bool InVoltageRange(float volts, float referenceVolts, float range)
        {
            return (volts > referenceVolts - range && volts < referenceVolts + range);
        }

        /// <summary>
        /// Walks every entry and every Id within it, and returns the Identifier of the first Id
        /// whose window contains the reading.
        /// </summary>
        private static bool InUniqueIdRange(List<ToolUniqueIdentification> uniqueIdentifiers, float volts, out Guid? toolIdentifier)
        {
            // The out value must be set on every path, so it starts as null and stays null when
            // nothing matches.
            toolIdentifier = default(Guid?);

            // A null list, left by a constructor that had no channel, counts as no match.
            if (uniqueIdentifiers == null)
                return false;

            foreach (var tool in uniqueIdentifiers)
            {
                foreach (var id in tool.Ids)
                {
                    // BadVoltage is a second reference voltage that uses the same Range, and 0
                    // turns it off. With Voltage 3.0, BadVoltage 6.0 and Range 0.1, both 3.05 and
                    // 5.95 match.
                    if (InVoltageRange(volts, id.Voltage, id.Range) || (id.BadVoltage != 0 && InVoltageRange(volts, id.BadVoltage, id.Range)))
                    {
                        toolIdentifier = id.Identifier;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the reading against a single type-level entry, and decides the identifier from
        /// how many tools of that type the provider defines.
        /// </summary>
        private static bool InIdRange(ToolIdentification id, float volts, int numToolsDefined, out Guid? toolIdentifier)
        {
            toolIdentifier = default(Guid?);

            // A type with no calibration entry never matches.
            if (id == null)
                return false;

            if (!(InVoltageRange(volts, id.Voltage, id.Range) || (id.BadVoltage != 0 && InVoltageRange(volts, id.BadVoltage, id.Range))))
                return false;

            // With more than one tool of this type defined, one type-level voltage cannot tell
            // them apart, so the identifier stays null. With zero or one, each call creates a new
            // random Guid, so identifying the same tool twice gives different identifiers.
            if (numToolsDefined > 1)
                toolIdentifier = default(Guid?);
            else
                toolIdentifier = Guid.NewGuid();

            return true;
        }

        #endregion

        #region Tool Identification

        /// <summary>
        /// Example: a signal of 512 becomes 5.12 V, which is then compared against each window in
        /// the order below.
        /// </summary>
        public virtual ToolIdentifier IdentifyToolType(ushort signal)
        {
            //all of this garbage uses floats to ensure that we don't hit any undefined behavior when casting between ulong and float

            //downshift by 100 to convert from a 14-bit resolution on a 10V range
            var volts = signal / 100f;

            // Stays Unknown when no branch matches.
            var toolType = ToolType.Unknown;

            // Every call below assigns the out value. When no branch matches, the last call
            // evaluated has set it to null.
            Guid? toolIdentifier;

            // Unique-id lists come before type-level entries, so a tool with its own calibrated id
            // gets that id rather than a type-level one. Within the chain the first matching
            // window wins, so overlapping windows resolve to the earlier branch. Each type-level
            // branch evaluates its provider Count() as an argument, even when its identification
            // field is null.
            if (InUniqueIdRange(_ambientRingLight365ToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.AmbientRingLight365;
            else if (InUniqueIdRange(_ambientRingLight405ToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.AmbientRingLight405;
            else if (InUniqueIdRange(_heatingToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.Heating;
            else if (InUniqueIdRange(_heatedRingLight365ToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.HeatingRingLight365;
            else if (InUniqueIdRange(_heatedRingLight405ToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.HeatingRingLight405;
            else if (InUniqueIdRange(_heatingV2ToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.HeatingV2;
            else if (InUniqueIdRange(_coolingV2ToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.CoolingV2;
            else if (InUniqueIdRange(_voltronToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.Voltron;
            else if (InUniqueIdRange(_ambientSingleCellToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.AmbientSingleCell;
            else if (InUniqueIdRange(_ambientDualTipToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.AmbientDualTip;
            else if (InUniqueIdRange(_ambientTissueGripperToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.AmbientTissueGripper;
            else if (InUniqueIdRange(_ambientPipette8ChannelToolUniqueIds, volts, out toolIdentifier))
                toolType = ToolType.AmbientPipette8Channel;
            else if (InIdRange(_heatingToolId, volts, PhysicalProvider.HeatingTools.Count(), out toolIdentifier))
                toolType = ToolType.Heating;
            else if (InIdRange(_heatingRingLight365ToolId, volts, PhysicalProvider.HeatingRingLight365Tools.Count(), out toolIdentifier))
                toolType = ToolType.HeatingRingLight365;
            else if (InIdRange(_heatingRingLight405ToolId, volts, PhysicalProvider.HeatingRingLight405Tools.Count(), out toolIdentifier))
                toolType = ToolType.HeatingRingLight405;
            else if (InIdRange(_heatingRingLight405ToolId, volts, PhysicalProvider.HeatingRingLight405Tools.Count(), out toolIdentifier))
                toolType = ToolType.HeatingRingLight405;
            else if (InIdRange(_heatingV2ToolId, volts, PhysicalProvider.HeatingV2Tools.Count(), out toolIdentifier))
                toolType = ToolType.HeatingV2;
            else if (InIdRange(_ambientToolId, volts, PhysicalProvider.AmbientTools.Count(), out toolIdentifier))
                toolType = ToolType.Ambient;
            else if (InIdRange(_ambientLargeCapacityToolId, volts, PhysicalProvider.AmbientLargeCapacityTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientLargeCapacity;
            else if (InIdRange(_ambientDualDispenseToolId, volts, PhysicalProvider.AmbientDualDispenseTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientDualDispense;
            else if (InIdRange(_ambientPipetteToolId, volts, PhysicalProvider.AmbientPipetteTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientPipette;
            else if (InIdRange(_ambientPipette8ChannelToolId, volts, PhysicalProvider.AmbientPipette8ChannelTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientPipette8Channel;
            else if (InIdRange(_ambientSingleCellToolId, volts, PhysicalProvider.AmbientSingleCellTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientSingleCell;
            else if (InIdRange(_ambientLightHead278ToolId, volts, PhysicalProvider.AmbientLightHead278Tools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientLightHead278;
            else if (InIdRange(_ambientLightHead365ToolId, volts, PhysicalProvider.AmbientLightHead365Tools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientLightHead365;
            else if (InIdRange(_ambientLightHead385ToolId, volts, PhysicalProvider.AmbientLightHead385Tools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientLightHead385;
            else if (InIdRange(_ambientLightHead400ToolId, volts, PhysicalProvider.AmbientLightHead400Tools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientLightHead400;
            else if (InIdRange(_ambientMechanicalDispenseToolId, volts, PhysicalProvider.AmbientMechanicalDispenseTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientMechanicalDispense;
            else if (InIdRange(_ambientMechanicalDispenseCustomToolId, volts, PhysicalProvider.AmbientMechanicalDispenseCustomTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientMechanicalDispenseCustom;
            else if (InIdRange(_ambientViproHead500ToolId, volts, PhysicalProvider.AmbientViproHead500Tools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientViproHead500;
            else if (InIdRange(_displacementSensorToolId, volts, PhysicalProvider.DisplacementSensorTools.Count(), out toolIdentifier))
                toolType = ToolType.DisplacementSensor;
            else if (InIdRange(_coolingToolId, volts, PhysicalProvider.CoolingTools.Count(), out toolIdentifier))
                toolType = ToolType.Cooling;
            else if (InIdRange(_coolingV2ToolId, volts, PhysicalProvider.CoolingV2Tools.Count(), out toolIdentifier))
                toolType = ToolType.CoolingV2;
            else if (InIdRange(_mechanicalPickAndPlaceToolId, volts, PhysicalProvider.MechanicalPickAndPlaceTools.Count(), out toolIdentifier))
                toolType = ToolType.MechanicalPickAndPlace;
            else if (InIdRange(_probeToolId, volts, PhysicalProvider.ProbeTools.Count(), out toolIdentifier))
                toolType = ToolType.Probe;
            else if (InIdRange(_heatingCoolingToolId, volts, PhysicalProvider.HeatingCoolingTools.Count(), out toolIdentifier))
                toolType = ToolType.HeatingCooling;
            else if (InIdRange(_ambientDualTipToolId, volts, PhysicalProvider.AmbientDualTipTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientDualTip;
            else if (InIdRange(_ambientPuredyneKitBToolId, volts, PhysicalProvider.AmbientPuredyneKitBTools.Count(), out toolIdentifier))
                toolType = ToolType.AmbientPuredyneKitB;

            // With no tool-type list on the provider, any match is reported as Unknown.
            if (PhysicalProvider.ToolTypes == null)
            {
                toolType = ToolType.Unknown;
            }
            else if (!PhysicalProvider.ToolTypes.Any(x => x == toolType))
            {
                // A matched type that is not in the provider's ToolTypes is also reported as
                // Unknown.
                toolType = ToolType.Unknown;
            }

            // The identifier found above is returned even when the type was reset to Unknown, so a
            // non-null identifier can come with an Unknown type.
            return new ToolIdentifier(toolType, toolIdentifier);
        }
        #endregion
    }
}
