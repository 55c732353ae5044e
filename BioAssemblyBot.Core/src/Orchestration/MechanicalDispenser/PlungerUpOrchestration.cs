/*
 * Moves the dispenser plunger up by a fixed number of steps. It follows the same pattern as the
 * plunger-down orchestration. The constructor picks an IdeaDrive or an AllMotion driver from the
 * calibrated dispenser type. For the Festo and Cordis combinations it takes that driver from the
 * wrapper. Every other type throws an ArgumentException before the orchestration exists. Execute
 * uses whichever driver was stored. Any exception is logged and reported through the event sender,
 * then leaves the status Faulted.
 */
using System;
using System.Collections.Generic;

using log4net;

using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;

using Calbetor.Data.Injection;

namespace BioAssemblyBot.Core.Orchestration.MechanicalDispenser
{
	public sealed class PlungerUpOrchestration : PrintStateOrchestration
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(PlungerUpOrchestration));

		private readonly IEventSender eventSender;
		private readonly IdeaDriveMechanicalDispenser ideaDrive;
		private readonly AllMotionMechanicalDispenser  allMotion;
		private readonly int                   stepCount;

		public PlungerUpOrchestration(IRobotProvider robot, IEventSender eventSender, IDispenserProvider dispenser, int stepCount)
			: base(robot, "PlungerUp")
		{
			this.eventSender = eventSender;
			this.stepCount   = stepCount;

			// The calibration value, not the argument's class, decides the branch; an as cast to
			// the wrong class leaves the driver field null.
			switch (ReadOnlyCalibration.Dispenser.Type)
			{
				case DispenserType.IdeaDrive:
					this.ideaDrive = (dispenser as IdeaDriveMechanicalDispenser);
					break;
				case DispenserType.FestoIdeaDrive:
					this.ideaDrive = (dispenser as FestoIdeaDriveMechanicalDispenser)?.IdeaDrive;
					break;
				case DispenserType.FestoAllMotion:
					this.allMotion = (dispenser as FestoAllMotionMechanicalDispenser)?.AllMotion;
					break;
				case DispenserType.CordisAllMotion:
					this.allMotion = (dispenser as CordisAllMotionMechanicalDispenser)?.AllMotion;
					break;
				case DispenserType.Festo:
					throw new ArgumentException($"Dispenser type '{ReadOnlyCalibration.Dispenser.Type}' is not a valid selection.", nameof(dispenser));
				case DispenserType.IdeaDriveTest:
					throw new ArgumentException($"Dispenser type '{ReadOnlyCalibration.Dispenser.Type}' is not a valid selection.", nameof(dispenser));
				case DispenserType.ClippardCordis:
					throw new ArgumentException($"Dispenser type '{ReadOnlyCalibration.Dispenser.Type}' is not a valid selection.", nameof(dispenser));
				default:
					throw new ArgumentException($"Dispenser type '{ReadOnlyCalibration.Dispenser.Type}' is not a valid selection.", nameof(dispenser));
			}

			// The checks run when the lambdas are invoked and read the stored fields then, so a
			// stepCount of 0 is rejected.
			var validations = new List<OrchestrationValidation>
			{
				new OrchestrationValidation(() => this.eventSender != null, "Must have an event provider"),
				new OrchestrationValidation(() => this.stepCount > 0,       "Steps must be greater than zero")
			};
			Requirements = validations.AsReadOnly();
		}

		public override void Execute()
		{
			try
			{
				Status = OrchestratalStatus.Executing;

				// The same two types that filled ideaDrive in the constructor go here; both
				// AllMotion types take the else branch.
				if (ReadOnlyCalibration.Dispenser.Type == DispenserType.IdeaDrive || ReadOnlyCalibration.Dispenser.Type == DispenserType.FestoIdeaDrive)
				{
					log.Info($"Jogging plunger up. Steps: {stepCount}");
					ideaDrive.JogPlungerUp(stepCount);
				}
				else
				{
					log.Info($"Jogging plunger up. Steps: {stepCount}");
					// The async jog is waited on synchronously; its faults reach the catch as an
					// AggregateException.
					allMotion.JogPlungerUpAsync(stepCount).Wait();
				}

				Status = OrchestratalStatus.Finished;
			}
			catch (Exception ex)
			{
				// The catch does not rethrow, so callers see the result only through Status and
				// the event.
				log.Error("Unable to execute orchestration", ex);
				eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
				Status = OrchestratalStatus.Faulted;
			}
		}
	}
}
