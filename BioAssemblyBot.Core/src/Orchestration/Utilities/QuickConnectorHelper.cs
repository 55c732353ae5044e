/*
 * Switches a quick connector between engaged and disengaged using a pair of solenoid digital
 * outputs whose channels come from calibration. Both methods look up the two channels and throw
 * InvalidOperationException before touching any output if either is missing. They then drive both
 * outputs off, turn on only the wanted one, and optionally wait the calibrated pneumatic delay.
 * Every output write is checked, and a failed write throws RobotException, leaving the outputs as
 * far as that step got.
 */
using CALBETOR;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;
using System;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.Utilities
{
    public static class QuickConnectorHelper
    {
        public static void EngageQuickConnector(IRobotProvider robot, Physical.IPhysicalProvider physical, bool skipPneumaticDelay = false)
        {
            if(robot == null)
                throw new ArgumentNullException(nameof(robot));
            
            if(physical == null)
                throw new ArgumentNullException(nameof(physical));


            var disengageEndEffectorSolenoid = physical.CalibrationValues.Channels.OutputDigital(OutputDigitalEnum.DisengageSchunk, true);
            if (disengageEndEffectorSolenoid == null)
                throw new InvalidOperationException($@"{Properties.Strings.QuickConnectHelper_Key} {OutputDigitalEnum.DisengageSchunk}");

            var engageEndEffectorSolenoid = physical.CalibrationValues.Channels.OutputDigital(OutputDigitalEnum.EngageSchunk, true);
            if (engageEndEffectorSolenoid == null)
                throw new InvalidOperationException($@"{Properties.Strings.QuickConnectHelper_Key} {OutputDigitalEnum.EngageSchunk}");

            // Both outputs are cleared before one is set, so the engage and disengage solenoids
            // are never on together.
            if (!robot.SetDigitalOutput(engageEndEffectorSolenoid.Value, false))
                throw new RobotException(@"Failed to turn off engaging the quick connector.");

            if (!robot.SetDigitalOutput(disengageEndEffectorSolenoid.Value, false))
                throw new RobotException(@"Failed to turn off disengaging the quick connector.");

            if (!robot.SetDigitalOutput(engageEndEffectorSolenoid.Value, true))
                throw new RobotException(@"Failed to turn on engaging the quick connector.");

            // Sleeps only for a positive delay; with skipPneumaticDelay true the method returns as
            // soon as the output is written, before the calibrated time for the air to act has
            // passed.
            if (physical.CalibrationValues.Pneumatics.EngageDelayMs > 0 &&
                !skipPneumaticDelay)
                Thread.Sleep(physical.CalibrationValues.Pneumatics.EngageDelayMs);
        }

        public static void DisengageQuickConnector(IRobotProvider robot, Physical.IPhysicalProvider physical, bool skipPneumaticDelay = false)
        {
            if (robot == null)
                throw new ArgumentNullException(nameof(robot));

            if (physical == null)
                throw new ArgumentNullException(nameof(physical));

            var disengageEndEffectorSolenoid = physical.CalibrationValues.Channels.OutputDigital(OutputDigitalEnum.DisengageSchunk, true);
            if (disengageEndEffectorSolenoid == null)
                throw new InvalidOperationException($@"{Properties.Strings.QuickConnectHelper_Key} {OutputDigitalEnum.DisengageSchunk}");

            var engageEndEffectorSolenoid = physical.CalibrationValues.Channels.OutputDigital(OutputDigitalEnum.EngageSchunk, true);
            if (engageEndEffectorSolenoid == null)
                throw new InvalidOperationException($@"{Properties.Strings.QuickConnectHelper_Key} {OutputDigitalEnum.EngageSchunk}");

            if (!robot.SetDigitalOutput(engageEndEffectorSolenoid.Value, false))
                throw new RobotException(@"Failed to turn off engaging the quick connector.");

            if (!robot.SetDigitalOutput(disengageEndEffectorSolenoid.Value, false))
                throw new RobotException(@"Failed to turn off disengaging the quick connector.");

            // Same order as engaging, with the disengage output as the one switched on.
            if (!robot.SetDigitalOutput(disengageEndEffectorSolenoid.Value, true))
                throw new RobotException(@"Failed to turn on disengaging the quick connector.");

            // DisengageDelayMs is separate from EngageDelayMs, so each direction can wait a
            // different time.
            if (physical.CalibrationValues.Pneumatics.DisengageDelayMs > 0 &&
                !skipPneumaticDelay)
                Thread.Sleep(physical.CalibrationValues.Pneumatics.DisengageDelayMs);
        }
    }
}
