/*
 * Drives the modular stage power output line to the requested state. When switching on with a
 * positive insert delay, it also blocks the calling thread for that delay and shows a wait message
 * in the robot's step description. The constructor registers two requirements: a stage must be
 * given, and its Name must equal the literal checked in IsModularStageConnected. Any failure
 * inside Execute is logged and reported only by setting Status to Faulted, and nothing is rethrown
 * to the caller.
 */
using System;
using System.Collections.Generic;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Physical.ModularStage.Insert;
using BioAssemblyBot.Core.Physical.ModularStage;
using System.Threading;

namespace BioAssemblyBot.Core.Orchestration.ModularStage
{
    ///<Summary>
    ///Switches the power of the modular stage and, when powering on, waits for the stage to start.
    ///</Summary>
    public sealed class SetModularStagePowerOrchestration : Components.Orchestration
    {
        /// <summary>
        /// Logger for this class
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IGpioManager gpio;
        private readonly IRobotProvider robot;

        /// <summary>
        /// True switches the stage on and false switches it off; the same value is written to the
        /// output line.
        /// </summary>
        private readonly bool power;
        private readonly IModularStageInsert insert;
        private readonly IModularStage stage;

        public SetModularStagePowerOrchestration(IModularStage stage, IModularStageInsert insert, bool power, IGpioManager io, IRobotProvider robot) : base("Set Modular Stage Power", 10, false, null, OrchestratalPriorityLevel.Background)
        {
            this.robot = robot;
            this.gpio = io;
            this.power = power;
            this.insert = insert;
            this.stage = stage;
            var requirements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(IsModularStageNotNull,"A modular stage is required to cycle power to it."),
                new OrchestrationValidation(IsModularStageConnected,"ModularStage Power cycle requires modular stage " + stage?.Name + " to be connected.")
            };
            Requirements = requirements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                if(!gpio.SetDigitalOutput(OutputDigitalEnum.ModularStagePowerSignal, power))
                    throw new Exception(string.Format("Could not set GPIO signal {0} to power modular stage.", gpio.SetDigitalOutput(OutputDigitalEnum.ModularStagePowerSignal, power)));

                //If powering ON, wait for the delay
                if(power && insert?.PowerOnDelayTimeMs > 0)
                {
                    // With no insert, insert?.PowerOnDelayTimeMs is null and the test above is
                    // false, so no wait happens. The delay is divided by 1000 only for this
                    // message; the sleep below uses the raw millisecond value.
                    var message = string.Format("Waiting {0} s for modular stage to power on and home.", insert?.PowerOnDelayTimeMs / 1000);
                    log.Info(message);
                    robot.StepDescription = message;
                    // Blocks this thread for the whole delay. The step description is cleared
                    // afterwards so it no longer shows the wait.
                    Thread.Sleep(insert.PowerOnDelayTimeMs);
                    robot.StepDescription = string.Empty;
                }
            }
            catch (Exception e)
            {
                log.Error("EXCEPTION: " + e.Message + "\n" + e.StackTrace);
                Status = OrchestratalStatus.Faulted;
            }
            finally
            {
                // Every path that did not fault ends as Finished, including powering off, where
                // there is no wait.
                if (Status != OrchestratalStatus.Faulted)
                    Status = OrchestratalStatus.Finished;
            }
        }

        private bool IsModularStageNotNull() => stage != null;
        /// <summary>
        /// Connection is judged only by the stage's Name matching this literal, not by querying the
        /// hardware.
        /// </summary>
        private bool IsModularStageConnected() => stage.Name == "PoweredModularStage";
    }
}
