/*
 * Runs a single tissue gripper pump command as an orchestration step: either stop, or start the
 * pump clockwise for push or counterclockwise for pull, at the configured PWM frequency and at the
 * duty cycle given at construction. The assembly configuration is loaded from disk on each Execute
 * to get the service base URI and the frequency, and the async calls are waited on synchronously.
 * Status moves to Executing, then to Finished on success or to Faulted on any exception, which is
 * logged and reported through the exception event and the event sender rather than rethrown.
 */
using BioAssemblyBot.Core.Orchestration.Components;
using Calbetor.Data.TissueAssembly;
using System;
using System.Collections.Generic;
using log4net;
using BioAssemblyBot.Core.Provider;
using Calbetor.Hardware.TissueGripper.Core.Models;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    public sealed class TissueGripperPumpOrchestration : Components.Orchestration
    {
        private readonly ILog log = LogManager.GetLogger(typeof(TissueGripperPumpOrchestration));

        private readonly IRobotProvider robot;
        private readonly IEventSender eventSender;
        private readonly TissueGripperPumpOperation operation;
        private readonly double dutyCycle;

        /// <summary>
        /// A duty cycle of 0 suits Stop, which ignores it; used with Pull or Push, it starts the
        /// pump at zero duty cycle.
        /// </summary>
        public TissueGripperPumpOrchestration(IRobotProvider robot, IEventSender eventSender, TissueGripperPumpOperation operation)
            : this(robot, eventSender, operation, 0)
        {
            // Empty.
        }

        /// <summary>
        /// A null robot or event sender throws here; operation and duty cycle are not checked here
        /// but appear in Requirements, and an out-of-range duty cycle is also rejected by
        /// StartPumpAsync during Execute.
        /// </summary>
        public TissueGripperPumpOrchestration(IRobotProvider robot, IEventSender eventSender, TissueGripperPumpOperation operation, double dutyCycle)
        {
            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            this.eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));
            this.operation = operation;
            this.dutyCycle = dutyCycle;

            // The lambdas capture the constructor parameters, which hold the same values as the
            // stored fields since neither changes afterwards.
            Requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(() => robot != null, $"Robot cannot be null."),
                new OrchestrationValidation(() => eventSender != null, $"Event sender cannot be null."),
                new OrchestrationValidation(() => Enum.IsDefined(typeof(TissueGripperPumpOperation), operation), $"Operation is not defined."),
                new OrchestrationValidation(() => dutyCycle >=0 && dutyCycle <= 1 , $"Duty cycle must be between [0,1].")
            }.AsReadOnly();
        }

        public override void Execute()
        {
            try
            {
                Status = OrchestratalStatus.Executing;
                robot.StepDescription = $"Executing tissue gripper pump sequence.";

                log.Info($"Running tissue assembly tissue gripper pump sequence.");
                // Result blocks until the load finishes; a load failure surfaces as an
                // AggregateException and is handled in the catch below.
                var assemblyConfig = AutomatedTissueAssemblyConfiguration.LoadAsync(Paths.TissueAssembly).Result;
                var client = new TissueGripperClient(new Uri(assemblyConfig.TissueGripperServiceBaseUri));

                switch (this.operation)
                {
                    case TissueGripperPumpOperation.Stop:
                        robot.StepDescription = $"Stopping pump.";
                        log.Info($"Stopping tissue gripper pump.");

                        client.StopPumpAsync().Wait();

                        break;
                    case TissueGripperPumpOperation.Pull:
                        robot.StepDescription = $"Pulling {this.dutyCycle} %.";
                        log.Info($"Pulling with direction = {PumpRotationalDirection.COUNTERCLOCKWISE}, dutyCycle={this.dutyCycle} %, frequency={assemblyConfig.TissueGripperPumpPwmFrequency} Hz");

                        client.StartPumpAsync(PumpRotationalDirection.COUNTERCLOCKWISE, this.dutyCycle, assemblyConfig.TissueGripperPumpPwmFrequency).Wait();

                        break;
                    case TissueGripperPumpOperation.Push:
                        robot.StepDescription = $"Pushing {this.dutyCycle} %.";
                        log.Info($"Pushing with direction = {PumpRotationalDirection.CLOCKWISE}, dutyCycle={this.dutyCycle} %, frequency={assemblyConfig.TissueGripperPumpPwmFrequency} Hz");

                        client.StartPumpAsync(PumpRotationalDirection.CLOCKWISE, this.dutyCycle, assemblyConfig.TissueGripperPumpPwmFrequency).Wait();

                        break;
                    default:
                        // Reached only for a value outside the three named operations; it is
                        // caught below and reported like any other failure.
                        throw new InvalidOperationException($"Unknown gripper pump operation: {operation}");
                }


                robot.StepDescription = string.Empty;
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;

                // Walks down nested AggregateException layers and keeps the innermost aggregate,
                // whose Message becomes part of the reported text.
                AggregateException agg = ex as AggregateException;

                if (agg != null)
                {
                    while (agg.InnerException is AggregateException)
                        agg = (AggregateException)agg.InnerException;

                    ex = agg;
                }

                string message = $"Tissue gripper execution failed with operation {operation} and dutyCycle={dutyCycle}. {ex.Message}";
                log.Error(message, ex);

                // Raised after Status is set to Faulted, so handlers see the faulted state.
                FireOnExceptionThrown(new OrchestrationException(this, message));
                eventSender.SendEvent(new BabEvent(message, BabEvent.SeverityLevel.Error));
            }
        }
    }
}
