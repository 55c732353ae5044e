/*
 * Runs a timed loop that swings the dispense tool back and forth along X while switching dispenser
 * pressure on and off. Each pass applies pressure, moves -25, releases pressure, returns, applies
 * pressure, moves +25, releases and returns, so every completed pass ends where it began. Elapsed
 * time is checked only before a pass, so a run lasts the set minutes plus up to one pass. Any
 * exception is unwrapped from nested AggregateExceptions and logged, an attempt is made to release
 * all pressure, and the status becomes Faulted.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.UnderwritersLaboratories
{
    public sealed class UlTestLoopOrchestration : Orchestration.Components.Orchestration
    {
        #region Fields

        private readonly ILog log = LogManager.GetLogger(typeof(UlTestLoopOrchestration));
        private readonly IRobotProvider robot;
        private readonly IDispenserProvider dispenser;

        /// <summary>
        /// Minutes, compared against elapsed wall-clock minutes before each pass in Execute.
        /// </summary>
        private readonly int duration;

        #endregion

        #region Constructors

        /// <summary>
        /// Primarily intended for UL Testing Observation, this Orchestration cycles the dispenseTool between two positions in attempts to cause as much liquid motion as possible 
        /// while manipulating Pressure
        /// </summary>
        /// <param name="robot">Way to control the robot</param>
        /// <param name="dispenser">Way to control the dispensers</param>
        /// <param name="durationMinutes">How long about to spend cycling between the two points</param>
        public UlTestLoopOrchestration(
            IRobotProvider robot,
            IDispenserProvider dispenser,
            int durationMinutes)
        {
            this.robot = robot;
            this.dispenser = dispenser;
            this.duration = durationMinutes;

            // Requirements only records the check that durationMinutes is positive; the
            // constructor itself accepts and stores any value.
            Requirements = new List<OrchestrationValidation>()
            {
                new OrchestrationValidation(() => durationMinutes > 0, $"{nameof(durationMinutes)} is required to be greater than 0")
            }.AsReadOnly();
        } 
        #endregion

        #region Public Methods

        public override void Execute()
        {
            try
            {
                // Speed and acceleration are set after PrepareToMove and before the first move, so
                // every pass runs at the default values.
                robot.PrepareToMove();
                robot.Speed = ReadOnlyCalibration.Default.Speed;
                robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

                var startTime = DateTime.Now;

                log.Info($"Attempting to loop for {duration} minuites...");

                // With a duration of 1, a pass that starts at 0.99 minutes still runs to its end,
                // so the loop can overrun by one whole pass.
                while (DateTime.Now.Subtract(startTime).TotalMinutes < duration) 
                {
                    // Wait() blocks on each async dispenser call; a failure there surfaces wrapped
                    // in AggregateException, which the catch unwraps.
                    log.Info($"Beginning pulse");
                    
                    // Set our pressure
                    dispenser.SetPressureAsync(50, 1).Wait();

                    log.Info("Shift Robot");
                    // Move -X
                    robot.LinearRelativeMoveInLocal((int)RobotEnvironmentManipulationType.SixAxisArm, -25, 0, 0, 0, 0, 0, 0, 0, 0);
                    // WaitForStop after each relative move lets the move finish before the next
                    // pressure change is sent.
                    robot.WaitForStop();

                    log.Info("Let in some air");
                    // Set our pressure off
                    dispenser.StopAllAsync().Wait();

                    log.Info("Shift Robot");
                    // Move back
                    robot.LinearRelativeMoveInLocal((int)RobotEnvironmentManipulationType.SixAxisArm, 25, 0, 0, 0, 0, 0, 0, 0, 0);
                    robot.WaitForStop();

                    log.Info($"Beginning pulse");
                    // Set our pressure (again)
                    dispenser.SetPressureAsync(50, 1).Wait();

                    log.Info("Shift Robot");
                    // Move +X again
                    robot.LinearRelativeMoveInLocal((int)RobotEnvironmentManipulationType.SixAxisArm, 25, 0, 0, 0, 0, 0, 0, 0, 0);
                    robot.WaitForStop();

                    log.Info("Let in some air");
                    // Set our pressure off
                    dispenser.StopAllAsync().Wait();

                    log.Info("Shift Robot");
                    // Move back
                    robot.LinearRelativeMoveInLocal((int)RobotEnvironmentManipulationType.SixAxisArm, -25, 0, 0, 0, 0, 0, 0, 0, 0);
                    robot.WaitForStop();
                }

                log.Info("Loop complete...");
                // Finished is set only after the loop exits normally; no status is set when the
                // run starts.
                Status = OrchestratalStatus.Finished;
                
            }
            catch (Exception e)
            {
                // Descends through AggregateExceptions nested by InnerException and takes the
                // innermost one's inner exception: Aggregate(Aggregate(TimeoutException)) ends as
                // the TimeoutException.
                var aggregateException = e as AggregateException;
                if (aggregateException != null)
                {
                    while (true)
                    {
                        var child = aggregateException.InnerException as AggregateException;
                        if (child == null)
                        {
                            break;
                        }
                        else
                        {
                            aggregateException = child;
                            continue;
                        }
                    }
                    e = aggregateException.InnerException;
                }
                log.Error("Got a bad day with this:" + e.Message, e);
                // Releasing pressure sits in its own try, so a failing stop is logged and the
                // status still becomes Faulted.
                try
                {
                    // Make sure no pressure is left on after a failed cycle
                    dispenser.StopAllAsync().Wait();
                }
                catch (Exception stopException)
                {
                    log.Error("Could not stop dispenser pressure: " + stopException.Message, stopException);
                }
                Status = OrchestratalStatus.Faulted;
            }

        } 
        #endregion
    }
}
