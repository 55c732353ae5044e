/*
 * Routes GPIO reads and writes to one of three places: a local microcontroller device, the robot
 * controller through the robot provider, or devices behind a GPIO service controller. It also
 * turns the digital input stream into cached safety flags and change events. The constructor
 * checks the calibration for channels defined twice, then builds maps from enum to device and
 * channel number, which the enum-based getters and setters consult before they dispatch on the
 * device name. Digital inputs arrive from the microcontroller's event and from robot inputs polled
 * by the thread that Run starts. Both sources are cached, merged and evaluated under one lock,
 * which updates the e-stop, button, breaker and door flags and raises change events. The same
 * thread republishes changed robot outputs and polls the GPIO service devices on each pass, with a
 * one-second pause between passes, until Enabled is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using log4net;

using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gpio.Diagnostic;
using BioAssemblyBot.Core.Gpio.GraphQL;

using CALBETOR.SingleCellDispense.Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace BioAssemblyBot.Core.Gpio
{
    /// <summary>
    /// Its state is the channel maps, filled once in the constructor, and the cached inputs and
    /// flags below, which the input evaluation writes under _digitalInputsLock and the public
    /// getters read without taking the lock.
    /// </summary>
    public sealed class GpioManager : IGpioManager
    {
        /// <summary>
        /// These four are raised only by the monitor thread, on each pass and for each GPIO service
        /// device whose call returns a task, with that device's payload whether or not anything
        /// changed. Microcontroller and robot inputs never go through them.
        /// </summary>
        public event EventHandler<DiagnosticDigitalInputsChangedEventArgs> DigitalInputsChanged;
        public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> DigitalOutputsChanged;
        public event EventHandler<DiagnosticAnalogInputsChangedEventArgs> AnalogInputsChanged;
        public event EventHandler<DiagnosticAnalogOutputsChangedEventArgs> AnalogOutputsChanged;

        /// <summary>
        /// Raised by the monitor thread only when the robot's packed input or output bits differ
        /// from the previous reading, and after the safety flags have been evaluated for inputs.
        /// </summary>
        public event EventHandler<DiagnosticDigitalInputsChangedEventArgs> RobotDigitalInputsChanged;
        public event EventHandler<DiagnosticDigitalOutputsChangedEventArgs> RobotDigitalOutputsChanged;

        private static readonly ILog _log = LogManager.GetLogger(typeof(GpioManager));

        /// <summary>
        /// These two names are the routing keys compared against device identifiers throughout the
        /// class. Any other identifier is looked up among the GPIO services, and the constructor
        /// leaves channels that name the robot controller out of the maps.
        /// </summary>
        public static string RobotControllerDeviceName = "RobotController";
        public static string MicrocontrollerDeviceName = "Microcontroller";

        /// <summary>
        /// Holds the controller built in the constructor, or stays empty if building it threw.
        /// Lookups for a device other than the two named above search this list and take the first
        /// match.
        /// </summary>
        private readonly List<IGpioServiceController> _gpioServices = new List<IGpioServiceController>();

        /// <summary>
        /// Either of these may be null. Most methods that use one check it first and answer false,
        /// null, 0 or nothing. ReadRobotDigitalInputs and the parameterless output reader don't
        /// check, and the monitor only calls them when a provider is set.
        /// </summary>
        private readonly IRobotProvider _robotProvider;
        private readonly IGpioDevice _microcontroller;

        /// <summary>
        /// Set by Run. A second call to Run replaces this reference with a new thread and does not
        /// stop the first one.
        /// </summary>
        private Thread _worker;

        /// <summary>
        /// Read by the door getters and by the input evaluation, to learn whether an input has a
        /// channel at all and which channel number to put into change events.
        /// </summary>
        Calibration.CalibrationValues _calibration;
        /// <summary>
        /// These four maps are filled once in the constructor and only read afterwards. Each maps
        /// an enum to the device identifier and number it lives on, taken from the local
        /// calibration and from every GPIO service listed in the calibration. For digital inputs
        /// the number is the channel's BitFieldValue; the other three maps store Channel.
        /// </summary>
        private readonly Dictionary<InputAnalogEnum, Tuple<string, int>> _inputAnalogChannels = new Dictionary<InputAnalogEnum, Tuple<string, int>>();
        private readonly Dictionary<InputDigitalEnum, Tuple<string, int>> _inputDigitalChannels = new Dictionary<InputDigitalEnum, Tuple<string, int>>();
        private readonly Dictionary<OutputAnalogEnum, Tuple<string, int>> _outputAnalogChannels = new Dictionary<OutputAnalogEnum, Tuple<string, int>>();
        private readonly Dictionary<OutputDigitalEnum, Tuple<string, int>> _outputDigitalChannels = new Dictionary<OutputDigitalEnum, Tuple<string, int>>();

        /// <summary>
        /// Starts false, so if the first evaluation finds the e-stop condition, it raises
        /// EStopChanged at once.
        /// </summary>
        private bool _estopActive = false;
        /// <summary>
        /// The button and door caches start true, meaning released or closed, so the first
        /// evaluation raises an event only for an input that reads otherwise. Example: at start
        /// every robot door input reads 1 except LeftDoor, which reads 0, so LeftDoorChanged is the
        /// only door event raised, provided the calibration has a LeftDoor channel.
        /// </summary>
        private bool _emergencyPushButton = true;
        private bool _altEmergencyPushButton = true;
        private bool _leftEmergencyPushButton = true;
        private bool _rightEmergencyPushButton = true;
        private bool _backEmergencyPushButton = true;
        private bool _leftDoor = true;
        private bool _leftFrontDoor = true;
        private bool _fwdSafetyDoor = true;
        private bool _rearSafetyDoor = true;

        /// <summary>
        /// True when the last evaluation found any e-stop condition; the formula is in the
        /// evaluation method below.
        /// </summary>
        public bool EstopActive
        {
            get { return _estopActive; }
        }

        /// <summary>
        /// Reports false only when the cached input is false and the calibration does have a
        /// LeftDoor channel. A missing channel makes the door read as closed. Example: cache false
        /// with no channel configured gives true; cache false with a channel gives false.
        /// </summary>
        public bool LeftDoor
        {
            get
            {
                // A true cache returns true straight away, so the calibration lookup only runs
                // when the door reads open.
                if (!_leftDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.LeftDoor, true).HasValue;
                }

                return true;
            }
        }

        /// <summary>
        /// Same rule as LeftDoor, for the LeftFrontDoor input and its cache.
        /// </summary>
        public bool LeftFrontDoor
        {
            get
            {
                if (!_leftFrontDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.LeftFrontDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _rightFrontDoor = true;

        /// <summary>
        /// Same rule as LeftDoor. The cache is filled from the RightFrontDoor input through the
        /// robot-controller rule.
        /// </summary>
        public bool RightFrontDoor
        {
            get
            {
                if (!_rightFrontDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.RightFrontDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _rightDoor = true;

        /// <summary>
        /// Same rule as LeftDoor, for the RightDoor input.
        /// </summary>
        public bool RightDoor
        {
            get
            {
                if (!_rightDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.RightDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _leftGlovebox = true;

        /// <summary>
        /// Same rule as LeftDoor. GloveboxPresent below ORs the four glovebox getters, so a
        /// glovebox without a channel counts as present.
        /// </summary>
        public bool LeftGlovebox
        {
            get
            {
                if (!_leftGlovebox)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.LeftGlovebox, true).HasValue;
                }

                return true;
            }
        }

        private bool _frontGlovebox = true;

        /// <summary>
        /// Same rule as LeftDoor, for the FrontGlovebox input.
        /// </summary>
        public bool FrontGlovebox
        {
            get
            {
                if (!_frontGlovebox)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.FrontGlovebox, true).HasValue;
                }

                return true;
            }
        }

        private bool _backGlovebox = true;

        public bool BackGlovebox
        {
            get
            {
                if (!_backGlovebox)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.BackGlovebox, true).HasValue;
                }

                return true;
            }
        }

        private bool _rightGlovebox = true;

        public bool RightGlovebox
        {
            get
            {
                if (!_rightGlovebox)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.RightGlovebox, true).HasValue;
                }

                return true;
            }
        }

        private bool _fwdLightCurtain = true;

        /// <summary>
        /// Backed by _fwdLightCurtain, which the evaluation fills from the LightCurtainFront input,
        /// held there in the local named cameraFwdSafety.
        /// </summary>
        public bool FrontLightCurtain
        {
            get
            {
                if (!_fwdLightCurtain)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.LightCurtainFront, true).HasValue;
                }

                return true;
            }
        }

        private bool _leftRearEnclosureDoor = true;

        /// <summary>
        /// Same rule as LeftDoor; the left and right rear enclosure doors also take part in the
        /// e-stop formula.
        /// </summary>
        public bool LeftRearEnclosureDoor
        {
            get
            {
                if (!_leftRearEnclosureDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.LeftRearEnclosureDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _rightRearEnclosureDoor = true;

        public bool RightRearEnclosureDoor
        {
            get
            {
                if (!_rightRearEnclosureDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.RightRearEnclosureDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _imagerDoor = true;

        /// <summary>
        /// The five imager getters follow the same rule as LeftDoor, each with its own input enum.
        /// </summary>
        public bool ImagerDoor
        {
            get
            {
                if (!_imagerDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.ImagerDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _imagerEnclosureFrontDoor = true;

        public bool ImagerEnclosureFrontDoor
        {
            get
            {
                if (!_imagerEnclosureFrontDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureFrontDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _imagerEnclosureLeftDoor = true;

        public bool ImagerEnclosureLeftDoor
        {
            get
            {
                if (!_imagerEnclosureLeftDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureLeftDoor, true).HasValue;
                }

                return true;
            }
        }


        private bool _imagerEnclosureRightDoor = true;

        public bool ImagerEnclosureRightDoor
        {
            get
            {
                if (!_imagerEnclosureRightDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureRightDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _imagerEnclosureRearDoor = true;

        public bool ImagerEnclosureRearDoor
        {
            get
            {
                if (!_imagerEnclosureRearDoor)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureRearDoor, true).HasValue;
                }

                return true;
            }
        }

        private bool _imagerDoorsSafety = true;
        /// <summary>
        /// Unlike the other flags, _imagerDoorsSafety changes only through the 500 ms window in the
        /// evaluation. This getter can therefore lag the ImagerAllDoorsSafety input by up to about
        /// half a second.
        /// </summary>
        public bool ImagerDoorsSafety
        {
            get
            {
                if (!_imagerDoorsSafety)
                {
                    return !_calibration.Channels.InputDigital(InputDigitalEnum.ImagerAllDoorsSafety, true).HasValue;
                }

                return true;
            }
        }

        /// <summary>
        /// Holds the AllDoorsSafety input read through the microcontroller rule: it is true only
        /// when a tagged input is nonzero, and false when no input carries the tag. Its sense is
        /// opposite to the door flags, because AllSafetyElements needs it to be false.
        /// </summary>
        private bool _generalDoorSafety = false;

        public bool GeneralDoorSafety
        {
            get
            {
                return _generalDoorSafety;
            }
        }

        /// <summary>
        /// True if any glovebox getter reads true. A getter with no channel configured reads true,
        /// so with none of the four configured this is true.
        /// </summary>
        public bool GloveboxPresent
        {
            get
            {
                return LeftGlovebox || FrontGlovebox || BackGlovebox || RightGlovebox;
            }
        }

        /// <summary>
        /// Each of these events carries the calibrated channel number and the new value. They are
        /// raised only from the input evaluation, and only for inputs whose calibration lookup
        /// returns a channel. EStopChanged is the exception: it is raised with channel 0 on every
        /// change.
        /// </summary>
        public event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonAlternateChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonFrontChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonLeftChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonRightChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> EmergencyPushButtonBackChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> EStopChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> GeneralDoorSafetyChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> CircuitBreaker1Changed;
        public event EventHandler<DiscreteValueChangedEventArgs> CircuitBreaker2Changed;
        public event EventHandler<DiscreteValueChangedEventArgs> CircuitBreaker3Changed;
        public event EventHandler<DiscreteValueChangedEventArgs> LeftDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> LeftFrontDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> RightFrontDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> RightDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> FullFrontDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> FullBackDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> LeftGloveboxChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> RightGloveboxChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> FrontGloveboxChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> BackGloveboxChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> LeftRearEnclosureDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> RightRearEnclosureDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> BenchtopEnclosureChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> LightCurtainFrontChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> TipDetectChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> DisplacementQ2Changed;
        public event EventHandler<DiscreteValueChangedEventArgs> LightsChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ToolOnArmChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ImagerDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureFrontDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureLeftDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureRightDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ImagerEnclosureRearDoorChanged;
        public event EventHandler<DiscreteValueChangedEventArgs> ImagerDoorsSafetyChanged;

        /// <summary>
        /// These start false and are set only by the evaluation, through the robot-controller rule.
        /// There, an input that no source carries reads true, so the first evaluation turns such a
        /// flag true.
        /// </summary>
        private bool _tipDetect = false;
        private bool _displacementQ2 = false;

        public bool TipDetect
        {
            get { return _tipDetect; }
        }

        public bool DisplacementQ2
        {
            get { return _displacementQ2; }
        }

        /// <summary>
        /// The microcontroller rule. It returns true only if at least one input tagged with key has
        /// a nonzero value, and a key that no input carries gives false. Example: two inputs tagged
        /// CircuitBreaker1 with values 0 and 1 give true.
        /// </summary>
        private bool Microcontroller_DigitalInputsChanged(InputDigitalEnum key, DiagnosticDigitalInputsChangedEventArgs ea)
        {
            if (ea.Inputs.Any(i => i.Types.Contains(key)))
            {
                return ea.Inputs.Any(i => i.Types.Contains(key) && i.Value != 0);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The robot-controller rule. A key that no input carries gives true; otherwise the result
        /// is true if any tagged input is nonzero. So an unwired door counts as closed, while a
        /// wired door reading 0 gives false.
        /// </summary>
        private bool RobotControllerDigitalInputsChanged(InputDigitalEnum key, DiagnosticDigitalInputsChangedEventArgs ea)
        {
            if (!ea.Inputs.Any(i => i.Types.Contains(key)))
            {
                return true;
            }
            else
            {
                return ea.Inputs.Any(i => i.Types.Contains(key) && i.Value != 0);
            }
        }


        /// <summary>
        /// The latest args from each source. The evaluation merges the two input caches, so a
        /// change from one source is judged together with the other source's most recent state. The
        /// two input caches are written under _digitalInputsLock. The output cache is written only
        /// by the monitor thread and is read without the lock.
        /// </summary>
        private DiagnosticDigitalInputsChangedEventArgs _microcontrollerLastDiDiagnostic = null;
        private DiagnosticDigitalOutputsChangedEventArgs _robotProviderLastDoDiagnostic = null;
        private DiagnosticDigitalInputsChangedEventArgs _robotControllerLastDiDiagnostic = null;
        /// <summary>
        /// Serialises the writes to the two input caches and every evaluation, including the
        /// delayed re-evaluation scheduled for the imager doors.
        /// </summary>
        private readonly object _digitalInputsLock = new object();

        /// <summary>
        /// Subscribed in the constructor to the microcontroller's DigitalInputsChanged. It stores
        /// the new args as that source's latest and then evaluates the merged set.
        /// </summary>
        private void Microcontroller_DigitalInputsChanged(object sender, DiagnosticDigitalInputsChangedEventArgs e)
        {
            lock (_digitalInputsLock)
            {
                _microcontrollerLastDiDiagnostic = e;
                DiagnosticDigitalInputsChangedEventArgs microcontrollerDiagnostic = GetMicrocontrollerDigitalInputs();

                if (microcontrollerDiagnostic != null)
                {
                    Microcontroller_DigitalInputsChanged(microcontrollerDiagnostic);
                }
            }
        }

        /// <summary>
        /// Called by the monitor thread when the robot's packed inputs change. It stores the robot
        /// side, then runs the same merge and evaluation as the microcontroller handler, so both
        /// sources share one code path.
        /// </summary>
        private void RobotController_DigitalInputsChanged(object sender, DiagnosticDigitalInputsChangedEventArgs e)
        {
            lock (_digitalInputsLock)
            {
                _robotControllerLastDiDiagnostic = e;
                DiagnosticDigitalInputsChangedEventArgs robotControllerDiagnostic = GetMicrocontrollerDigitalInputs();
                if (robotControllerDiagnostic != null)
                {
                    Microcontroller_DigitalInputsChanged(robotControllerDiagnostic);
                }
            }
        }

        /// <summary>
        /// Builds new args with the robot inputs first and the microcontroller inputs after them.
        /// It never returns null, and the list is empty when neither source has reported yet.
        /// Callers must hold _digitalInputsLock, since it reads both caches. Because the helpers
        /// use Any, an enum tagged on both sources counts as set if either source has it nonzero.
        /// </summary>
        private DiagnosticDigitalInputsChangedEventArgs GetMicrocontrollerDigitalInputs()
        {
            DiagnosticDigitalInputsChangedEventArgs combo = new DiagnosticDigitalInputsChangedEventArgs();

            if (_robotControllerLastDiDiagnostic != null)
            {
                combo.Inputs.AddRange(_robotControllerLastDiDiagnostic.Inputs);
            }

            if (_microcontrollerLastDiDiagnostic != null)
            {
                combo.Inputs.AddRange(_microcontrollerLastDiDiagnostic.Inputs);
            }

            return combo;
        }

        /// <summary>
        /// Runs on the microcontroller event thread and on the monitor thread, always under
        /// _digitalInputsLock, so two sources arriving together update the cached flags in turn.
        /// </summary>
        private void Microcontroller_DigitalInputsChanged(DiagnosticDigitalInputsChangedEventArgs eventArgs)
        {
            // emergency push button
            bool emergencyActive = Microcontroller_DigitalInputsChanged(InputDigitalEnum.EmergencyPushButton, eventArgs);
            // Like the emergency button above, AllDoorsSafety and the three breakers use the
            // microcontroller rule, so an absent input reads false, meaning not tripped.
            bool safetyDoor = Microcontroller_DigitalInputsChanged(InputDigitalEnum.AllDoorsSafety, eventArgs);
            bool cb1 = Microcontroller_DigitalInputsChanged(InputDigitalEnum.CircuitBreaker1, eventArgs);
            bool cb2 = Microcontroller_DigitalInputsChanged(InputDigitalEnum.CircuitBreaker2, eventArgs);
            bool cb3 = Microcontroller_DigitalInputsChanged(InputDigitalEnum.CircuitBreaker3, eventArgs);

            // From here on, inputs use the robot-controller rule: an input that no source carries
            // reads true, meaning released or closed.
            bool altEmergencyPushButton = RobotControllerDigitalInputsChanged(InputDigitalEnum.AlternateEmergencyPushButton, eventArgs);
            bool leftEmergencyPushButton = RobotControllerDigitalInputsChanged(InputDigitalEnum.EmergencyPushButtonLeft, eventArgs);
            bool rightEmergencyPushButton = RobotControllerDigitalInputsChanged(InputDigitalEnum.EmergencyPushButtonRight, eventArgs);
            bool backEmergencyPushButton = RobotControllerDigitalInputsChanged(InputDigitalEnum.EmergencyPushButtonBack, eventArgs);
            bool leftDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.LeftDoor, eventArgs);
            bool leftFrontDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.LeftFrontDoor, eventArgs);
            bool rightFrontDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.RightFrontDoor, eventArgs);
            bool rightDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.RightDoor, eventArgs);
            bool fwdSafetyDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.FullFrontDoor, eventArgs);
            bool rearSafetyDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.FullBackDoor, eventArgs);
            bool leftGlovebox = RobotControllerDigitalInputsChanged(InputDigitalEnum.LeftGlovebox, eventArgs);
            bool rightGlovebox = RobotControllerDigitalInputsChanged(InputDigitalEnum.RightGlovebox, eventArgs);
            bool frontGlovebox = RobotControllerDigitalInputsChanged(InputDigitalEnum.FrontGlovebox, eventArgs);
            bool backGlovebox = RobotControllerDigitalInputsChanged(InputDigitalEnum.BackGlovebox, eventArgs);
            bool cameraFwdSafety = RobotControllerDigitalInputsChanged(InputDigitalEnum.LightCurtainFront, eventArgs);

            bool leftRearEnclosureDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.LeftRearEnclosureDoor, eventArgs);
            bool rightRearEnclosureDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.RightRearEnclosureDoor, eventArgs);

            bool imagerDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.ImagerDoor, eventArgs);
            bool imagerEnclosureFrontDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.ImagerEnclosureFrontDoor, eventArgs);
            bool imagerEnclosureLeftDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.ImagerEnclosureLeftDoor, eventArgs);
            bool imagerEnclosureRightDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.ImagerEnclosureRightDoor, eventArgs);
            bool imagerEnclosureRearDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.ImagerEnclosureRearDoor, eventArgs);
            bool imagerDoorsSafety = RobotControllerDigitalInputsChanged(InputDigitalEnum.ImagerAllDoorsSafety, eventArgs);


            // estopActive is false only when the emergency push button reads nonzero,
            // AllDoorsSafety and all three breakers read false, and every robot-rule button and
            // door reads true. Any single exception makes it true. Example: everything healthy
            // except CircuitBreaker2, which reads 1, gives cb2 true, so the inner group is false
            // and estopActive is true.
            bool estopActive = !((emergencyActive && altEmergencyPushButton && leftEmergencyPushButton && rightEmergencyPushButton && backEmergencyPushButton
                && !safetyDoor && !cb1 && !cb2 && !cb3)
                && leftDoor && leftFrontDoor && rightFrontDoor && rightDoor && fwdSafetyDoor && rearSafetyDoor && leftGlovebox && rightGlovebox
                && frontGlovebox && backGlovebox && cameraFwdSafety && leftRearEnclosureDoor && rightRearEnclosureDoor
                && imagerDoor && imagerEnclosureFrontDoor && imagerEnclosureLeftDoor && imagerEnclosureRightDoor && imagerEnclosureRearDoor && imagerDoorsSafety);

            // These five are read after the formula and have no part in the e-stop; they only
            // update their own caches and events.
            bool benchtopEnclosureDoor = RobotControllerDigitalInputsChanged(InputDigitalEnum.BenchtopEnclosure, eventArgs);
            bool tipDetect = RobotControllerDigitalInputsChanged(InputDigitalEnum.Tip, eventArgs);
            bool displacementSensor = RobotControllerDigitalInputsChanged(InputDigitalEnum.DisplacementQ2, eventArgs);
            bool lights = RobotControllerDigitalInputsChanged(InputDigitalEnum.Lights, eventArgs);
            bool toolOnArm = RobotControllerDigitalInputsChanged(InputDigitalEnum.ToolOnArm, eventArgs);

            // Each block below compares the new value with its cache, writes the cache, then
            // raises the event. The cache is written even when the calibration has no channel and
            // the event is skipped.
            if (estopActive != _estopActive)
            {
                _estopActive = estopActive;
                // EStopChanged carries channel 0, since no single input lies behind it.
                EStopChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs(0, estopActive));
            }

            if (emergencyActive != _emergencyPushButton)
            {
                _emergencyPushButton = emergencyActive;
                // The channel is looked up once for the null test and again for the cast. The cast
                // value is the calibrated channel number reported to handlers.
                if (_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButton, true) != null)
                {
                    EmergencyPushButtonChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButton, true), _emergencyPushButton));
                }
            }

            if (altEmergencyPushButton != _altEmergencyPushButton)
            {
                _altEmergencyPushButton = altEmergencyPushButton;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.AlternateEmergencyPushButton, true) != null)
                {
                    EmergencyPushButtonAlternateChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.AlternateEmergencyPushButton, true), _altEmergencyPushButton));
                }
            }

            if (leftEmergencyPushButton != _leftEmergencyPushButton)
            {
                _leftEmergencyPushButton = leftEmergencyPushButton;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButtonLeft, true) != null)
                {
                    EmergencyPushButtonLeftChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButtonLeft, true), _leftEmergencyPushButton));
                }
            }

            if (rightEmergencyPushButton != _rightEmergencyPushButton)
            {
                _rightEmergencyPushButton = rightEmergencyPushButton;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButtonRight, true) != null)
                {
                    EmergencyPushButtonRightChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButtonRight, true), _rightEmergencyPushButton));
                }
            }

            if (backEmergencyPushButton != _backEmergencyPushButton)
            {
                _backEmergencyPushButton = backEmergencyPushButton;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButtonBack, true) != null)
                {
                    EmergencyPushButtonBackChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.EmergencyPushButtonBack, true), _backEmergencyPushButton));
                }
            }

            // _generalDoorSafety is both this cache and the GeneralDoorSafety getter's value.
            // Here, true means the AllDoorsSafety input reads nonzero.
            if (safetyDoor != _generalDoorSafety)
            {
                _generalDoorSafety = safetyDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.AllDoorsSafety, true) != null)
                {
                    GeneralDoorSafetyChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.AllDoorsSafety, true), _generalDoorSafety));
                }
            }

            // A change that arrives within 500 ms of the last accepted change leaves the flag
            // unchanged, and the inputs are evaluated again once the window has passed, so the
            // flag catches up even when no later input arrives. Example: an accepted change at
            // t=0, another at t=300 ms (held back), accepted by the evaluation at about t=500 ms.
            if (imagerDoorsSafety != _imagerDoorsSafety)
            {
                // DateTime.Now is compared with the stamp of the last accepted change. The stamp
                // starts at DateTime.MinValue, so the first change is accepted at once.
                var now = DateTime.Now;

                // The test is strictly greater than 500 ms, so a change exactly 500 ms after the
                // last accepted one is still held back.
                if (now.Subtract(_imagerDoorsDebounce).TotalMilliseconds > 500)
                {
                    // The stamp moves only when a change is accepted, so held-back changes don't
                    // extend the window.
                    _imagerDoorsDebounce = now;
                    _imagerDoorsSafety = imagerDoorsSafety;
                    if (_calibration.Channels.InputDigital(InputDigitalEnum.ImagerAllDoorsSafety, true) != null)
                    {
                        ImagerDoorsSafetyChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ImagerAllDoorsSafety, true), _imagerDoorsSafety));
                    }
                }
                else
                {
                    // The delay is 501 ms minus the elapsed time, so it ends just after the window
                    // closes; for example, 300 ms elapsed gives a 201 ms delay. The continuation
                    // takes the lock and merges the current caches, so it judges the latest inputs
                    // rather than the ones that started it. Each held-back change schedules its
                    // own re-evaluation.
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(501) - now.Subtract(_imagerDoorsDebounce)).ContinueWith(t =>
                    {
                        lock (_digitalInputsLock)
                        {
                            Microcontroller_DigitalInputsChanged(GetMicrocontrollerDigitalInputs());
                        }
                    });
                }
            }

            // The breaker caches start false, meaning not tripped; their fields are declared
            // further down. A change raises that breaker's event with its calibrated channel.
            if (cb1 != _cb1)
            {
                _cb1 = cb1;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.CircuitBreaker1, true) != null)
                {
                    CircuitBreaker1Changed.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.CircuitBreaker1, true), _cb1));
                }
            }

            if (cb2 != _cb2)
            {
                _cb2 = cb2;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.CircuitBreaker2, true) != null)
                {
                    CircuitBreaker2Changed.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.CircuitBreaker2, true), _cb2));
                }
            }

            if (cb3 != _cb3)
            {
                _cb3 = cb3;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.CircuitBreaker3, false) != null)
                {
                    CircuitBreaker3Changed.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.CircuitBreaker3, true), _cb3));
                }
            }

            // The door and glovebox caches feed both the getters above and AllSafetyElements. A
            // false cache means a wired input read 0.
            if (leftDoor != _leftDoor)
            {
                _leftDoor = leftDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.LeftDoor, false) != null)
                {
                    LeftDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.LeftDoor, true), _leftDoor));
                }            
            }

            if (leftFrontDoor != _leftFrontDoor)
            {
                _leftFrontDoor = leftFrontDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.LeftFrontDoor, false) != null)
                {
                    LeftFrontDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.LeftFrontDoor, true), _leftFrontDoor));
                }
            }

            if (rightFrontDoor != _rightFrontDoor)
            {
                _rightFrontDoor = rightFrontDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.RightFrontDoor, false) != null)
                {
                    RightFrontDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.RightFrontDoor, true), _rightFrontDoor));
                }
            }

            if (rightDoor != _rightDoor)
            {
                _rightDoor = rightDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.RightDoor, false) != null)
                {
                    RightDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.RightDoor, true), _rightDoor));
                }
            }

            if (leftRearEnclosureDoor != _leftRearEnclosureDoor)
            {
                _leftRearEnclosureDoor = leftRearEnclosureDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.LeftRearEnclosureDoor, false) != null)
                {
                    LeftRearEnclosureDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.LeftRearEnclosureDoor, true), _leftRearEnclosureDoor));
                }
            }

            if (rightRearEnclosureDoor != _rightRearEnclosureDoor)
            {
                _rightRearEnclosureDoor = rightRearEnclosureDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.RightRearEnclosureDoor, false) != null)
                {
                    RightRearEnclosureDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.RightRearEnclosureDoor, true), _rightRearEnclosureDoor));
                }
            }

            if (fwdSafetyDoor != _fwdSafetyDoor)
            {
                _fwdSafetyDoor = fwdSafetyDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.FullFrontDoor, true) != null)
                {
                    FullFrontDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.FullFrontDoor, true), _fwdSafetyDoor));
                }
            }

            if (rearSafetyDoor != _rearSafetyDoor)
            {
                _rearSafetyDoor = rearSafetyDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.FullBackDoor, false) != null)
                {
                    FullBackDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.FullBackDoor, true), _rearSafetyDoor));
                }
            }

            if (leftGlovebox != _leftGlovebox)
            {
                _leftGlovebox = leftGlovebox;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.LeftGlovebox, false) != null)
                {
                    LeftGloveboxChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.LeftGlovebox, true), _leftGlovebox));
                }
            }

            if (rightGlovebox != _rightGlovebox)
            {
                _rightGlovebox = rightGlovebox;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.RightGlovebox, false) != null)
                {
                    RightGloveboxChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.RightGlovebox, true), _rightGlovebox));
                }
            }

            if (frontGlovebox != _frontGlovebox)
            {
                _frontGlovebox = frontGlovebox;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.FrontGlovebox, true) != null)
                {
                    FrontGloveboxChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.FrontGlovebox, true), _frontGlovebox));
                }
            }

            if (backGlovebox != _backGlovebox)
            {
                _backGlovebox = backGlovebox;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.BackGlovebox, false) != null)
                {
                    BackGloveboxChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.BackGlovebox, true), _backGlovebox));
                }
            }

            // The benchtop enclosure is tracked and reported here but is not part of the e-stop
            // formula; BenchtopEnclosure() returns this cache.
            if (benchtopEnclosureDoor != _benchtopEnclosure)
            {
                _benchtopEnclosure = benchtopEnclosureDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.BenchtopEnclosure, false) != null)
                {
                    BenchtopEnclosureChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.BenchtopEnclosure, true), _benchtopEnclosure));
                }
            }

            // cameraFwdSafety is the LightCurtainFront input, and its cache backs the
            // FrontLightCurtain getter.
            if (cameraFwdSafety != _fwdLightCurtain)
            {
                _fwdLightCurtain = cameraFwdSafety;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.LightCurtainFront, false) != null)
                {
                    LightCurtainFrontChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.LightCurtainFront, true), _fwdLightCurtain));
                }
            }

            // The imager door blocks mirror the door blocks above. Only the ImagerAllDoorsSafety
            // flag goes through the 500 ms window.
            if (imagerDoor != _imagerDoor)
            {
                _imagerDoor = imagerDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.ImagerDoor, false) != null)
                {
                    ImagerDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ImagerDoor, true), _imagerDoor));
                }
            }

            if (imagerEnclosureFrontDoor != _imagerEnclosureFrontDoor)
            {
                _imagerEnclosureFrontDoor = imagerEnclosureFrontDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureFrontDoor, false) != null)
                {
                    ImagerEnclosureFrontDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureFrontDoor, true), _imagerEnclosureFrontDoor));
                }
            }

            if (imagerEnclosureLeftDoor != _imagerEnclosureLeftDoor)
            {
                _imagerEnclosureLeftDoor = imagerEnclosureLeftDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureLeftDoor, false) != null)
                {
                    ImagerEnclosureLeftDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureLeftDoor, true), _imagerEnclosureLeftDoor));
                }
            }

            if (imagerEnclosureRightDoor != _imagerEnclosureRightDoor)
            {
                _imagerEnclosureRightDoor = imagerEnclosureRightDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureRightDoor, false) != null)
                {
                    ImagerEnclosureRightDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureRightDoor, true), _imagerEnclosureRightDoor));
                }
            }

            if (imagerEnclosureRearDoor != _imagerEnclosureRearDoor)
            {
                _imagerEnclosureRearDoor = imagerEnclosureRearDoor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureRearDoor, false) != null)
                {
                    ImagerEnclosureRearDoorChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ImagerEnclosureRearDoor, true), _imagerEnclosureRearDoor));
                }
            }

            // Tip detection and the displacement sensor are informational: they raise events but
            // have no effect on the e-stop.
            if (tipDetect != _tipDetect)
            {
                _tipDetect = tipDetect;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.Tip, false) != null)
                {
                    TipDetectChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.Tip, true), _tipDetect));
                }
            }

            if (displacementSensor != _displacementQ2)
            {
                _displacementQ2 = displacementSensor;
                if (_calibration.Channels.InputDigital(InputDigitalEnum.DisplacementQ2, false) != null)
                {
                    DisplacementQ2Changed.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.DisplacementQ2, true), _displacementQ2));
                }
            }

            // Lights is compared with the Lights getter, not with _lights. The getter reads the
            // live value from the microcontroller's IMicrocontroller or from a GPIO service, and
            // falls back to _lights only when the microcontroller lacks that interface.
            // UpdateLights stores the new value, and the event then reports the getter again.
            if (lights != Lights)
            {
                UpdateLights(lights);
                if (_calibration.Channels.InputDigital(InputDigitalEnum.Lights, false) != null)
                {
                    LightsChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.Lights, true), Lights));
                }
            }

            // ToolOnArm is purely the cached value, so this block is a plain compare-and-store,
            // unlike Lights.
            if (toolOnArm != ToolOnArm)
            {
                UpdateToolOnArm(toolOnArm);
                if (_calibration.Channels.InputDigital(InputDigitalEnum.ToolOnArm, false) != null)
                {
                    ToolOnArmChanged.HandleBeginInvoke(new DiscreteValueChangedEventArgs((int)_calibration.Channels.InputDigital(InputDigitalEnum.ToolOnArm, true), ToolOnArm));
                }
            }
        }

        /// <summary>
        /// Builds the routing state in a fixed order: subscribe to the microcontroller, try to
        /// create the GPIO service controller, validate the calibration, then fill the four channel
        /// maps. If SanityCheckChannels finds conflicts, it throws InvalidProgramException and
        /// construction is aborted.
        /// </summary>
        public GpioManager(IRobotProvider robotProvider, IGpioDevice microcontroller, BioAssemblyBot.Core.Calibration.CalibrationValues calibration)
        {
            // _calibration is assigned before the subscription below, because the handler's
            // evaluation reads it for channel numbers.
            _calibration = calibration;
            
            _microcontroller = microcontroller;
            if (_microcontroller != null)
            {
                _microcontroller.DigitalInputsChanged += Microcontroller_DigitalInputsChanged;
            }

            _robotProvider = robotProvider;

            try
            {
                // If building the controller throws, the error is logged and construction
                // continues with no services. Channels mapped to service devices are still added
                // below, but lookups for them then find no service and return false or null.
                _gpioServices.Add(new GpioServiceController(calibration));
            }
            catch (Exception e)
            {
                _log.Error($"Error in adding GPIO GraphQL service. Data [{e.Data}] Message [{e.Message}] Source [{e.Source}]");
            }

            // This check runs before the maps are filled and rejects any enum defined both locally
            // and in a service. Dictionary.Add below would still throw ArgumentException if the
            // same enum appeared twice in one list or in two services, since the check compares
            // local entries with service entries only.
            SanityCheckChannels(calibration);

            // Channels on the robot controller are left out of every map. The enum-based getters
            // and setters therefore treat an enum wired to the robot controller as unmapped and
            // return null or false. Local entries are added before service entries.
            foreach(InputAnalogChannel inputAnalogChannel in calibration.Channels.InputAnalogChannels.Where(iac => iac.DeviceIdentifier != RobotControllerDeviceName))
            {
                _inputAnalogChannels.Add(inputAnalogChannel.InputAnalogEnum, new Tuple<string, int>(inputAnalogChannel.DeviceIdentifier, inputAnalogChannel.Channel));
            }
            // The service loops read the services listed in the calibration, not _gpioServices, so
            // they run even when the controller above failed to build.
            foreach(Calibration.Gpio.GpioService gpioService in calibration.Gpio.GpioServices)
            {
                foreach (InputAnalogChannel inputAnalogChannel in gpioService.InputAnalogChannels.Where(iac => iac.DeviceIdentifier != RobotControllerDeviceName))
                {
                    _inputAnalogChannels.Add(inputAnalogChannel.InputAnalogEnum, new Tuple<string, int>(inputAnalogChannel.DeviceIdentifier, inputAnalogChannel.Channel));
                }
            }

            foreach(OutputAnalogChannel outputAnalogChannel in calibration.Channels.OutputAnalogChannels.Where(oac => oac.DeviceIdentifier != RobotControllerDeviceName))
            {
                _outputAnalogChannels.Add(outputAnalogChannel.OutputAnalogEnum, new Tuple<string, int>(outputAnalogChannel.DeviceIdentifier, outputAnalogChannel.Channel));
            }
            foreach(Calibration.Gpio.GpioService gpioService in calibration.Gpio.GpioServices)
            {
                foreach (OutputAnalogChannel outputAnalogChannel in gpioService.OutputAnalogChannels.Where(oac => oac.DeviceIdentifier != RobotControllerDeviceName))
                {
                    _outputAnalogChannels.Add(outputAnalogChannel.OutputAnalogEnum, new Tuple<string, int>(outputAnalogChannel.DeviceIdentifier, outputAnalogChannel.Channel));
                }
            }

            foreach(InputDigitalChannel inputDigitalChannel in calibration.Channels.InputDigitalChannels.Where(idc => idc.DeviceIdentifier != RobotControllerDeviceName))
            {
                // Digital inputs store BitFieldValue instead of Channel. GetDigitalInput later
                // matches this number against the Channel of the reported inputs.
                _inputDigitalChannels.Add(inputDigitalChannel.InputDigitalEnum, new Tuple<string, int>(inputDigitalChannel.DeviceIdentifier, inputDigitalChannel.BitFieldValue));
            }
            foreach(Calibration.Gpio.GpioService gpioService in calibration.Gpio.GpioServices)
            {
                foreach (InputDigitalChannel inputDigitalChannel in gpioService.InputDigitalChannels.Where(idc => idc.DeviceIdentifier != RobotControllerDeviceName))
                {
                    _inputDigitalChannels.Add(inputDigitalChannel.InputDigitalEnum, new Tuple<string, int>(inputDigitalChannel.DeviceIdentifier, inputDigitalChannel.BitFieldValue));
                }
            }

            foreach(OutputDigitalChannel outputDigitalChannel in calibration.Channels.OutputDigitalChannels.Where(odc => odc.DeviceIdentifier != RobotControllerDeviceName))
            {
                _outputDigitalChannels.Add(outputDigitalChannel.OutputDigitalEnum, new Tuple<string, int>(outputDigitalChannel.DeviceIdentifier, outputDigitalChannel.Channel));
            }
            foreach(Calibration.Gpio.GpioService gpioService in calibration.Gpio.GpioServices)
            {
                foreach (OutputDigitalChannel outputDigitalChannel in gpioService.OutputDigitalChannels.Where(odc => odc.DeviceIdentifier != RobotControllerDeviceName))
                {
                    _outputDigitalChannels.Add(outputDigitalChannel.OutputDigitalEnum, new Tuple<string, int>(outputDigitalChannel.DeviceIdentifier, outputDigitalChannel.Channel));
                }
            }
        }

        /// <summary>
        /// Collects every problem as a message, logging each one as it goes, and throws once at the
        /// end so the log lists them all. It checks, per channel kind, for an enum defined both in
        /// the local calibration and in any GPIO service, and adds the bay tool-identification
        /// conflicts from FindInputAnalogDuplicates. It doesn't touch the maps.
        /// </summary>
        public void SanityCheckChannels(Calibration.CalibrationValues calibration)
        {
            List<string> exceptions = new List<string>();

            // The nested loops compare every local entry with every entry of every service and add
            // one message per matching pair, so an enum found in two services gives two messages.
            foreach (InputAnalogChannel localChannels in calibration.Channels.InputAnalogChannels)
            {

                foreach (Calibration.Gpio.GpioService gpioServiceChannels in calibration.Gpio.GpioServices)
                {
                    foreach (InputAnalogChannel gpioServiceChannel in gpioServiceChannels.InputAnalogChannels)
                    {

                        if (localChannels.InputAnalogEnum == gpioServiceChannel.InputAnalogEnum)
                        {
                            string ex = $"{localChannels.InputAnalogEnum} is in both the local calibration file and the GPIO service {gpioServiceChannels.ServiceAddress}. Please remove it from the local calibration file.";
                            _log.Error(ex);
                            exceptions.Add(ex);
                        }
                    }
                }

            }

            // The three lists come back as tuples of channel, bay position, bay type and enum.
            // Only the channel and the enum are printed below.
            FindInputAnalogDuplicates(calibration, out var microControllerDupes, out var gpioDupes, out var deviceDupes);

            // Each non-empty list adds a header line plus one line per tuple, and every line
            // counts toward the final total. Example: one bay position with two conflicting
            // microcontroller channels adds 3 entries.
            if (microControllerDupes.Any())
            {
                string ex = "Microcontroller channel conflicts found, not using the duplicates:";
                _log.Error(ex);
                exceptions.Add(ex);
                foreach (var (channel, rack, bay, type) in microControllerDupes)
                {
                    ex = $"\tChannel: {channel}, type: {type}";
                    _log.Error(ex);
                    exceptions.Add(ex);
                }
            }
            if (gpioDupes.Any())
            {
                string ex = "GPIO channel conflicts found, not using the duplicates:";
                _log.Error(ex);
                exceptions.Add(ex);
                foreach (var (channel, rack, bay, type) in gpioDupes)
                {
                    ex = $"\tChannel: {channel}, type: {type}";
                    _log.Error(ex);
                    exceptions.Add(ex);
                }
            }
            if (deviceDupes.Any())
            {
                string ex = "GPIO device channel conflicts found, not using the duplicates:";
                _log.Error(ex);
                exceptions.Add(ex);
                foreach (var (channel, rack, bay, type) in deviceDupes)
                {
                    ex = $"\tChannel: {channel}, type: {type}";
                    _log.Error(ex);
                    exceptions.Add(ex);
                }
            }

            // The output, digital input and digital output checks repeat the local-versus-service
            // comparison done for analog inputs above.
            foreach (OutputAnalogChannel localChannels in calibration.Channels.OutputAnalogChannels)
            {

                foreach (Calibration.Gpio.GpioService gpioServiceChannels in calibration.Gpio.GpioServices)
                {
                    foreach (OutputAnalogChannel gpioServiceChannel in gpioServiceChannels.OutputAnalogChannels)
                    {

                        if (localChannels.OutputAnalogEnum == gpioServiceChannel.OutputAnalogEnum)
                        {
                            string ex = $"{localChannels.OutputAnalogEnum} is in both the local calibration file and the GPIO service {gpioServiceChannels.ServiceAddress}. Please remove it from the local calibration file.";
                            _log.Error(ex);
                            exceptions.Add(ex);
                        }
                    }
                }

            }

            foreach (InputDigitalChannel localChannels in calibration.Channels.InputDigitalChannels)
            {

                foreach (Calibration.Gpio.GpioService gpioServiceChannels in calibration.Gpio.GpioServices)
                {
                    foreach (InputDigitalChannel gpioServiceChannel in gpioServiceChannels.InputDigitalChannels)
                    {

                        if (localChannels.InputDigitalEnum == gpioServiceChannel.InputDigitalEnum)
                        {
                            string ex = $"{localChannels.InputDigitalEnum} is in both the local calibration file and the GPIO service {gpioServiceChannels.ServiceAddress}. Please remove it from the local calibration file.";
                            _log.Error(ex);
                            exceptions.Add(ex);
                        }
                    }
                }

            }

            foreach (OutputDigitalChannel localChannels in calibration.Channels.OutputDigitalChannels)
            {

                foreach (Calibration.Gpio.GpioService gpioServiceChannels in calibration.Gpio.GpioServices)
                {
                    foreach (OutputDigitalChannel gpioServiceChannel in gpioServiceChannels.OutputDigitalChannels)
                    {

                        if (localChannels.OutputDigitalEnum == gpioServiceChannel.OutputDigitalEnum)
                        {
                            string ex = $"{localChannels.OutputDigitalEnum} is in both the local calibration file and the GPIO service {gpioServiceChannels.ServiceAddress}. Please remove it from the local calibration file.";
                            _log.Error(ex);
                            exceptions.Add(ex);
                        }
                    }
                }

            }

            // With nothing found it returns quietly. Otherwise the count includes the header
            // lines, so the example above reports 3 exceptions thrown.
            if (!exceptions.Any())
            {
                return;
            }

            string finalEx = $"{exceptions.Count} exceptions thrown, see log for details.";
            _log.Error(finalEx);
            throw new InvalidProgramException(finalEx);
        }

        /// <summary>
        /// For each bay position from 1 to 10, it takes the Ambient, Universal and Voltron
        /// tool-identification inputs for that position and flags positions where more than one of
        /// the three is configured on the same source. It is static and reads only the calibration.
        /// The three out lists are created fresh on each call and are never null.
        /// </summary>
        public static void FindInputAnalogDuplicates(Calibration.CalibrationValues calibration, out List<Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>> microcontrollerDupes, out List<Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>> gpioDupes, out List<Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>> deviceDupes)
        {
            microcontrollerDupes = new List<Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>>();
            gpioDupes = new List<Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>>();
            deviceDupes = new List<Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>>();

            // The rows are bay positions 1 to 10 in order. Within a row, indexes 0, 1 and 2 are
            // Ambient, Universal and Voltron, and the loops below rely on idx matching
            // storage[idx].
            var storageTypes = new List<List<Tuple<Physical.StorageBayType, InputAnalogEnum>>>
            {
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification1),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification1),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification1)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification2),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification2),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification2)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification3),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification3),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification3)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification4),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification4),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification4)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification5),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification5),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification5)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification6),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification6),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification6)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification7),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification7),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification7)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification8),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification8),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification8)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification9),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification9),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification9)
                },
                new List<Tuple<Physical.StorageBayType, InputAnalogEnum>>()
                {
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Ambient, InputAnalogEnum.AmbientBayToolIdentification10),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Universal, InputAnalogEnum.UniversalBayToolIdentification10),
                    new Tuple<Physical.StorageBayType, InputAnalogEnum>(Physical.StorageBayType.Voltron, InputAnalogEnum.VoltronBayToolIdentification10)
                }
            };

            // storageType is the bay position number reported in the tuples. It starts at 1 and
            // goes up by one per row, so row n is position n.
            int storageType = 1;

            foreach (var storage in storageTypes)
            {
                // FirstOrDefault gives null for an enum with no local entry, so the list keeps
                // three slots and its indexes stay aligned with the row.
                List<InputAnalogChannel> lookup = new List<InputAnalogChannel>(3)
                {
                    calibration.Channels.InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == storage[0].Item2),
                    calibration.Channels.InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == storage[1].Item2),
                    calibration.Channels.InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == storage[2].Item2),
                };

                // look for conflicting microcontroller channels
                if (lookup.Count(c => c != null && c.DeviceIdentifier == MicrocontrollerDeviceName) > 1)
                {
                    // When two or more of the three are on the microcontroller, each of the three
                    // that is configured is recorded, whatever device it names. Example: Ambient 1
                    // and Universal 1 both on the microcontroller give two tuples with position 1.
                    int idx = 0;
                    foreach (var thisChannel in lookup)
                    {
                        if (thisChannel != null)
                        {
                            microcontrollerDupes.Add(new Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>(thisChannel.Channel, storageType, storage[idx].Item1, lookup[idx].InputAnalogEnum));
                        }
                        idx++;
                    }
                }

                // look for conflicting GPIO channels
                foreach (var gpio in calibration.Gpio.GpioServices)
                {
                    // The same test runs per service, but any configured entry counts, because a
                    // service's list covers only its own devices. The list is rebuilt for each
                    // service, and after the loop it holds the last service's entries.
                    lookup = new List<InputAnalogChannel>(3)
                    {
                        gpio.InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == storage[0].Item2),
                        gpio.InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == storage[1].Item2),
                        gpio.InputAnalogChannels.FirstOrDefault(c => c.InputAnalogEnum == storage[2].Item2),
                    };
                    if (lookup.Count(c => c != null) > 1)
                    {
                        int idx = 0;
                        foreach (var thisChannel in lookup)
                        {
                            if (thisChannel != null)
                            {
                                gpioDupes.Add(new Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>(thisChannel.Channel, storageType, storage[idx].Item1, lookup[idx].InputAnalogEnum));

                            }
                            idx++;
                        }
                    }
                }

                // Intersect uses Tuple's value equality, so it finds tuples identical in all four
                // parts across the microcontroller and GPIO lists. By this point those lists hold
                // entries from every position checked so far.
                var combinedDupes = microcontrollerDupes.Intersect(gpioDupes);
                if (combinedDupes.Count() > 1)
                {
                    // When more than one tuple is shared, this loop records the slot index 0 to 2
                    // as the first item. It reads the enums from lookup as the GPIO loop left it:
                    // the last service's list, or the local list when there are no services.
                    int idx = 0;

                    for (int channel = 0; channel < 3; channel++)
                    {
                        if (lookup[channel] != null)
                        {
                            deviceDupes.Add(new Tuple<int, int, Physical.StorageBayType, InputAnalogEnum>(channel, storageType, storage[idx].Item1, lookup[idx].InputAnalogEnum));
                        }
                        idx++;
                    }
                }

                storageType++;
            }
            
        }

        /// <summary>
        /// Routes by name: the microcontroller's own snapshot, a live read from the robot provider,
        /// or the first service that lists the id in DeviceIdentifiers. A service call blocks on
        /// Result and returns Item2, the payload. The result is null when the device isn't found or
        /// its source is absent.
        /// </summary>
        public DiagnosticDigitalInputsChangedEventArgs DigitalInputs(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                return _microcontroller?.DigitalInputs;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                return _robotProvider?.GetDigitalInputs();
            }

            return _gpioServices.FirstOrDefault(ds => ds.DeviceIdentifiers().Contains(deviceId))?.DigitalInputs(deviceId).Result.Item2;
        }

        /// <summary>
        /// Same routing as DigitalInputs, for outputs.
        /// </summary>
        public DiagnosticDigitalOutputsChangedEventArgs DigitalOutputs(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                return _microcontroller?.DigitalOutputs;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                return _robotProvider?.GetDigitalOutputs();
            }

            return _gpioServices.FirstOrDefault(ds => ds.DeviceIdentifiers().Contains(deviceId))?.DigitalOutputs(deviceId).Result.Item2;
        }

        /// <summary>
        /// PWM state is read only from GPIO service devices; both named devices throw.
        /// </summary>
        public DiagnosticDigitalPwmsChangedEventArgs DigitalPwms(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                throw new NotImplementedException("Deprecated.");
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("Not yet supported.");
            }

            return _gpioServices.FirstOrDefault(ds => ds.DeviceIdentifiers().Contains(deviceId))?.DigitalPwms(deviceId).Result.Item2;
        }

        /// <summary>
        /// Analog reads find the service with FindDevice rather than DeviceIdentifiers, unlike the
        /// digital reads above. The robot controller has no analog channels and throws.
        /// </summary>
        public DiagnosticAnalogInputsChangedEventArgs AnalogInputs(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                return _microcontroller?.AnalogInputs;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("There are no analog inputs on the robot controller. Most likely you called GetAnalogInput() with a channel parameter >= 100 on the SiLA server, please call with channel param <= 99 for the local analog inputs on the microcontroller.");
            }

            return _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null)?.AnalogInputs(deviceId).Result.Item2;
        }

        /// <summary>
        /// Same routing and exceptions as AnalogInputs, for analog outputs.
        /// </summary>
        public DiagnosticAnalogOutputsChangedEventArgs AnalogOutputs(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                return _microcontroller?.AnalogOutputs;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("There are no analog outputs on the robot controller. Most likely you called GetAnalogOutput() with a channel parameter >= 100 on the SiLA server, please call with channel param <= 99 for the local analog outputs on the microcontroller.");
            }

            return _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null)?.AnalogOutputs(deviceId).Result.Item2;
        }

        /// <summary>
        /// Returns null for an unmapped enum, a missing device, a failed service command or a
        /// channel not found in the reply. Otherwise it returns true when the matching input's
        /// Value is nonzero. The microcontroller's snapshot is read directly, while a service
        /// device is queried and blocked on.
        /// </summary>
        public bool? GetDigitalInput(InputDigitalEnum inputDigitalEnum)
        {
            if (!_inputDigitalChannels.ContainsKey(inputDigitalEnum))
            {
                return null;
            }

            (string deviceId, int digChannel) = _inputDigitalChannels[inputDigitalEnum];

            DiagnosticDigitalInputsChangedEventArgs diag = null;

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return null;
                }

                diag = _microcontroller.DigitalInputs;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                if (_robotProvider == null)
                {
                    return null;
                }

                // always one bit, so should be true or false
                int bit = (int)Math.Log(digChannel, 2);
                return _robotProvider.GetDigitalInput(bit);
            }
            else
            {
                var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
                if (gpioService == null)
                {
                    _log.Error($"No such GPIO service found to get_digitalin from for {inputDigitalEnum} with device id {gpioService}");
                    return null;
                }

                // Result blocks the calling thread until the service answers. Item1 carries the
                // command status and Item2 the inputs.
                var response = gpioService.DigitalInputs(deviceId).Result;
                if (!response.Item1.CommandSuccess)
                {
                    _log.Error($"GPIO service {gpioService} get_digitalin for {inputDigitalEnum} failed with: {response.Item1.HumanReadableResponse}");
                    return null;
                }

                diag = response.Item2;
            }

            // The mapped number, which is BitFieldValue for inputs, is matched against each
            // reported input's Channel; if several share it, the first match wins.
            int channel = digChannel;
            var digital = diag.Inputs.FirstOrDefault(i => i.Channel == channel);
            if (digital == null)
            {
                _log.Error($"Can't find {inputDigitalEnum} on device {deviceId}, channel {channel} in {diag.Inputs.Count()} inputs");
                return null;
            }

            return digital.Value != 0;
        }

        /// <summary>
        /// Forces an input's state on a GPIO service device. There is no microcontroller branch
        /// here, so an input mapped to the microcontroller succeeds only if some service's
        /// FindDevice knows that name. Unmapped enums and unknown devices give false.
        /// </summary>
        public bool SetDigitalInput(InputDigitalEnum inputDigitalEnum, bool value)
        {
            if (!_inputDigitalChannels.ContainsKey(inputDigitalEnum))
            {
                return false;
            }

            (string deviceId, int digChannel) = _inputDigitalChannels[inputDigitalEnum];

            var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
            if (gpioService != null)
            {
                var response = gpioService.SetDigitalInput(deviceId, digChannel, value).Result;
                return response.CommandSuccess;
            }

            return false;

        }

        /// <summary>
        /// Takes a raw device id and channel instead of an enum, so it bypasses the maps. A null
        /// channel gives false before any routing.
        /// </summary>
        public bool SetDigitalInput(string deviceId, int? channel, bool value)
        {
            if (!channel.HasValue)
            {
                return false;
            }

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetDigitalInputState(channel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                if (_robotProvider == null)
                {
                    return false;
                }

                return _robotProvider.SetDigitalOutput(channel.Value, value);
            }
            else
            {
                var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
                if (gpioService != null)
                {
                    var response = gpioService.SetDigitalInput(deviceId, channel, value).Result;
                    return response.CommandSuccess;
                }
                return false;
            }
        }

        /// <summary>
        /// Like GetDigitalInput, but outputs are mapped by Channel, and the answer is whether the
        /// first output on that channel has a nonzero Value.
        /// </summary>
        public bool? GetDigitalOutput(OutputDigitalEnum outputDigitalEnum)
        {
            if (!_outputDigitalChannels.ContainsKey(outputDigitalEnum))
            {
                return null;
            }

            (string deviceId, int digChannel) = _outputDigitalChannels[outputDigitalEnum];

            DiagnosticDigitalOutputsChangedEventArgs diag = null;

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return null;
                }

                diag = _microcontroller.DigitalOutputs;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                if (_robotProvider == null)
                {
                    return null;
                }

                diag = new DiagnosticDigitalOutputsChangedEventArgs
                {
                    Outputs = new List<DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput>()
                };

                DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput output = new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(digChannel, new List<OutputDigitalEnum>() { outputDigitalEnum }, DateTime.Now)
                {
                    Value = _robotProvider.GetDigitalOutput(digChannel) != false ? 1 : 0
                };

                diag.Outputs.Add(output);
            }
            else
            {
                var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
                if (gpioService == null)
                {
                    _log.Error($"No such GPIO service found to get_digitalin from for {outputDigitalEnum} with device id {gpioService}");
                    return null;
                }

                var response = gpioService.DigitalOutputs(deviceId).Result;
                if (!response.Item1.CommandSuccess)
                {
                    _log.Error($"GPIO service {gpioService} get_digitalin for {outputDigitalEnum} failed with: {response.Item1.HumanReadableResponse}");
                    return null;
                }

                diag = response.Item2;
            }

            return diag.Outputs.FirstOrDefault(i => i.Channel == digChannel).Value != 0;
        }

        /// <summary>
        /// Writes one mapped output and returns the device's or service's success flag. It returns
        /// false for an unmapped enum, a missing microcontroller, or no service that knows the
        /// device. Service calls block until they are answered.
        /// </summary>
        public bool SetDigitalOutput(OutputDigitalEnum outputDigitalEnum, bool value)
        {
            if (!_outputDigitalChannels.ContainsKey(outputDigitalEnum))
            {
                return false;
            }

            (string deviceId, int digChannel) = _outputDigitalChannels[outputDigitalEnum];

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetDigitalOutputState(digChannel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                if (_robotProvider == null)
                {
                    return false;
                }

                return _robotProvider.SetDigitalOutputRetryAsync(digChannel, value).Result;
            }
            else
            {
                var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
                if (gpioService != null)
                {
                    var response = gpioService.SetDigitalOutput(deviceId, digChannel, value).Result;
                    return response.CommandSuccess;
                }
                return false;
            }

        }

        /// <summary>
        /// Every enum is checked before anything is written, so one unknown enum leaves all outputs
        /// untouched and returns false. Example: the list A on the microcontroller, B and C on
        /// dev1, D on dev2 writes A alone, then sends one bulk call to dev1 with two pairs and one
        /// to dev2.
        /// </summary>
        public bool SetDigitalOutputs(List<Tuple<OutputDigitalEnum, bool>> outDigitalEnumValueList)
        {
            foreach (var it in outDigitalEnumValueList)
            {
                if (!_outputDigitalChannels.ContainsKey(it.Item1))
                {
                    return false;
                }
            }

            bool success = true;
            // microcontroller and robot controller outputs are set one at a time,
            // GPIO service outputs are grouped by device and sent in bulk
            List<Tuple<string, int?, bool>> channelValueList = new List<Tuple<string, int?, bool>>();
            foreach (var it in outDigitalEnumValueList)
            {
                if (!_outputDigitalChannels.ContainsKey(it.Item1))
                {
                    return false;
                }

                (string deviceId, int digChannel) = _outputDigitalChannels[it.Item1];

                // Local devices are written one by one here and kept out of the grouped list.
                if (deviceId == MicrocontrollerDeviceName || deviceId == RobotControllerDeviceName)
                {
                    success &= SetDigitalOutput(it.Item1, it.Item2);
                    continue;
                }

                channelValueList.Add(new Tuple<string, int?, bool>(deviceId, digChannel, it.Item2));
            }

            // GroupBy keeps devices in the order they first appear, and keeps the original order
            // of the pairs within each group.
            var deviceGroups = channelValueList.GroupBy(c => c.Item1);

            foreach (var deviceGroup in deviceGroups)
            {
                // Each group is sent to the first service whose FindDevice knows the device, as
                // one blocking call.
                var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceGroup.Key) != null);
                List<Tuple<int?, bool>> innerChannelValueList = deviceGroup.Select(c => new Tuple<int?, bool>(c.Item2, c.Item3)).ToList();
                // A failed group does not stop the others. The result is true only if every local
                // write succeeded and every group was found and reported success.
                if (gpioService == null || !gpioService.SetDigitalOutputs(deviceGroup.Key, innerChannelValueList).Result.CommandSuccess)
                {
                    success = false;
                    continue;
                }
            }

            return success;
        }

        /// <summary>
        /// The raw-id counterpart of the enum overload. A null channel returns false, the
        /// microcontroller gets the nullable channel as is, and the robot provider is called with
        /// SetDigitalOutput rather than its retry method.
        /// </summary>
        public bool SetDigitalOutput(string deviceId, int? channel, bool value)
        {
            if (!channel.HasValue)
            {
                return false;
            }

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetDigitalOutputState(channel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                if (_robotProvider == null)
                {
                    return false;
                }

                return _robotProvider.SetDigitalOutput(channel.Value, value);
            }
            else
            {
                var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
                if (gpioService != null)
                {
                    var response = gpioService.SetDigitalOutput(deviceId, channel, value).Result;
                    return response.CommandSuccess;
                }
                return false;
            }
        }

        /// <summary>
        /// PWM exists only on GPIO service devices, and both named devices throw
        /// NotSupportedException. An unmapped enum or unknown device gives false. dutyCycle and
        /// frequency are passed to the service unchanged.
        /// </summary>
        public bool SetDigitalOutputPwm(OutputDigitalEnum outputDigitalEnum, bool enabled, int dutyCycle, int frequency)
        {
            if (!_outputDigitalChannels.ContainsKey(outputDigitalEnum))
            {
                return false;
            }

            (string deviceId, int digChannel) = _outputDigitalChannels[outputDigitalEnum];

            if (deviceId == MicrocontrollerDeviceName)
            {
                throw new NotSupportedException("Microcontroller has no independent PWM.");
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("Not yet implemented RobotController.");
            }

            var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
            if (gpioService != null)
            {
                var response = gpioService.SetDigitalOutputPwm(deviceId, digChannel, enabled, dutyCycle, frequency).Result;
                return response.CommandSuccess;
            }
            return false;
        }

        /// <summary>
        /// Same routing as the digital setters, using the analog output map. The robot controller
        /// throws because it has no analog outputs.
        /// </summary>
        public bool SetAnalogOutputFloat(OutputAnalogEnum outputAnalogEnum, float value)
        {
            if (!_outputAnalogChannels.ContainsKey(outputAnalogEnum))
            {
                return false;
            }

            (string deviceId, int analogChannel) = _outputAnalogChannels[outputAnalogEnum];

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetAnalogOutputStateFloat(analogChannel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotImplementedException("No analog outputs on RobotController.");
            }

            var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
            if (gpioService != null)
            {
                var response = gpioService.SetAnalogOutputFloat(deviceId, analogChannel, value).Result;
                return response.CommandSuccess;
            }
            return false;
        }

        /// <summary>
        /// Integer form of SetAnalogOutputFloat, with the same routing and results.
        /// </summary>
        public bool SetAnalogOutputInt(OutputAnalogEnum outputAnalogEnum, int value)
        {
            if (!_outputAnalogChannels.ContainsKey(outputAnalogEnum))
            {
                return false;
            }

            (string deviceId, int analogChannel) = _outputAnalogChannels[outputAnalogEnum];

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetAnalogOutputStateInt(analogChannel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotImplementedException("Not yet implemented RobotController.");
            }

            var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
            if (gpioService != null)
            {
                var response = gpioService.SetAnalogOutputInt(deviceId, analogChannel, value).Result;
                return response.CommandSuccess;
            }
            return false;
        }

        /// <summary>
        /// Overrides an analog input's reading on the microcontroller or a service device; it is
        /// the analog counterpart of SetDigitalInput. Unmapped enums and unknown devices give
        /// false.
        /// </summary>
        public bool SetAnalogInputStateInt(InputAnalogEnum inputAnalogEnum, int value)
        {
            if (!_inputAnalogChannels.ContainsKey(inputAnalogEnum))
            {
                return false;
            }

            (string deviceId, int analogChannel) = _inputAnalogChannels[inputAnalogEnum];

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetAnalogInputStateInt(analogChannel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("There are no analog inputs on the robot controller. Most likely you called SetAnalogInput() with a channel parameter >= 100 on the SiLA server, please call with channel param <= 99 for the local analog inputs on the microcontroller.");
            }

            var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
            if (gpioService != null)
            {
                var response = gpioService.SetAnalogInputInt(deviceId, analogChannel, value).Result;
                return response.CommandSuccess;
            }
            return false;
        }

        /// <summary>
        /// Float form of SetAnalogInputStateInt; the robot controller branch throws
        /// NotImplementedException here instead of NotSupportedException.
        /// </summary>
        public bool SetAnalogInputStateFloat(InputAnalogEnum inputAnalogEnum, float value)
        {
            if (!_inputAnalogChannels.ContainsKey(inputAnalogEnum))
            {
                return false;
            }

            (string deviceId, int analogChannel) = _inputAnalogChannels[inputAnalogEnum];

            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return _microcontroller.SetAnalogInputStateFloat(analogChannel, value);
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotImplementedException("Not implemented on RobotController.");
            }

            var gpioService = _gpioServices.FirstOrDefault(ds => ds.FindDevice(deviceId) != null);
            if (gpioService != null)
            {
                var response = gpioService.SetAnalogInputFloat(deviceId, analogChannel, value).Result;
                return response.CommandSuccess;
            }
            return false;
        }

        /// <summary>
        /// Starts the polling loop on a new thread. IsBackground stays at its default of false, so
        /// the thread keeps the process alive until Enabled is set to false.
        /// </summary>
        public void Run()
        {
            _worker = new Thread(MonitorInputIO)
            {
                Name = "GPIO Input/Output Monitor",
                Priority = ThreadPriority.AboveNormal
            };
            _worker.Start();
        }

        private bool _enabled = false;
        /// <summary>
        /// Only the monitor loop reads this, once per pass. Clearing it stops the loop after the
        /// current pass, which can take up to about a second plus the time the reads take.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        /// <summary>
        /// Copies the robot inputs last cached by the monitor. An input that carries no enum is
        /// replaced by a copy tagged Unknown that keeps its channel, time, inversion and value.
        /// Before the first reading it returns empty args, never null.
        /// </summary>
        public DiagnosticDigitalInputsChangedEventArgs GetRobotDigitalInputs()
        {
            DiagnosticDigitalInputsChangedEventArgs combo = new DiagnosticDigitalInputsChangedEventArgs();

            DiagnosticDigitalInputsChangedEventArgs ea = _robotControllerLastDiDiagnostic;

            if (ea != null)
            {
                foreach (var input in ea.Inputs)
                {
                    if (!input.Types.Any())
                    {
                        combo.Inputs.Add(new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(input.Channel, new List<InputDigitalEnum>() { InputDigitalEnum.Unknown }, input.When, input.Inverted) { Value = input.Value });
                    }
                    else
                    {
                        combo.Inputs.Add(input);
                    }
                }
            }

            return combo;
        }

        /// <summary>
        /// Same relabelling as GetRobotDigitalInputs, but from a fresh provider read.
        /// _robotProvider must be set, which the monitor checks before calling.
        /// </summary>
        public DiagnosticDigitalInputsChangedEventArgs ReadRobotDigitalInputs()
        {
            DiagnosticDigitalInputsChangedEventArgs combo = new DiagnosticDigitalInputsChangedEventArgs();

            DiagnosticDigitalInputsChangedEventArgs ea = _robotProvider.GetDigitalInputs();

            if (ea != null)
            {
                foreach (var input in ea.Inputs)
                {
                    if (!input.Types.Any())
                    {
                        combo.Inputs.Add(new DiagnosticDigitalInputsChangedEventArgs.DigitalInput(input.Channel, new List<InputDigitalEnum>() { InputDigitalEnum.Unknown }, input.When, input.Inverted) { Value = input.Value });
                    }
                    else
                    {
                        combo.Inputs.Add(input);
                    }
                }
            }

            return combo;
        }

        /// <summary>
        /// The breaker and benchtop caches start false and are written only by the input
        /// evaluation.
        /// </summary>
        private bool _cb1 = false;
        private bool _cb2 = false;
        private bool _cb3 = false;
        private bool _benchtopEnclosure = false;
        /// <summary>
        /// Holds the time of the last accepted imager-doors change, used for the 500 ms window.
        /// </summary>
        private DateTime _imagerDoorsDebounce = DateTime.MinValue;
        /// <summary>
        /// These hold the last robot input and output states as bit masks. Changes are detected by
        /// comparing against them. The input mask starts unset, so the first input reading is
        /// always evaluated, even when every input reads 0. The output mask starts at 0, so an
        /// all-zero first output reading raises no event.
        /// </summary>
        private ulong? _lastRobotDIState;
        private ulong _lastRobotDOState;

        /// <summary>
        /// Output-side version of the relabelling. Null args give an empty result, an output with
        /// no enum becomes a copy tagged Unknown, and other outputs are added as they are.
        /// </summary>
        private DiagnosticDigitalOutputsChangedEventArgs Microcontroller_DigitalOutputsChanged(
            DiagnosticDigitalOutputsChangedEventArgs ea)
        {
            DiagnosticDigitalOutputsChangedEventArgs combo = new DiagnosticDigitalOutputsChangedEventArgs();

            if (ea != null)
            {
                foreach (var output in ea.Outputs)
                {
                    if (!output.Types.Any())
                    {
                        combo.Outputs.Add(new DiagnosticDigitalOutputsChangedEventArgs.DigitalOutput(output.Channel, new List<OutputDigitalEnum>() { OutputDigitalEnum.Unknown }, output.When) { Value = output.Value });
                    }
                    else
                    {
                        combo.Outputs.Add(output);
                    }
                }
            }

            return combo;
        }

        /// <summary>
        /// Reads the robot provider's outputs live and relabels them. Only the monitor uses it,
        /// after checking that the provider is set.
        /// </summary>
        private DiagnosticDigitalOutputsChangedEventArgs Microcontroller_DigitalOutputsChanged()
        {
            DiagnosticDigitalOutputsChangedEventArgs combo = _robotProvider.GetDigitalOutputs();
            return Microcontroller_DigitalOutputsChanged(combo);
        }

        /// <summary>
        /// Returns the last robot outputs the monitor saw change, relabelled. It is empty before
        /// any change has been seen.
        /// </summary>
        public DiagnosticDigitalOutputsChangedEventArgs GetRobotDigitalOutputs()
        {
            DiagnosticDigitalOutputsChangedEventArgs combo = _robotProviderLastDoDiagnostic;
            return Microcontroller_DigitalOutputsChanged(combo);
        }

        /// <summary>
        /// Each pass reads the robot inputs and outputs when a provider exists, then polls every
        /// device of every GPIO service, then sleeps for one second. Robot data is passed on only
        /// when its packed bits change, whereas service data is raised on each pass.
        /// </summary>
        private void MonitorInputIO(object data)
        {
            // Setting Enabled here means that a false written before the thread starts is
            // overwritten.
            Enabled = true;

            while (Enabled)
            {
                try
                {
                    int spinner = 0;

                    if (_robotProvider != null)
                    {
                        var diDiagnostic = ReadRobotDigitalInputs();
                        if (diDiagnostic != null)
                        {
                            // ValuesAsULong packs the input values into one number, so a change in
                            // any single value makes the numbers differ. The first reading always
                            // differs, because the cache starts unset.
                            ulong newState = diDiagnostic.ValuesAsULong;
                            if (newState != _lastRobotDIState)
                            {
                                _lastRobotDIState = newState;
                                // The evaluation runs before RobotDigitalInputsChanged is raised,
                                // so the safety flags and their events are updated first.
                                RobotController_DigitalInputsChanged(this, diDiagnostic);
                                RobotDigitalInputsChanged.HandleBeginInvoke(diDiagnostic);
                            }
                        }

                        var doDiagnostic = Microcontroller_DigitalOutputsChanged();
                        if (doDiagnostic != null)
                        {
                            ulong newState = doDiagnostic.ValuesAsULong;
                            if (doDiagnostic.ValuesAsULong != _lastRobotDOState)
                            {
                                _lastRobotDOState = newState;
                                // Stored only on change, and read without the lock by
                                // GetRobotDigitalOutputs.
                                _robotProviderLastDoDiagnostic = doDiagnostic;
                                RobotDigitalOutputsChanged.HandleBeginInvoke(doDiagnostic);
                            }
                        }
                    }

                    foreach (var gpioServiceController in _gpioServices)
                    {
                        var deviceIdentifiers = gpioServiceController.DeviceIdentifiers();
                        spinner += deviceIdentifiers.Count;
                        foreach (var deviceIdentifier in deviceIdentifiers)
                        {
                            // Each of the four calls returns a task. Reading Result blocks this
                            // thread, so a slow service device delays the whole pass, including
                            // the next robot read.
                            var aiResult = gpioServiceController.AnalogInputs(deviceIdentifier);
                            var aoResult = gpioServiceController.AnalogOutputs(deviceIdentifier);
                            var diResult = gpioServiceController.DigitalInputs(deviceIdentifier);
                            var doResult = gpioServiceController.DigitalOutputs(deviceIdentifier);

                            // A null task skips that event; otherwise the payload is raised
                            // whatever the command status.
                            if (aiResult != null)
                            {
                                AnalogInputsChanged.HandleBeginInvoke(aiResult.Result.Item2);
                            }
                            if (aoResult != null)
                            {
                                AnalogOutputsChanged.HandleBeginInvoke(aoResult.Result.Item2);
                            }
                            if (diResult != null)
                            {
                                DigitalInputsChanged.HandleBeginInvoke(diResult.Result.Item2);
                            }
                            if (doResult != null)
                            {
                                DigitalOutputsChanged.HandleBeginInvoke(doResult.Result.Item2);
                            }
                        }
                    }

                    // spinner counts the service devices polled this pass; the pause is one second
                    // either way.
                    if (spinner == 0)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception)
                {
                    // An exception ends the pass early and skips the sleep, and the loop starts
                    // again at once while Enabled stays true.
                    continue;
                }
            }
        }

        /// <summary>
        /// Starts one device. The microcontroller is started only if it implements
        /// IMicrocontroller. Any other name, including the robot controller's, goes to the first
        /// service whose FindDevice knows it, and unknown names do nothing.
        /// </summary>
        public void Run(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return;
                }

                if (_microcontroller is Microcontroller.IMicrocontroller mc)
                {
                    mc.Run();
                }
            }
            else
            {
                _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null)?.Run(deviceId);
            }
        }

        /// <summary>
        /// The robot controller always counts as connected. The microcontroller's answer comes from
        /// IMicrocontroller, to which the device is cast directly, so a device without that
        /// interface throws InvalidCastException.
        /// </summary>
        public bool Connected(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).Connected;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                return true;
            }

            var gpioService = _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null);
            return gpioService != null && gpioService.Connected(deviceId);
        }

        /// <summary>
        /// Same routing and rules as Connected, reading Ready instead.
        /// </summary>
        public bool Ready(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return false;
                }

                return ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).Ready;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                return true;
            }

            var gpioService = _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null);
            return gpioService != null && gpioService.Ready(deviceId);
        }

        /// <summary>
        /// The robot controller branch is empty, so connecting it does nothing, and unknown ids do
        /// nothing either. The microcontroller needs IMicrocontroller, as in Connected.
        /// </summary>
        public void Connect(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return;
                }

                ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).Connect();
            }
            else if (deviceId == RobotControllerDeviceName)
            {

            }
            else
            {
                _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null)?.Connect(deviceId);
            }
        }

        /// <summary>
        /// Mirror of Connect: nothing happens for the robot controller or for unknown ids.
        /// </summary>
        public void Disconnect(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return;
                }

                ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).Disconnect();
            }
            else if (deviceId == RobotControllerDeviceName)
            {

            }
            else
            {
                _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null)?.Disconnect(deviceId);
            }
        }

        /// <summary>
        /// 0 means no rate is available: there is no microcontroller, the id is the robot
        /// controller, or no service knows the id.
        /// </summary>
        public ushort CurrentFrameRate(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return 0;
                }

                return ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).CurrentFrameRate;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                return 0;
            }

            var gpioService = _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null);
            if (gpioService == null)
            {
                return 0;
            }
            return gpioService.CurrentFrameRate(deviceId);

        }

        /// <summary>
        /// Same routing and zero cases as CurrentFrameRate.
        /// </summary>
        public ushort BallparkFrameRate(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return 0;
                }
                return ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).BallparkFrameRate;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                return 0;
            }

            var gpioService = _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null);
            if (gpioService == null)
            {
                return 0;
            }
            return gpioService.BallparkFrameRate(deviceId);
        }

        /// <summary>
        /// Returns the microcontroller object itself or the service's device, and null for an
        /// unknown id or an absent microcontroller. The robot controller has no device object, so
        /// it throws.
        /// </summary>
        public IGpioDevice FindDevice(string deviceId)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                return _microcontroller;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("No current GpioDevice for the RobotController.");
            }

            return _gpioServices.FirstOrDefault(gs => gs.FindDevice(deviceId) != null)?.FindDevice(deviceId);
        }

        /// <summary>
        /// The cache written by UpdateLights; the Lights getter returns it only when the
        /// microcontroller lacks IMicrocontroller.
        /// </summary>
        private bool _lights = false;

        /// <summary>
        /// Reads the Lights input where it is mapped. It gives false when the input is unmapped or
        /// the microcontroller is missing, the IMicrocontroller's Lights for the microcontroller,
        /// and a live GetDigitalInput for a service device, where a null result reads as false.
        /// </summary>
        public bool Lights
        {
            get
            {
                if (!_inputDigitalChannels.ContainsKey(InputDigitalEnum.Lights))
                {
                    return false;
                }

                (string deviceId, int digChannel) = _inputDigitalChannels[InputDigitalEnum.Lights];

                if (deviceId == MicrocontrollerDeviceName)
                {
                    if (_microcontroller == null)
                    {
                        return false;
                    }

                    if (!(_microcontroller is BioAssemblyBot.Core.Microcontroller.IMicrocontroller mcModule))
                    {
                        return _lights;
                    }

                    return mcModule.Lights;

                }
                else if (deviceId == RobotControllerDeviceName)
                {
                    throw new NotSupportedException("The light signals don't use the RobotController.");
                }

                return GetDigitalInput(InputDigitalEnum.Lights) ?? false;
            }
        }

        private void UpdateLights(bool state)
        {
            _lights = state;
        }

        private bool _toolOnArm = false;
        /// <summary>
        /// Only the input evaluation sets this, through UpdateToolOnArm; it starts false.
        /// </summary>
        public bool ToolOnArm
        {
            get
            {
                return _toolOnArm;
            }
        }

        private void UpdateToolOnArm(bool state)
        {
            _toolOnArm = state;
        }

        /// <summary>
        /// For the microcontroller, the lights are switched through IMicrocontroller and the cache
        /// is updated at once. For other ids, deviceId isn't used for routing: the Lights output is
        /// written wherever it is mapped, and the cache waits for the next input evaluation.
        /// </summary>
        public void SetLights(string deviceId, bool state, Physical.IPhysicalProvider physicalProvider)
        {
            if (deviceId == MicrocontrollerDeviceName)
            {
                if (_microcontroller == null)
                {
                    return;
                }

                ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).SetLights(state, physicalProvider);
                UpdateLights(state);
                return;
            }
            else if (deviceId == RobotControllerDeviceName)
            {
                throw new NotSupportedException("The light signals don't use the RobotController.");

            }

            SetDigitalOutput(OutputDigitalEnum.Lights, state);
        }

        /// <summary>
        /// Looks only at the local calibration's output list, not at GPIO service channels. It is
        /// true when a ResetRobotController output exists and sits on a device other than the robot
        /// controller.
        /// </summary>
        public bool CanAutomaticallyResetRobotController()
        {
            OutputDigitalChannel output = _calibration.Channels.OutputDigitalChannels.FirstOrDefault(o => o.OutputDigitalEnum == OutputDigitalEnum.ResetRobotController);      
            if (output == null)
            {
                return false;
            }

            if (output.DeviceIdentifier == RobotControllerDeviceName)
            {
                return false; // because the controls are on RobotController, it's useless to auto-reset
            }

            return true;
        }

        /// <summary>
        /// Does nothing when automatic reset isn't possible. Otherwise the deviceId argument, not
        /// the calibration, picks the path: the microcontroller resets the controller itself with
        /// offTimeMs, the robot controller throws, and any other id pulses the mapped reset output.
        /// Example: offTimeMs 2000 sets the output true, waits 2 s without blocking, then sets it
        /// false.
        /// </summary>
        public async System.Threading.Tasks.Task AutomaticallyResetRobotControllerAsync(string deviceId, ushort offTimeMs)
        {
            if (CanAutomaticallyResetRobotController())
            {
                if (deviceId == MicrocontrollerDeviceName)
                {
                    if (_microcontroller == null)
                    {
                        throw new Exception("No microcontroller available to reset the RobotController.");
                    }

                    ((BioAssemblyBot.Core.Microcontroller.IMicrocontroller)_microcontroller).ResetRobotController(offTimeMs);
                }
                else if (deviceId == RobotControllerDeviceName)
                {
                    throw new NotSupportedException("The RobotController will not allow itself to be power-cycled.");
                }
                else
                {
                    SetDigitalOutput(OutputDigitalEnum.ResetRobotController, true);
                    await System.Threading.Tasks.Task.Delay(offTimeMs);
                    SetDigitalOutput(OutputDigitalEnum.ResetRobotController, false);
                }
            }
        }

        /// <summary>
        /// True only when every door, glovebox, light-curtain and imager getter reads true and
        /// GeneralDoorSafety reads false. Those getters treat an input without a channel as closed,
        /// so an unconfigured element never makes this false. The emergency buttons and breakers
        /// are not part of it; EstopActive covers them.
        /// </summary>
        public bool AllSafetyElements()
        {
            return LeftDoor &&
                    LeftFrontDoor &&
                    RightFrontDoor &&
                    RightDoor &&
                    FrontLightCurtain &&
                    FrontGlovebox &&
                    BackGlovebox &&
                    LeftGlovebox &&
                    RightGlovebox &&
                    LeftRearEnclosureDoor &&
                    RightRearEnclosureDoor &&
                    ImagerDoor &&
                    ImagerEnclosureFrontDoor &&
                    ImagerEnclosureLeftDoor &&
                    ImagerEnclosureRightDoor &&
                    ImagerEnclosureRearDoor &&
                    ImagerDoorsSafety &&
                    !GeneralDoorSafety;
        }

        /// <summary>
        /// Returns the cached benchtop enclosure input. It starts false until the first evaluation
        /// and, unlike the door getters, has no missing-channel rule.
        /// </summary>
        public bool BenchtopEnclosure()
        {
            return _benchtopEnclosure;
        }
    }
}
