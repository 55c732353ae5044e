using BioAssemblyBot.Core.Orchestration.Components;
using System;
using log4net;
using BioAssemblyBot.Core.Provider;

namespace BioAssemblyBot.Core.Orchestration.Movement.Speed
{
    public sealed class SpeedOrchestration : PrintStateOrchestration
    {

        readonly ILog logger;
        readonly IEventSender sender;
        readonly SpeedType speedType;
        readonly SpeedSetting speedSetting;
        public SpeedOrchestration(IRobotProvider robot, IEventSender eventSender, SpeedType speedType, SpeedSetting speedSetting)
            : base(robot, nameof(SpeedOrchestration))
        {
            logger = LogManager.GetLogger(typeof(SpeedOrchestration));
            sender = eventSender;
            this.speedType = speedType;
            this.speedSetting = speedSetting;
        }

        public override void Execute()
        {
            try
            {
                bool powerHigh;
                double speed, acceleration;
                // getSpeedSettings catches its own errors, reports them and sets Status, then
                // returns normally; a faulted pair is then not applied.
                getSpeedSettings(out powerHigh, out speed, out acceleration);
                if (Status == OrchestratalStatus.Faulted)
                    return;

                Robot.PowerHigh = powerHigh;
                Robot.Speed = speed;
                Robot.Acceleration = acceleration;
            }

            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                var errString = "Error in " + nameof(SpeedOrchestration) + ": " + e;
                logger.Error(errString);
                sender.SendEvent(errString, BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this, "Speed Orchestration Error: " + e.Message));
                return;
            }


            Status = OrchestratalStatus.Finished;
        }

        /// <summary>
        /// Picks power, speed and acceleration for the pair of speedType and speedSetting.
        /// Unsupported pairs throw NotSupportedException, which is caught here. Power stays at the
        /// allowed low setting except for High presets.
        /// </summary>
        void getSpeedSettings(out bool powerHigh, out double speed, out double acceleration)
        {
            /* Summary
                Default => Default, Low, High
                Displacement => Default, Low, High
                MeasureStageLevel => Default, Low, High
                TipDetect => Not supported
                StorageBay => Low, High
                Leveling => Default
                LightHeadMeasurement => Low, High
                HotUVLightMeasurement => Low, High
                ArmFlip => Low, High
             */
            powerHigh = Robot.Robot.GetAllowedPowerLowSetting();
            // Out parameters must be assigned before the try. Any type not handled below is not
            // supported.
            speed = 0.0;
            acceleration = 0.0;
            try
            {
                if (speedType == SpeedType.Default
                    || speedType == SpeedType.Displacement
                    || speedType == SpeedType.MeasureStageLevel)
                {
                    switch (speedSetting)
                    {
                        case SpeedSetting.Default:
                            speed = ReadOnlyCalibration.Default.Speed;
                            acceleration = ReadOnlyCalibration.Default.Acceleration;
                            break;
                        case SpeedSetting.Low:
                            speed = ReadOnlyCalibration.Default.LowSpeed;
                            acceleration = ReadOnlyCalibration.Default.LowAcceleration;
                            break;
                        case SpeedSetting.High:
                            // when high power setting is switched on, a manual displacement can be a risk of collision of hand with osd.
                            powerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                            speed = ReadOnlyCalibration.Default.HighSpeed;
                            acceleration = ReadOnlyCalibration.Default.HighAcceleration;
                            break;
                        default:
                            throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                    }
                }
                else if (speedType == SpeedType.TipDetect)
                {
                    // we don't set the speed for Tip Detection as this is done in TipDetect
                    throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                }
                else if (speedType == SpeedType.StorageBay)
                {
                    switch (speedSetting)
                    {
                        case SpeedSetting.Low:
                            speed = ReadOnlyCalibration.StorageBays.LowSpeed;
                            acceleration = ReadOnlyCalibration.StorageBays.LowAcceleration;
                            break;
                        case SpeedSetting.High:
                            speed = ReadOnlyCalibration.StorageBays.HighSpeed;
                            acceleration = ReadOnlyCalibration.StorageBays.HighAcceleration;
                            // when high power setting is switched on, a manual displacement can be a risk of collision of hand with osd.
                            powerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                            break;
                        default:
                            throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                    }

                }
                else if (speedType == SpeedType.Leveling)
                {
                    // Leveling has a single calibrated speed, so only Default is accepted.
                    if (speedSetting != SpeedSetting.Default)
                        throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                    speed = ReadOnlyCalibration.LevelingValues.Speed;
                    acceleration = ReadOnlyCalibration.LevelingValues.Acceleration;
                }
                else if (speedType == SpeedType.LightHeadMeasurement)
                {
                    switch (speedSetting)
                    {
                        case SpeedSetting.Low:
                            speed = ReadOnlyCalibration.LightHeadMeasurement.LowSpeed;
                            acceleration = ReadOnlyCalibration.LightHeadMeasurement.LowAcceleration;
                            break;
                        case SpeedSetting.High:
                            speed = ReadOnlyCalibration.LightHeadMeasurement.HighSpeed;
                            acceleration = ReadOnlyCalibration.LightHeadMeasurement.HighAcceleration;
                            // when high power setting is switched on, a manual displacement can be a risk of collision of hand with osd.
                            powerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                            break;
                        default:
                            throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                    }

                }
                else if (speedType == SpeedType.HotUvLightMeasurement)
                {
                    switch (speedSetting)
                    {
                        case SpeedSetting.Low:
                            speed = ReadOnlyCalibration.RingLightMeasurement.LowSpeed;
                            acceleration = ReadOnlyCalibration.RingLightMeasurement.LowAcceleration;
                            break;
                        case SpeedSetting.High:
                            speed = ReadOnlyCalibration.RingLightMeasurement.HighSpeed;
                            acceleration = ReadOnlyCalibration.RingLightMeasurement.HighAcceleration;
                            // when high power setting is switched on, a manual displacement can be a risk of collision of hand with osd.
                            powerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                            break;
                        default:
                            throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                    }

                }
                else if (speedType == SpeedType.ArmFlip)
                {
                    switch (speedSetting)
                    {
                        case SpeedSetting.Low:
                            speed = Robot.Robot.Flip.Arm.LowSpeed;
                            acceleration = Robot.Robot.Flip.Arm.LowAcceleration;
                            break;
                        case SpeedSetting.High:
                            speed = Robot.Robot.Flip.Arm.HighSpeed;
                            acceleration = Robot.Robot.Flip.Arm.HighAcceleration;
                            // when high power setting is switched on, a manual displacement can be a risk of collision of hand with osd.
                            powerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                            break;
                        default:
                            throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                    }

                }
                else
                {
                    throw new NotSupportedException($"{speedType} has no implemenation for {speedSetting}");
                }
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                var errString = "Error getting Speed settings in " + nameof(SpeedOrchestration) + ": " + e;
                logger.Error(errString);
                sender.SendEvent(errString, BabEvent.SeverityLevel.Anomaly);
                FireOnExceptionThrown(new OrchestrationException(this, "Speed Orchestration Error: " + e.Message));
                return;
            }
            Status = OrchestratalStatus.Finished; 
        }
    }
}
