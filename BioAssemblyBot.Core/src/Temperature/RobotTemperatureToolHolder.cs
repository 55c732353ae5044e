/*
 * Specializes the robot arm's temperature tool holder for tools whose heating or cooling side is
 * chosen on the robot. Start and Stop first switch an attached HeatingCooling tool into the
 * requested mode or into deactivated through the physical provider's robot, then defer to the base
 * class. AddTool registers the tool, waits out the signal delay for heating and cooling kinds, and
 * then sets the matching operation mode against the robot. The tool-type lock flag is only stored
 * here.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Temperature
{
    [Serializable]
    [DataContract]
    public class RobotTemperatureToolHolder : TemperatureToolHolder
    {
        /// <summary>
        /// We need to lock the tool type between heating or cooled for heating cooling tool.
        /// This is to prevent lighthouse sensor from causing an interrupt and unlocking the
        /// tool type.
        /// </summary>
        private bool _isToolTypeLocked;

        /// <summary>
        /// The robot given to the constructor, passed as the target object whenever AddTool sets an
        /// operation mode.
        /// </summary>
        private readonly PhysicalObject Robot;

        /// <summary>
        /// Emperically, this is the recommended amount of time to to allow for the temperature signal to be piped through the machine.
        /// </summary>
        private const int TemperatureSignalInvalidDelay = 757;

        public RobotTemperatureToolHolder(Robot robot, IPhysicalProvider physicalProvider, InputAnalogEnum? toolInputIdentificationEnum, ICollection<TemperatureChannelMode> temperatureChannelModes, IGpioManager io, CalibrationValues calibrationValues) : base(robot, physicalProvider, toolInputIdentificationEnum, temperatureChannelModes, io, calibrationValues)
        {
            Robot = robot;
        }

        /// <summary>
        /// Assigning the value it already has returns early; otherwise the flag is stored with no
        /// other side effect in this class.
        /// </summary>
        public bool IsToolTypeLocked
        {
            get => _isToolTypeLocked;
            set
            {
                if (value == _isToolTypeLocked)
                {
                    return;
                }

                _isToolTypeLocked = value;
            }
        }

        public override TemperatureStartResult Start(TemperatureOperationMode operationMode, float targetTemperature)
        {
            // Only an attached HeatingCooling tool needs a mode switch; with any other tool or
            // none, the null-conditional yields no match and the call goes straight to the base
            // start.
            if (CurrentTool(false)?.ToolType == ToolType.HeatingCooling)
            {
                switch (operationMode)
                {
                    case TemperatureOperationMode.Cooling:
                        PhysicalProvider.Robot.SelectHeatingCoolingToolAsCooling();
                        break;
                    case TemperatureOperationMode.Heating:
                        PhysicalProvider.Robot.SelectHeatingCoolingToolAsHeating();
                        break;
                    // Unknown and any unlisted mode throw before the sleep and before the base
                    // start, so nothing is started for them.
                    case TemperatureOperationMode.Unknown:
                        throw new NotSupportedException((("IJEAhhFsEm>DrCftEfCoEtEvDnDnGlDlBeHEqGhFqFqCfCfCu<EPb")));
                    default:
                        throw new NotImplementedException($"Operation mode {operationMode} is not supported.");
                }
                // Blocks the calling thread for the signal delay after the mode switch, so the
                // base start reads a valid temperature signal.
                Thread.Sleep(TemperatureSignalInvalidDelay);
            }
            return base.Start(operationMode, targetTemperature);
        }

        public override bool Stop()
        {
            // A HeatingCooling tool is switched to deactivated before the base stop runs; other
            // tools go straight to the base.
            if (CurrentTool(false)?.ToolType == ToolType.HeatingCooling)
            {
                PhysicalProvider.Robot.SelectHeatingCoolingToolAsDeactivated();
            }
            return base.Stop();
        }

        /// <summary>
        /// Declared async void, so the caller regains control at the first await, before the mode
        /// is set, and cannot await completion or catch an exception raised after the delay.
        /// </summary>
        public override async void AddTool(Tool tool)
        {
            base.AddTool(tool);
            switch (tool.ToolType)
            {
                case ToolType.Heating:
                case ToolType.HeatingCooling:
                case ToolType.HeatingRingLight365:
                case ToolType.HeatingRingLight405:
                case ToolType.Voltron:
                case ToolType.HeatingV2:
                    // Unlike the blocking sleep in Start, this delay is awaited, so the thread
                    // that added the tool is not held for it.
                    await Task.Delay(TemperatureSignalInvalidDelay);
                    SetTemperatureOperationMode(TemperatureOperationMode.Heating, Robot);
                    break;
                case ToolType.Cooling:
                case ToolType.CoolingV2:
                    await Task.Delay(TemperatureSignalInvalidDelay);
                    SetTemperatureOperationMode(TemperatureOperationMode.Cooling, Robot);
                    break;
                // Unrecognized tool kinds get Unknown at once, with no delay.
                default:
                    SetTemperatureOperationMode(TemperatureOperationMode.Unknown, Robot);
                    break;
            }
        }

        /// <summary>
        /// Names the attached tool's type for log output, or None when CurrentTool returns null.
        /// </summary>
        public override string LoggerFriendlyName
        {
            get
            {
                var toolType = CurrentTool(false)?.ToolType;
                if (toolType != null)
                {
                    return $"RobotTemperatureToolHolder (Attached Tool: {toolType})";
                }
                return "RobotTemperatureToolHolder (Attached Tool: None)";
            }
        }
    }
}
