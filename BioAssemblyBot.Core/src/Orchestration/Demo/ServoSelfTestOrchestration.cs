/*
 * Runs a repeating servo exercise on the robot; subclasses supply the taught point labels to
 * verify and the motion for one pass. Execute first rejects a robot that has a tool and any label
 * the controller lacks. It then sets the print state to Calibration, counts down the configured
 * start delay, turns the lights on and calls RunOneDemoIteration until the print state changes.
 * The print state is the shared stop signal: GoToPoint and RobotDescend check it before each move
 * and skip the move once it is no longer Calibration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Text;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using BioAssemblyBot.Core.Calibration;

namespace BioAssemblyBot.Core.Orchestration.Demo
{
    /// <summary>
    /// Update payload for the self-test: the orchestration status from the base class plus the
    /// self-test phase, which only the constructor sets.
    /// </summary>
    [DataContract]
    public sealed class ServoSelfTestEventArgs : OrchestrationEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServoSelfTestEventArgs"/> class.
        /// </summary>
        /// <param name="baseState">The base state.</param>
        /// <param name="state">The state.</param>
        /// <param name="message">The message.</param>
        public ServoSelfTestEventArgs(OrchestratalStatus baseState, ServoSelfTestState state, string message)
            : base(baseState)
        {
            State = state;
            Message = message;
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        [DataMember]
        public ServoSelfTestState State { get; private set; }
    }
    public abstract class ServoSelfTestOrchestration : Components.Orchestration
    {
        protected readonly IRobotProvider Robot;
        protected readonly IPhysicalProvider PhysicalProvider;
        protected readonly IGpioManager Io;
        protected readonly IEventSender EventSender;
        /// <summary>
        /// Read from calibration in seconds once, when the object is built; the stored TimeSpan is
        /// what the countdown in Execute uses.
        /// </summary>
        protected readonly TimeSpan StartDelay;
        /// <summary>
        /// Message carried by WaitingToCancel updates whenever a move is skipped or the robot is
        /// sent back after a pause.
        /// </summary>
        protected const string Safety = "SAFETY";

        /// <summary>
        /// Each dependency must be non-null; a null argument raises ArgumentNullException naming
        /// that parameter.
        /// </summary>
        protected ServoSelfTestOrchestration(IRobotProvider robot, IPhysicalProvider physicalProvider, IGpioManager io, IEventSender eventSender)
            : base("Servo Self Test", 10, false, null, OrchestratalPriorityLevel.Default, false)
        {
            Robot = robot;
            PhysicalProvider = physicalProvider;
            Io = io;
            EventSender = eventSender;
            StartDelay = TimeSpan.FromSeconds(ReadOnlyCalibration.SelfTest.ServoTestStartDelay); 
            if (Robot == null)
            {
                throw new ArgumentNullException("robot");
            }

            if (PhysicalProvider == null)
            {
                throw new ArgumentNullException("physicalProvider");
            }

            if (Io == null)
            {
                throw new ArgumentNullException("io");
            }

            if (EventSender == null)
            {
                throw new ArgumentNullException(nameof(eventSender));
            }
        }

        /// <summary>
        /// Runs one demo iteration.
        /// </summary>
        protected abstract void RunOneDemoIteration();

        /// <summary>
        /// Gets a value indicating whether this instance can continue test.
        /// </summary>
        protected bool CanContinueTest => Robot.PrintState == PrintStates.Calibration;

        /// <summary>
        /// Loads the points to check.
        /// </summary>
        /// <returns></returns>
        protected abstract List<string> LoadPointsToCheck();

        /// <summary>
        /// Checks the labels exist on robot controller.
        /// </summary>
        /// <returns></returns>
        protected bool CheckLabelsExistOnRobotController()
        {
            var failedPointNames = new StringBuilder();
            // Counts the missing labels; the same count tells AppendString whether a separator is
            // needed and decides the return value.
            var i = 0;
            foreach (var label in LoadPointsToCheck())
            {
                // A null point from the controller for a label means that label is treated as
                // missing.
                var point = Robot.GetPoint(label, 1);
                if (point == null)
                {
                    AppendString(failedPointNames, label, i++);
                }
            }

            if (i > 0)
            {
                EventSender.SendEvent(
                    $"Failing points: {failedPointNames}",
                    BabEvent.SeverityLevel.Error
                );
                Log.Error($"Missing Points: {failedPointNames}");
            }

            // True only when no label was missing, which includes an empty list.
            return i == 0;
        }

        /// <summary>
        /// Appends the string.
        /// </summary>
        /// <param name="failedPointNames">The failed point names.</param>
        /// <param name="label">The label.</param>
        /// <param name="i">The i.</param>
        private void AppendString(StringBuilder failedPointNames, string label, int i)
        {
            // Example: missing labels X then Y give i = 0 then 1, producing "X, Y" with no leading
            // comma.
            failedPointNames.Append(i == 0 ? label : ", " + label);
        }

        /// <summary>
        /// Goes to point.
        /// </summary>
        /// <param name="label">The label.</param>
        protected void GoToPoint(string label)
        {
            // Once the print state leaves Calibration, the move is skipped and only a
            // WaitingToCancel update is sent, so a running iteration falls through its remaining
            // moves without motion.
            if (CanContinueTest)
            {
                FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.Running, $"Moving to {label}"));
            }
            else
            {
                FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.WaitingToCancel, Safety));
                return;
            }
            Robot.GoAuto(label);
            // Blocks until motion ends, then pauses 100 ms, so calls to GoToPoint run strictly one
            // after another.
            Robot.WaitForStop();

            Thread.Sleep(100);
        }

        /// <summary>
        /// Executes the orchestration.
        /// </summary>
        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
           
            try
            {
                Log.Error("Starting servo self test");

                // A tool on the robot faults the run; the return still passes through the finally
                // block below, which resets the print state to Ready, but it skips the Finished
                // status.
                if (PhysicalProvider.Robot.HasTool(true))
                {
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                if (!CheckLabelsExistOnRobotController())
                {
                    Status = OrchestratalStatus.Faulted;
                    return;
                }

                // Setting Calibration arms every loop below; any other code that changes the print
                // state ends the countdown and the iteration loop.
                Robot.PrintState = PrintStates.Calibration;

                var start = DateTime.Now;
                // Example with a 10 s delay: the first update says 10 seconds, then about 9, 8 and
                // so on, one per second, until the delay passes or the status or print state
                // changes.
                while (Status == OrchestratalStatus.Executing && Robot.PrintState == PrintStates.Calibration && DateTime.Now.Subtract(start) < StartDelay)
                {
                    var secondsLeft = Math.Round((StartDelay - DateTime.Now.Subtract(start)).TotalSeconds);
                    FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.WaitingToStart, $"{secondsLeft} seconds until test begins."));
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }

                // Only the print state is checked here, so a countdown that ended by timeout
                // continues into the test.
                if (Robot.PrintState != PrintStates.Calibration)
                {
                    throw new RobotException("Servo self test aborted.");
                }

                // The current light state is saved so the finally block can restore it whether the
                // iterations end normally or throw.
                var lightsOn = Io.Lights;
                try
                {
                    Io.SetLights(GpioManager.MicrocontrollerDeviceName, true, PhysicalProvider);

                    while (Robot.PrintState == PrintStates.Calibration)
                    {
                        RunOneDemoIteration();
                    }

                    // After a pause request, the robot is powered and sent back to the label 121
                    // (A01) at medium speed before the test ends.
                    if (Robot.PrintState == PrintStates.WaitingToPause || Robot.PrintState == PrintStates.Paused)
                    {
                        FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.WaitingToCancel, Safety));
                        Robot.PrepareToMove();
                        Robot.PowerHigh = Robot.Robot.GetAllowedPowerHighSetting();
                        Robot.Speed = ReadOnlyCalibration.SelfTest.ServoTestMediumSpeed;
                        Robot.GoAuto("121 (A01)");
                        Robot.WaitForStop();
                    }
                }
                finally 
                {
                    Io.SetLights(GpioManager.MicrocontrollerDeviceName, lightsOn, PhysicalProvider);
                } 
            }
            catch (Exception ex)
            {
                // Any exception, including the abort above, faults the run and is reported; the
                // return skips the Finished status but not the finally block.
                Status = OrchestratalStatus.Faulted;
                Log.Error("Fatal Error in Servo Self Test", ex);
                FireOnExceptionThrown(new OrchestrationException(this, $"Error in Servo Self Test: {ex.Message}"));
                return;
            }
            finally
            {
                // Each cleanup step has its own try, so a failure while firing the NotRunning
                // update cannot stop the print state from returning to Ready.
                try
                {
                    FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.NotRunning, string.Empty));
                }
                catch (Exception ex) 
                {
                    Log.Error("Error firing event", ex);
                }

                try
                {
                    Robot.PrintState = PrintStates.Ready;
                }
                catch (Exception ex)
                {
                    Log.Error("Error completing servo test", ex);
                }
            } 
            
            // Reached only when no earlier return ran inside the try.
            Status = OrchestratalStatus.Finished;
            Log.Error("Servo self test completed successfully");
        }

        /// <summary>
        /// Moves to the label, sets Z to descendZ, then moves back to the same label.
        /// </summary>
        protected void GoToPointDescendReturn(string point, float descendZ)
        {
            GoToPoint(point);
            RobotDescend(descendZ);
            GoToPoint(point);
        }

        protected void RobotDescend(float z)
        {
            if (CanContinueTest)
            {
                FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.Running, $"Descending to {z}"));
            }
            else
            {
                FireOnUpdate(new ServoSelfTestEventArgs(Status, ServoSelfTestState.WaitingToCancel, Safety));
                return;
            }

            // Reads the current pose and replaces only Z, so z is an absolute height, not an
            // offset from the current one.
            var currentLocation = Robot.GetFullPositionAsSixAxisPoint(1);
            currentLocation.XYZ.Z = z;
            Robot.GoToPoint(currentLocation, 1);
            // Unlike GoToPoint, this does not call WaitForStop; it pauses 25 ms before returning.
            Thread.Sleep(25);
        }
    }
}
