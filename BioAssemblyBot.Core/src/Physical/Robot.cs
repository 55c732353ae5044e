/*
 * Models a robot arm whose tool holder identifies the mounted tool, after which the robot's
 * configured digital outputs are switched to a fixed pattern for that tool type. The protected
 * constructor checks the tool output channels against the machine's model series and stores the
 * robot provider, microcontroller and GPIO manager. It then builds the heating/cooling channel
 * list for the installed tools and creates the tool holder. InitializeToolHolder subscribes to the
 * holder's identification event. Each event resolves the channel array through
 * GetToolDigitalOutputChannels and writes the pattern through SetDigitalOutput and
 * SetDigitalOutputs; ShutdownToolHolder or the finalizer removes the subscription. Speed and
 * precision limits are left to subclasses, and health and arm-flip queries go through the robot
 * provider.
 */
namespace BioAssemblyBot.Core.Physical
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using Calbetor.Data.Injection;
    using BioAssemblyBot.Core.Calibration.Gpio;
    using BioAssemblyBot.Core.Gpio;
    using BioAssemblyBot.Core.Microcontroller;
    using BioAssemblyBot.Core.Physical.Robots;
    using BioAssemblyBot.Core.Provider;
    using BioAssemblyBot.Core.Temperature;
    using log4net;
    using CalibrationValues = Calibration.CalibrationValues;

    /// <summary>
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(JointedArmRobot))]
    [KnownType(typeof(EpsonC4))]
    public class Robot : PhysicalObject, IRobot
    {
        /// <summary>
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(Robot));

        /// <summary>
        /// </summary>
        private int _number;

        /// <summary>
        /// </summary>
        private RobotTemperatureToolHolder _toolHolder;

        /// <summary>
        /// </summary>
        private IGpioManager _io;

        /// <summary>
        /// </summary>
        private IMicrocontroller _microcontroller;

        /// <summary>
        /// </summary>
        protected IRobotProvider _robotProvider;

        /// <summary>
        /// </summary>
        /// <param name="robotProvider">
        /// </param>
        /// <param name="robotType">
        /// </param>
        /// <param name="controllerType">
        /// </param>
        /// <param name="microcontroller">
        /// </param>
        /// <param name="io">
        /// </param>
        /// <param name="toolInputIdentificationEnum">
        /// </param>
        /// <param name="toolOutputPowerChannel1">
        /// </param>
        /// <param name="toolOutputPowerChannel2">
        /// </param>
        /// <param name="toolOutputPowerChannel3">
        /// </param>
        /// <param name="toolOutputPowerChannel4">
        /// </param>
        /// <param name="toolOutputPowerChannel5">
        /// </param>
        /// <param name="heatingCoolingToolPlcUpdateApplied">
        /// </param>
        /// <param name="robotMountingBase">
        /// </param>
        /// <param name="robotFlip">
        /// </param>
        /// <param name="calibrationValues">
        /// </param>
        protected Robot(
           IPhysicalProvider physical, IRobotProvider robotProvider, RobotType robotType, RobotControllerType controllerType, 
            IMicrocontroller microcontroller, IGpioManager io, InputAnalogEnum? toolInputIdentificationEnum,
            OutputDigitalEnum? toolOutputPowerChannel1, OutputDigitalEnum? toolOutputPowerChannel2, 
            OutputDigitalEnum? toolOutputPowerChannel3, OutputDigitalEnum? toolOutputPowerChannel4,
            OutputDigitalEnum? toolOutputPowerChannel5, bool heatingCoolingToolPlcUpdateApplied,
            RobotMountingBase robotMountingBase, RobotFlip robotFlip, CalibrationValues calibrationValues)
            : base(physical)
        {
            // The accepted channel layout depends on the model series, and any series not listed
            // throws NotImplementedException, so a new series needs a case here before a robot can
            // be built for it. Channels 4 and 5 are only checked for the two QuaviDexLink layouts.
            switch (physical.ModelSeries)
            {
                case ModelSeries.Series200:
                case ModelSeries.Series400:
                case ModelSeries.Series500:
                    // Channels 1 to 3 must all be present for these series, while channels 4 and 5
                    // stay optional here; GetToolDigitalOutputChannels later rejects a channel 5
                    // that is set without channel 4.
                    if (toolOutputPowerChannel1 == null || toolOutputPowerChannel2 == null || toolOutputPowerChannel3 == null)
                    {
                        throw new Exception($"{physical.ModelSeries} requires 3 tool digital outputs to be specified. " +
                            $"But received {toolOutputPowerChannel1}/{toolOutputPowerChannel2}/{toolOutputPowerChannel3}");
                    }
                    break;

                case ModelSeries.SeriesQuaviDexLinkLayoutA:
                case ModelSeries.SeriesQuaviDexLinkLayoutB:
                    // QuaviDexLink layouts take no tool outputs at all, so
                    // GetToolDigitalOutputChannels returns null for them and tool identification
                    // never changes any output on these machines.
                    if (toolOutputPowerChannel1 != null || toolOutputPowerChannel2 != null || 
                        toolOutputPowerChannel3 != null || toolOutputPowerChannel4 != null || toolOutputPowerChannel5 != null)
                    {
                        throw new Exception($"{physical.ModelSeries} cannot have any tool digital outputs to be specified. " +
                            $"But received {toolOutputPowerChannel1}/{toolOutputPowerChannel2}/{toolOutputPowerChannel3}" +
                            $"/{toolOutputPowerChannel4}/{toolOutputPowerChannel5}");
                    }
                    break;

                case ModelSeries.Series200ClickWell:
                    // This condition throws unless channels 1, 2 and 3 are all set, only
                    // channel 3 is set, or none is set. For example, 1/2/3 set passes, only 3 set
                    // passes, and none set passes.
                    if ((toolOutputPowerChannel1 != null || toolOutputPowerChannel2 != null || toolOutputPowerChannel3 != null) &&
                        (toolOutputPowerChannel1 == null || toolOutputPowerChannel2 == null || toolOutputPowerChannel3 == null) &&
                        (toolOutputPowerChannel1 != null || toolOutputPowerChannel2 != null || toolOutputPowerChannel3 == null))
                    {
                        throw new Exception($"{physical.ModelSeries} requires 3 tool digital outputs to be specified (or None). But received " +
                            $"{toolOutputPowerChannel1}/{toolOutputPowerChannel2}/{toolOutputPowerChannel3}");
                    }
                    break;

                default:
                    throw new NotImplementedException($"Unknown tool output mapping for robot model series {physical.ModelSeries}");
            }

            // Only channel 1 is tested, so a channel-3-only layout without a microcontroller logs
            // no warning. With channels 1 to 3 set and no microcontroller the robot is still
            // built, but GetToolDigitalOutputChannels then returns null, so identified tools never
            // switch any outputs.
            if (toolOutputPowerChannel1 != null && microcontroller == null)
            {
                this._log.Warn("This robot has tool configured to be powered by channels on its MCU, yet robot is missing this microcontroller. " +
                    "Make sure that you are not trying to power tool.");
            }

            // The provider is linked back to this robot here, and CanFlipArm later reaches Flip
            // through _robotProvider.Robot. A null robotProvider fails at this point with a
            // NullReferenceException, after the channel validation has already passed.
            this._robotProvider = robotProvider;
            this._robotProvider.Robot = this;
            this._microcontroller = microcontroller;
            this._io = io;

            // The tool channels, mounting base and flip are stored before the heat/cool builders
            // and the tool holder receive this instance, so both see the final channel layout.
            // RobotType, ControllerType and HeatingCoolingToolPlcUpdateApplied are assigned only
            // at the end and still hold their defaults while those run.
            this.ToolDigitalOutputChannel1 = toolOutputPowerChannel1;
            this.ToolDigitalOutputChannel2 = toolOutputPowerChannel2;
            this.ToolDigitalOutputChannel3 = toolOutputPowerChannel3;
            this.ToolDigitalOutputChannel4 = toolOutputPowerChannel4;
            this.ToolDigitalOutputChannel5 = toolOutputPowerChannel5;

            this.ToolInputIdentification = toolInputIdentificationEnum;

            this.MountingBase = robotMountingBase;
            this.Flip = robotFlip;

            // One list instance is handed by ref to each builder whose tool type is installed, in
            // the fixed order of the checks below. Whatever it holds afterwards goes to the tool
            // holder, and with no matching tools it stays empty.
            var heaterCoolerListBuilder = new List<TemperatureChannelMode>();

            // Each check scans all of physical.Tools, so a tool type that is installed several
            // times still triggers its builder only once.
            if (physical.Tools.Any(tool => tool.ToolType == ToolType.HeatingRingLight365))
            {
                HeatCoolChannelListBuilder.GetHeatCoolChamb365List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.HeatingRingLight405))
            {
                HeatCoolChannelListBuilder.GetHeatCoolChamb405List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.AmbientLightHead278))
            {
                HeatCoolChannelListBuilder.GetHeatCoolAmbientChamb278List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.AmbientLightHead365))
            {
                HeatCoolChannelListBuilder.GetHeatCoolAmbientChamb365List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.AmbientLightHead385))
            {
                HeatCoolChannelListBuilder.GetHeatCoolAmbientChamb385List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.AmbientLightHead400))
            {
                HeatCoolChannelListBuilder.GetHeatCoolAmbientChamb400List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.AmbientViproHead500))
            {
                HeatCoolChannelListBuilder.GetHeatCoolAmbientViproHead500List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            if (physical.Tools.Any(tool => tool.ToolType == ToolType.AmbientRingLight365))
            {
                HeatCoolChannelListBuilder.GetHeatCoolAmbientRingLight365List(calibrationValues, this, ref heaterCoolerListBuilder);
            }

            // The tool holder is created for every robot built through this constructor, but its
            // tool changes reach this class only after InitializeToolHolder has subscribed to its
            // event.
            this._toolHolder = new RobotTemperatureToolHolder(this, physical, toolInputIdentificationEnum, heaterCoolerListBuilder, io, calibrationValues);

            this.RobotType = robotType;
            this.ControllerType = controllerType;
            this.HeatingCoolingToolPlcUpdateApplied = heatingCoolingToolPlcUpdateApplied;
        }

        /// <summary>
        /// </summary>
        public Robot()
            : base(null)
        {
        }

        /// <summary>
        /// Gets or sets Number.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public int Number
        {
            // Number carries XmlIgnore and no DataMember, so neither the XML serializer nor the
            // data contract serializer writes it; the value lives only in _number for the life of
            // the object.
            get
            {
                return this._number;
            }
            set
            {
                this._number = value;
            }
        }

        /// <summary>
        /// Gets or sets RobotType.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlAttribute]
        public RobotType RobotType { get; set; }

        /// <summary>
        /// Gets or sets EnvironmentManipulationType.
        /// </summary>
        [DataMember]
        public RobotEnvironmentManipulationType EnvironmentManipulationType { get; set; }

        /// <summary>
        /// Gets or sets ControllerType.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlAttribute]
        public RobotControllerType ControllerType { get; set; }

        /// <summary>
        /// Gets or sets MountingBase.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public RobotMountingBase MountingBase { get; set; }

        /// <summary>
        /// Gets or sets Flip.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public RobotFlip Flip { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether HeatingCoolingToolPlcUpdateApplied.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlAttribute]
        public bool HeatingCoolingToolPlcUpdateApplied { get; set; }

        /// <summary>
        /// Gets or sets ToolDigitalOutputChannel1.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public OutputDigitalEnum? ToolDigitalOutputChannel1 { get; set; }

        /// <summary>
        /// Gets or sets ToolDigitalOutputChannel2.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public OutputDigitalEnum? ToolDigitalOutputChannel2 { get; set; }

        /// <summary>
        /// Gets or sets ToolDigitalOutputChannel3.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public OutputDigitalEnum? ToolDigitalOutputChannel3 { get; set; }

        /// <summary>
        /// Gets or sets ToolDigitalOutputChannel4.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public OutputDigitalEnum? ToolDigitalOutputChannel4 { get; set; }

        /// <summary>
        /// Gets or sets ToolDigitalOutputChannel5.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public OutputDigitalEnum? ToolDigitalOutputChannel5 { get; set; }

        /// <summary>
        /// Gets or sets ToolInputIdentification.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlElement]
        public InputAnalogEnum? ToolInputIdentification { get; set; }

        /// <summary>
        /// Gets or sets DropToolTimeout.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlAttribute]
        public int DropToolTimeout { get; set; } = 2000;

        /// <summary>
        /// Gets or sets RobotControllerBootTimeSeconds.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlAttribute]
        public int RobotControllerBootTimeSeconds { get; set; } = 50;

        /// <summary>
        /// Gets or sets PreventPowerCycleAfterServiceStartMinutes.
        /// </summary>
        [DataMember]
        [System.Xml.Serialization.XmlAttribute]
        public int PreventPowerCycleAfterServiceStartMinutes { get; set; } = 2;

        /// <summary>
        /// Gets RepeatabilityPrecision.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double RepeatabilityPrecision => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets CurveRepeatabilityPrecision.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double CurveRepeatabilityPrecision => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets MaximumSpeed.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double MaximumSpeed => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets MaximumAcceleration.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double MaximumAcceleration => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets MaximumRotationalSpeed.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double MaximumRotationalSpeed => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets MaximumRotationalAcceleration.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double MaximumRotationalAcceleration => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets SafetyRepeatabilityRange.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        public virtual double SafetyRepeatabilityRange => throw new NotSupportedException("This property is implemented by specific robot class.");

        /// <summary>
        /// Gets the remote_ethernet_password.
        /// </summary>
        public string RemoteEthernetPassword
        {
            get
            {
                // The result depends only on RobotType: C4, T3 and T6 each return their own fixed
                // string, and any other type throws NotSupportedException, so a new robot type
                // needs a case here before this property is read.
                switch (this.RobotType)
                {
                    case RobotType.C4:
                        return "<C4_REMOTE_ETHERNET_PASSWORD>";

                    case RobotType.T3:
                        return "<T3_REMOTE_ETHERNET_PASSWORD>";

                    case RobotType.T6:
                        return "<T6_REMOTE_ETHERNET_PASSWORD>";

                    default:
                        throw new System.NotSupportedException($"No remote_ethernet_password found for Robot_type: {this.RobotType}");
                }
            }
        }

        /// <summary>
        /// </summary>
        ~Robot()
        {
            // Runs on the finalizer thread and only removes the identification handler; it neither
            // disposes the tool holder nor changes any output.
            this.ShutdownToolHolder();
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool Initialize()
        {
            // The base robot needs no setup and always reports success; subclasses override this
            // with their own controller start-up.
            return true;
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool InitializeToolHolder()
        {
            // Each call adds one more subscription, so calling this twice makes every
            // identification event drive the outputs twice. A robot without a tool holder, such as
            // one made by the parameterless constructor, throws NullReferenceException here.
            this._toolHolder.OnToolHolderToolIdentifiedEvent += this._ToolHolder_ToolHolderToolIdentified;

            return true;
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool ShutdownToolHolder()
        {
            // Skips the unsubscribe when no tool holder exists, and the method returns true in
            // every case.
            if (this._toolHolder != null)
            {
                this._toolHolder.OnToolHolderToolIdentifiedEvent -= this._ToolHolder_ToolHolderToolIdentified;
            }

            return true;
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool GetAllowedPowerLowSetting()
        {
            // Base default that forbids the low power setting; subclasses override it per robot
            // model.
            return false;
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool GetAllowedPowerHighSetting()
        {
            // Base default that allows the high power setting.
            return true;
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool GetDefaultAllowedContinuousPathSetting()
        {
            // Base default that turns continuous path motion on.
            return true;
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool GetAllowedMovementOutsideCageSetting()
        {
            // Base default that allows movement outside the cage.
            return true;
        }

        /// <summary>
        /// like a long dwell but the robot does nothing rather then sits there acting like
        /// its busy
        /// </summary>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public virtual int GetRequiredResetTime()
        {
            // The base class returns a fixed 5000 regardless of robot state; subclasses return
            // their own wait.
            return 5000; // ms
        }

        /// <summary>
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public virtual bool ResolveResetStateIssues()
        {
            // The base class has nothing to resolve and always reports success.
            return true;
        }

        /// <summary>
        /// </summary>
        /// <param name="tool">
        /// The tool.
        /// </param>
        public void AddTool(Tool tool)
        {
            // Forwarded to the tool holder; with no holder the call does nothing and raises no
            // error.
            this._toolHolder?.AddTool(tool);
        }

        /// <summary>
        /// </summary>
        public void RemoveTool()
        {
            // Forwarded to the tool holder; with no holder nothing happens.
            this._toolHolder?.RemoveTool();
        }

        /// <summary>
        /// </summary>
        public Tool CurrentTool(bool delay = true)
        {
            // Returns null when there is no tool holder, and otherwise whatever the holder reports
            // for the given delay flag.
            return this._toolHolder?.CurrentTool(delay);
        }

        /// <summary>
        /// </summary>
        public bool HasTool(bool delay = true)
        {
            // Blocks the calling thread on the holder's asynchronous check through Result, passing
            // 500 as the second argument, and returns false without a holder.
            return this._toolHolder != null && this._toolHolder.HasTool(delay, 500).Result;
        }

        /// <summary>
        /// Identify tool and extract its identifier from the output analog channel mapped to
        /// the robot's tool holder.
        /// </summary>
        /// <param name="signal">Analog signal</param>
        /// <returns>
        /// Tool identifier, with guid being non null value if tool identifier got embedded. If
        /// robot does not post guid then guid will be null.
        /// </returns>
        public ToolIdentifier IdentifyTool(ushort signal)
        {
            // Force something to be returned just to be safe
            var identifier = this._toolHolder?.IdentifyToolType(signal);

            // A missing tool holder and a null result from IdentifyToolType both map to
            // ToolType.Unknown with a null guid, so callers never receive null.
            return identifier ?? new ToolIdentifier(ToolType.Unknown, null);
        }

        // Cannot use the ITemperaturePhysicalObject, because parent has to consume from TemperatureMoudle and not the
        // sum-total of its children
        /// <summary>
        /// Gets TemperatureToolHolder.
        /// </summary>
        public RobotTemperatureToolHolder TemperatureToolHolder
        {
            get
            {
                // Exposes the same holder instance that drives this robot's outputs; it is null
                // for robots made by the parameterless constructor.
                return this._toolHolder;
            }
        }

        /// <summary>
        /// </summary>
        /// <param name="output">
        /// The output.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool SetDigitalOutput(OutputDigitalEnum? output, bool value)
        {
            // Without a GPIO manager or with a null channel nothing is written and false is
            // returned; otherwise the GPIO manager's own result comes back. The pattern writers
            // ignore this result, so a skipped or failed write passes silently. This check is also
            // how the null slots of the channel-3-only array are skipped.
            return this._io != null && output != null && this._io.SetDigitalOutput(output.Value, value);
        }

        /// <summary>
        /// Set digital output list.
        /// </summary>
        /// <param name="outputList">Output list.</param>
        /// <returns>Digital output list is updated.</returns>
        private bool SetDigitalOutputs(IReadOnlyCollection<Tuple<OutputDigitalEnum?, bool>> outputList)
        {
            // A missing GPIO manager or list returns false before any conversion takes place.
            if (this._io == null || outputList == null)
            {
                return false;
            }

            // The nullable channels are first copied into a non-nullable list, so a null entry
            // anywhere aborts the whole batch before the GPIO manager sees any of it. For example,
            // [(ch4, true), (null, false)] writes nothing and returns false.
            var enumList = new List<Tuple<OutputDigitalEnum, bool>>();
            foreach (var (output, value) in outputList)
            {
                if (output == null)
                {
                    return false;
                }

                enumList.Add(new Tuple<OutputDigitalEnum, bool>(output.Value, value));
            }

            // All converted entries go to the GPIO manager in a single call, in list order.
            return this._io.SetDigitalOutputs(enumList);
        }

        /// <summary>
        /// Identify tool by extracting value from the robot's tool holder.
        ///
        /// Note null identifier means that process did not specify, and so digital output nothing will not be updated.
        /// </summary>
        /// <param name="sender">Sender's reference.</param>
        /// <param name="e">The tool identifier.</param>
        private void _ToolHolder_ToolHolderToolIdentified(object sender, ToolHolderToolIdentifiedEventArgs e)
        {
            // Runs on whatever thread raises the holder's event. Every failure is logged and
            // swallowed, including a NotSupportedException from GetToolDigitalOutputChannels or a
            // null ToolIdentifier in the event arguments, so no exception from this handler
            // reaches the holder.
            try
            {
                // The channel array is rebuilt from the ToolDigitalOutputChannel properties on
                // every event, so a change to those properties after construction takes effect at
                // the next identification.
                var channels = this.GetToolDigitalOutputChannels();
                if (channels == null)
                {
                    // Null means this robot has no usable tool outputs, so identification leaves
                    // every output as it was.
                    return;
                }

                this.SetDigitalOutputChannels(e.ToolIdentifier.Type, channels);
            }
            catch (Exception ex)
            {
                this._log.Error($"Failed to update digital output mappings by service with error [msg={ex.Message}, source={ex.Source}, data={ex.Data}]");
            }
        }

        /// <summary>
        /// Set digital output channels.
        /// </summary>
        /// <param name="toolType">Tool type.</param>
        /// <param name="channels">Digital output channels.</param>
        private void SetDigitalOutputChannels(ToolType toolType, OutputDigitalEnum?[] channels)
        {
            // Each tool type maps to a fixed on/off pattern over a channel array of 3, 4 or 5
            // entries. Channels 0 to 2 are always written one at a time. A 4-entry array writes
            // channel 3 singly, while a 5-entry array sends channels 3 and 4 together through
            // SetDigitalOutputs. For the channel-3-only array the null slots are skipped, so only
            // index 2 is applied: on for Cooling, the pipette group and ViproHead500, and off for
            // Heating.
            switch (toolType)
            {
                // Cooling pattern: off, off, on, then off for any fourth and fifth channel.
                case ToolType.Cooling: this._log.Info("Chillhub cooling tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], true);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };

                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // CoolingV2 uses the shared cooling selection, where channel 1 follows
                // HeatingCoolingToolPlcUpdateApplied. With the flag false the first three channels
                // match Cooling (off, off, on); with it true they become off, on, on. That method
                // reads the channel array again on its own.
                case ToolType.CoolingV2: this.SelectHeatingCoolingToolAsCooling();

                    break;
                case ToolType.Heating:
                // Both heating versions write off, on, off and then off for channels 3 and 4, the
                // same outputs as SelectHeatingCoolingToolAsHeating.
                case ToolType.HeatingV2: this._log.Info("Chillhub heating tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // Heating ring lights switch channels 0 to 2 off, channel 3 on and channel 4 off;
                // on a three-channel robot every written channel ends up off.
                case ToolType.HeatingRingLight365: this._log.Info("Chillhub 365nm heating ring light tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], true);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], true),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // The 405nm heating ring light writes exactly the same pattern as the 365nm one.
                case ToolType.HeatingRingLight405: this._log.Info("Chillhub 405nm heating ring light tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], true);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], true),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // Ambient ring lights differ from heating ring lights only in channel 4, which is
                // on here, giving off, off, off, on, on.
                case ToolType.AmbientRingLight365: this._log.Info("Chillhub 365nm ambient ring light tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], true);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], true),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], true),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // The 405nm ambient ring light writes exactly the same pattern as the 365nm one.
                case ToolType.AmbientRingLight405: this._log.Info("Chillhub 405nm ambient ring light tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], true);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], true),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], true),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // Ambient light heads at every wavelength share one pattern: on, on, off, then off
                // for channels 3 and 4.
                case ToolType.AmbientLightHead278: this._log.Info("Chillhub 278nm ambient light head tool detected.");
                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // Same pattern as the 278nm light head.
                case ToolType.AmbientLightHead365: this._log.Info("Chillhub 365nm ambient light head tool detected.");
                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // Same pattern as the 278nm light head.
                case ToolType.AmbientLightHead385: this._log.Info("Chillhub 385nm ambient light head tool detected.");
                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // Same pattern as the 278nm light head.
                case ToolType.AmbientLightHead400: this._log.Info("Chillhub 400nm ambient light head tool detected.");
                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                case ToolType.DisplacementSensor:
                case ToolType.Probe:
                    // The nested switch only chooses the log message; both tool types then share
                    // the pattern on, off, off, off, off.
                    switch (toolType)
                    {
                        case ToolType.DisplacementSensor: this._log.Info("Cellink PTFC tool detected.");
                            break;
                        case ToolType.Probe: this._log.Info("Single channel probe tool detected.");
                            break;
                    }

                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                case ToolType.AmbientPipette:
                case ToolType.AmbientPipette8Channel:
                case ToolType.MechanicalPickAndPlace:
                case ToolType.AmbientMechanicalDispense:
                case ToolType.AmbientPuredyneKitB:
                    // The nested switch only chooses the log message; all five tools share on,
                    // off, on, then off for channels 3 and 4.
                    switch (toolType)
                    {
                        case ToolType.AmbientPipette: this._log.Info("Pipette tool detected.");
                            break;
                        case ToolType.AmbientPipette8Channel: this._log.Info("Pipette 8 channel tool detected.");
                            break;
                        case ToolType.MechanicalPickAndPlace: this._log.Info("Mechanical Pick and Place tool head detected.");
                            break;
                        case ToolType.AmbientMechanicalDispense: this._log.Info("Mechanical Dispense tool head detected.");
                            break;
                        case ToolType.AmbientPuredyneKitB: this._log.Info("Mechanical Dispense Kitb tool head detected.");
                            break;
                    }

                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], true);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // The single-cell tool writes off, on, off, off, off, which are the same outputs
                // as the heating tools.
                case ToolType.AmbientSingleCell: this._log.Info("Inkredible SCP tool detected.");
                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                // The ViproHead500 switches the first three channels on and channels 3 and 4 off.
                case ToolType.AmbientViproHead500: this._log.Info("Vipro Head detected");
                    this.SetDigitalOutput(channels[0], true);
                    this.SetDigitalOutput(channels[1], true);
                    this.SetDigitalOutput(channels[2], true);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
                default:
                    // Every remaining tool type, including Unknown, HeatingCooling and the ambient
                    // heads listed here, only chooses a log line and then switches every channel
                    // off.
                    switch (toolType)
                    {
                        case ToolType.HeatingCooling: this._log.Info("GenericHeatingCooling tool head detected.");
                            break;
                        case ToolType.Ambient: this._log.Info("Ambient tool head detected.");
                            break;
                        case ToolType.AmbientLargeCapacity: this._log.Info("High capacity tool head detected.");
                            break;
                        case ToolType.AmbientDualDispense: this._log.Info("Dual dispense tool head detected.");
                            break;
                        case ToolType.AmbientMechanicalDispenseCustom: this._log.Info("Custom mechanical dispense tool detected.");
                            break;
                        case ToolType.AmbientDualTip: this._log.Info("Dual tip tool detected.");
                            break;
                        case ToolType.AmbientTissueGripper: this._log.Info("Tissue gripper tool detected.");
                            break;
                        default: this._log.Info("Unknown tool type detected.");
                            break;
                    }

                    this.SetDigitalOutput(channels[0], false);
                    this.SetDigitalOutput(channels[1], false);
                    this.SetDigitalOutput(channels[2], false);
                    switch (channels.Length)
                    {
                        case 4: this.SetDigitalOutput(channels[3], false);
                            break;
                        case 5: var channelDefinition = new List<Tuple<OutputDigitalEnum?, bool>>()
                        {
                            new Tuple<OutputDigitalEnum?, bool>(channels[3], false),
                            new Tuple<OutputDigitalEnum?, bool>(channels[4], false),
                        };
                            this.SetDigitalOutputs(channelDefinition);
                            break;
                    }

                    break;
            }
        }

        private OutputDigitalEnum?[] GetToolDigitalOutputChannels()
        {
            // The checks run in a fixed order, and that order matters: a missing channel 3 means
            // no tool outputs before the special mode is even considered.
            if (this.ToolDigitalOutputChannel3 == null)
            {
                return null;
            }

            // The channel-3-only mode returns before the microcontroller check below, so it also
            // works on robots without one. The array keeps all three slots so that index 2 still
            // lines up with the patterns in SetDigitalOutputChannels.
            if (this.ToolDigitalOutputChannel1 == null &&
                 this.ToolDigitalOutputChannel2 == null &&
                 this.ToolDigitalOutputChannel3 != null)
            {
                // Special mode, useful for robots such as c4 where a channel (not on the controller) is mapped to tool on a channel that requires to
                // be always energized (e.g. hrl).
                return new OutputDigitalEnum?[] { null, null, this.ToolDigitalOutputChannel3.Value };
            }

            // Channel 3 is known to be set at this point, so this catches layouts where only one
            // of channels 1 and 2 is set, as well as robots without a microcontroller. Both cases
            // yield null, and no output changes.
            if (this.ToolDigitalOutputChannel1 == null ||
                this.ToolDigitalOutputChannel2 == null ||
                this.ToolDigitalOutputChannel3 == null ||
                this._microcontroller == null)
            {
                // Tool is NA on this robot.
                return null;
            }

            // From here on channels 1 to 3 are all set, and channels 4 and 5 decide whether the
            // array has 3, 4 or 5 entries.
            if (this.ToolDigitalOutputChannel4 == null &&
                 this.ToolDigitalOutputChannel5 == null)
            {
                return new OutputDigitalEnum?[]
                {
                     this.ToolDigitalOutputChannel1.Value,
                     this.ToolDigitalOutputChannel2.Value,
                     this.ToolDigitalOutputChannel3.Value,
                };
            }

            // A channel 5 set without channel 4 throws NotSupportedException. The identification
            // handler logs it, but the SelectHeatingCooling methods pass it on to their caller.
            if (this.ToolDigitalOutputChannel4 == null)
            {
                throw new NotSupportedException("Logic error. ToolDigitalOutputs[4] must be specified first.");
            }

            if (this.ToolDigitalOutputChannel5 == null)
            {
                // Channel 4 is set and channel 5 is not, so the array has four entries and
                // SetDigitalOutputChannels writes channel 3 on its own.
                return new OutputDigitalEnum?[]
                {
                    this.ToolDigitalOutputChannel1.Value,
                    this.ToolDigitalOutputChannel2.Value,
                    this.ToolDigitalOutputChannel3.Value,
                    this.ToolDigitalOutputChannel4.Value,
                };
            }

            // Both optional channels are set. For example, channels 1 to 5 with a microcontroller
            // give a 5-element array, and SetDigitalOutputChannels then writes channels 3 and 4 as
            // one batch.
            return new OutputDigitalEnum?[]
            {
                this.ToolDigitalOutputChannel1.Value,
                this.ToolDigitalOutputChannel2.Value,
                this.ToolDigitalOutputChannel3.Value,
                this.ToolDigitalOutputChannel4.Value,
                this.ToolDigitalOutputChannel5.Value,
            };
        }

        /// <summary>
        /// Select heating cooling tool as heating.
        /// </summary>
        public void SelectHeatingCoolingToolAsHeating()
        {
            // Heating selection writes off, on, off, then off for any fourth or fifth channel.
            // Unlike SetDigitalOutputChannels, every channel is written singly here, so channels 3
            // and 4 are not an all-or-nothing batch. Without usable channels the method returns
            // silently.
            var channels = this.GetToolDigitalOutputChannels();
            if (channels == null)
            {
                return;
            }

            this.SetDigitalOutput(channels[0], false);
            this.SetDigitalOutput(channels[1], true);
            this.SetDigitalOutput(channels[2], false);
            // The >= checks behave like exact length tests because the array never has more than
            // five entries.
            if (channels.Length >= 4)
            {
                this.SetDigitalOutput(channels[3], false);
            }

            if (channels.Length >= 5)
            {
                this.SetDigitalOutput(channels[4], false);
            }
        }

        /// <summary>
        /// Select heating cooling tool as cooling.
        /// </summary>
        public void SelectHeatingCoolingToolAsCooling()
        {
            // Cooling selection sets channel 0 off, channel 2 on and channel 1 to
            // HeatingCoolingToolPlcUpdateApplied. For example, the flag false gives off, off, on
            // and the flag true gives off, on, on. Identification of a CoolingV2 tool also lands
            // here.
            var channels = this.GetToolDigitalOutputChannels();
            if (channels == null)
            {
                return;
            }

            this.SetDigitalOutput(channels[0], false);
            this.SetDigitalOutput(channels[1], this.HeatingCoolingToolPlcUpdateApplied);
            this.SetDigitalOutput(channels[2], true);
            // Channels 3 and 4, when present, are switched off in both flag cases.
            if (channels.Length >= 4)
            {
                this.SetDigitalOutput(channels[3], false);
            }

            if (channels.Length >= 5)
            {
                this.SetDigitalOutput(channels[4], false);
            }
        }

        /// <summary>
        /// Select heating cooling tool as to be deactivated.
        /// </summary>
        public void SelectHeatingCoolingToolAsDeactivated()
        {
            // Deactivation writes every available channel off, the same result as the default case
            // of identification. With the channel-3-only array, only channel 3 is actually
            // written.
            var channels = this.GetToolDigitalOutputChannels();
            if (channels == null)
            {
                return;
            }

            this.SetDigitalOutput(channels[0], false);
            this.SetDigitalOutput(channels[1], false);
            this.SetDigitalOutput(channels[2], false);
            if (channels.Length >= 4)
            {
                this.SetDigitalOutput(channels[3], false);
            }

            if (channels.Length >= 5)
            {
                this.SetDigitalOutput(channels[4], false);
            }
        }

        /// <summary>
        /// Broadcast analog value change via robot tool holder.
        /// </summary>
        /// <param name="analogInputValue">Analog value.</param>
        public void SetAnalogInput(ushort analogInputValue)
        {
            // Does nothing without a tool holder; otherwise the raw value is passed unchanged to
            // the holder.
            this._toolHolder?.SetAnalogInputValue(analogInputValue);
        }

        /// <summary>
        /// Set digital output value via robot provider.
        /// </summary>
        /// <param name="channel">Channel number.</param>
        /// <param name="value">Channel value.</param>
        /// <returns>Digital output updated flag.</returns>
        public bool SetRobotDigitalOutput(int channel, bool value)
        {
            // Goes straight to the robot provider, independent of the GPIO manager and the tool
            // channel mapping. The channel number is passed as given, with no range check here.
            return this._robotProvider.SetDigitalOutput(channel, value);
        }

        /// <summary>
        /// Gets robot health via provider if it is possible.
        /// </summary>
        /// <returns>Returns health list if it is possible.</returns>
        public List<RobotHealth> GetHealth()
        {
            // Health is not queried while the emergency stop or the safety state is active.
            // Callers then get null instead of a list and must handle that apart from an empty
            // list.
            if (this._robotProvider.IsEmergencyStopped || this._robotProvider.IsSafetyOn)
            {
                return null;
            }

            return this._robotProvider.GetHealth();
        }

        /// <summary>
        /// Gets a value indicating whether robot arm can be flipped.
        /// </summary>
        /// <returns>Robot arm is flipped if return is true.</returns>
        public bool CanFlipArm()
        {
            // Only the SeriesQuaviDexLinkLayoutB model can return true; every other series returns
            // false without reading any position.
            if (this.PhysicalProvider.ModelSeries == ModelSeries.SeriesQuaviDexLinkLayoutB)
            {
                // Flip is read through the provider's Robot, which the protected constructor set
                // to this instance. A missing flip position or an unknown last position gives
                // false.
                var flipPosition = this._robotProvider.Robot.Flip?.Arm.Position;
                if (flipPosition == null)
                {
                    return false;
                }

                var currentLocation = this._robotProvider.LastFullPosition;
                if (currentLocation == null)
                {
                    return false;
                }

                // The squared distance is compared with 400, so the arm must be within 20 units of
                // the flip position. For example, offsets of 12 and 16 give 144 + 256 = 400, which
                // still passes, while 12 and 17 give 433 and fail.
                return (flipPosition.DistanceSqr(currentLocation) <= 400f);
            }

            return false;
        }
    }
}
