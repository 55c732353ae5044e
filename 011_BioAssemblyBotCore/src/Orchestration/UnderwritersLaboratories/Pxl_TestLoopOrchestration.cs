using BioAssemblyBot.Core.MicroscopeController;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Physical.Robots;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;

namespace BioAssemblyBot.Core.Orchestration.UnderwritersLaboratories
{
    /// <summary>
    /// The 2Pxl endurance loop the factory creates (Create2PxlTestLoopOrchestration): the same
    /// pressure-and-shift cycle as <see cref="UlTestLoopOrchestration"/>, built with the
    /// microscope controller as well. Written from its factory call and its UL sibling.
    /// </summary>
    public sealed class Pxl_TestLoopOrchestration : Orchestration.Components.Orchestration
    {
        #region Fields

        private readonly ILog log = LogManager.GetLogger(typeof(Pxl_TestLoopOrchestration));
        private readonly IRobotProvider robot;
        private readonly IDispenserProvider dispenser;
        private readonly IMicroscopeController microscope;

        /// <summary>
        /// Duration in minutes, checked at the top of each cycle.
        /// </summary>
        private readonly int duration;

        #endregion

        #region Constructors

        /// <param name="robot">Way to control the robot</param>
        /// <param name="dispenser">Way to control the dispensers</param>
        /// <param name="microscope">The microscope controller the factory hands on</param>
        /// <param name="durationMinutes">How long about to spend cycling between the two points</param>
        public Pxl_TestLoopOrchestration(
            IRobotProvider robot,
            IDispenserProvider dispenser,
            IMicroscopeController microscope,
            int durationMinutes)
        {
            this.robot = robot;
            this.dispenser = dispenser;
            this.microscope = microscope;
            this.duration = durationMinutes;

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
                robot.PrepareToMove();
                robot.Speed = ReadOnlyCalibration.Default.Speed;
                robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;

                var startTime = DateTime.Now;

                log.Info($"Attempting to loop for {duration} minuites...");

                while (DateTime.Now.Subtract(startTime).TotalMinutes < duration)
                {
                    // Pressure on for the outward moves, off for the returns; each cycle ends where
                    // it started.
                    Pulse(-25);
                    Release(25);
                    Pulse(25);
                    Release(-25);
                }

                log.Info("Loop complete...");
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                while (e is AggregateException aggregate && aggregate.InnerException != null)
                {
                    e = aggregate.InnerException;
                }
                log.Error("Got a bad day with this:" + e.Message, e);
                Status = OrchestratalStatus.Faulted;
            }
        }

        #endregion

        #region Private Methods

        private void Pulse(double x)
        {
            log.Info($"Beginning pulse");
            dispenser.SetPressureAsync(50, 1).Wait();
            Shift(x);
        }

        private void Release(double x)
        {
            log.Info("Let in some air");
            dispenser.StopAllAsync().Wait();
            Shift(x);
        }

        private void Shift(double x)
        {
            log.Info("Shift Robot");
            robot.LinearRelativeMoveInLocal((int)RobotEnvironmentManipulationType.SixAxisArm, x);
            robot.WaitForStop();
        }

        #endregion
    }
}
