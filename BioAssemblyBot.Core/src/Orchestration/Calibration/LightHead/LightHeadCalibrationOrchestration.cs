/*
 * Runs the light controller's auto-calibration for the light head on the robot and reports the
 * outcome through an update event. Execute checks that a tool is mounted and ready. It then asks
 * the controller for auto-calibration, calibration hours, system expiration and the irradiance
 * range at FocusedOnPoint25InchNozzle for the lens matching the constructor's diameter. All
 * results go into one LightHeadCalibrationEventArgs; if any call failed, it then throws, so the
 * orchestration faults and raises its exception callback after the update has been sent. The
 * requirement list accepts only the four ambient light head tool types.
 */
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.LightController;
using BioAssemblyBot.Core.LightController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.Calibration.LightHead
{
    public class LightHeadCalibrationOrchestration : PrintStateOrchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(LightHeadCalibrationOrchestration));
        private readonly IPhysicalProvider physicalProvider;
        private readonly ILightController lightController;
        private readonly float lensDiameter;

        public LightHeadCalibrationOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, ILightController lightController, float lensDiameter) : base(robot, "Light Head Calibration Orchestration")
        {
            this.lightController = lightController;
            this.physicalProvider = physicalProvider;
            this.lensDiameter = lensDiameter;

            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(()=>
                    this.lightController != null, "Must have non-null lightController"),
                new OrchestrationValidation(()=>
                    IsAmbientLightHead(),"Must have a tool selected"),
                
            };
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                var tool = physicalProvider.Robot.CurrentTool();
                if (tool == null)
                {
                    // Each early failure sends an update with Success false and hours 0 before
                    // throwing, so listeners get it as well as the exception callback.
                    FireOnUpdate(new LightHeadCalibrationEventArgs(false, "No tool selected.", 0, null, null, null));
                    throw new RobotException("No tool selected.");
                }
                // Result blocks the calling thread until the tool's readiness task completes, with
                // no cancellation.
                if (!tool.BlockTaskUntilReady(CancellationToken.None).Result)
                {
                    FireOnUpdate(new LightHeadCalibrationEventArgs(false, "Tool not present.", 0, null, null, null));
                    throw new RobotException("Tool not present.");
                }
                // All four controller calls run even if an earlier one fails, so the event carries
                // every value that could be read.
                var autoCalibrated = lightController.AutoCalibrate(tool.ToolType, out var response);
                var hoursRetrieved = lightController.GetCalibrationHours(tool.ToolType, out var hours);
                var expirationRetrieved = lightController.GetCalibrationSystemExpiration(out var expired);
                var lens = this.lightController.GetLens(tool.ToolType, this.lensDiameter);
                var usage = new LightHeadUsage(LightHeadArmPositionEnum.FocusedOnPoint25InchNozzle, lens, 0, 0);
                var irradianceRetrieved = lightController.GetIrradianceRange(tool.ToolType, tool.Identifier, usage, out var minimumIrradiance, out var maximumIrradiance, out var locationIrradiance, out var rangeResponse);
                // If auto-calibration succeeded but the range read failed, the message becomes
                // "Unable to get irradiance range." followed by the range response; otherwise the
                // auto-calibration response is kept.
                if (autoCalibrated && !irradianceRetrieved)
                {
                    response = "Unable to get irradiance range." + Environment.NewLine + rangeResponse;
                }
                // Success requires all four flags to be true; the calls have already run, so & and
                // && give the same result here.
                bool success = autoCalibrated & expirationRetrieved & hoursRetrieved & irradianceRetrieved;
                FireOnUpdate(new LightHeadCalibrationEventArgs(success, response, hours, minimumIrradiance, maximumIrradiance, expired));
                if (!success)
                {
                    // The message lists each retrieval flag, so a failure shows which read
                    // returned false.
                    throw new RobotException("Light head calibration failed: " + response + "\n"
                        + String.Format("System Expiration Read: {0} System Expired (Null is bad): {1}", expirationRetrieved, expired)
                        + String.Format(" Bulb Hours Read: {0}", hoursRetrieved)
                        + String.Format(" Irradiance Range: {0}", irradianceRetrieved));
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                // Formatting the exception with {0} uses its ToString, so the log entry includes
                // the stack trace and inner exceptions.
                var error = String.Format("Light head calibration faulted. Exception Thrown: {0}", ex);
                log.Error(error);
                FireOnExceptionThrown(new OrchestrationException(this,"Exception thrown: " + ex.Message));
                return;
            }
            Status = OrchestratalStatus.Finished;
        }

        private bool IsAmbientLightHead()
        {
            // A missing tool yields a null type, which matches none of the four values and returns
            // false; each comparison calls CurrentTool again.
            if(this.physicalProvider.Robot.CurrentTool()?.ToolType == ToolType.AmbientLightHead278
                || this.physicalProvider.Robot.CurrentTool()?.ToolType == ToolType.AmbientLightHead365
                || this.physicalProvider.Robot.CurrentTool()?.ToolType == ToolType.AmbientLightHead385
                || this.physicalProvider.Robot.CurrentTool()?.ToolType == ToolType.AmbientLightHead400)
            {
                return true;
            }
            return false;
        }
    }
}
