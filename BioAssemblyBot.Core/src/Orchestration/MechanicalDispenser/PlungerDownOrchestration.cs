/*
 * Moves the dispenser plunger down by a fixed number of steps as one orchestration. The
 * constructor reads the calibrated dispenser type and stores one of two drivers: an IdeaDrive
 * driver, or an AllMotion driver. For the Festo and Cordis combinations it takes that driver from
 * the wrapper's property. Every other type throws during construction. Execute repeats the same
 * type test to pick the stored driver. Failures are logged and sent as events, and they set the
 * status to Faulted instead of propagating.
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
	public sealed class PlungerDownOrchestration : PrintStateOrchestration
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(PlungerDownOrchestration));

		private readonly IEventSender eventSender;
		private readonly IdeaDriveMechanicalDispenser ideaDrive;
		private readonly AllMotionMechanicalDispenser  allMotion;
		private readonly int                   stepCount;

		public PlungerDownOrchestration(IRobotProvider robot, IEventSender eventSender, IDispenserProvider dispenser, int stepCount)
			: base(robot, "PlungerDown")
		{
			this.eventSender = eventSender;
			this.stepCount   = stepCount;

			// The branch follows the calibration setting, not the runtime class of the dispenser
			// argument; each as cast yields null when the argument is of another class.
			switch (ReadOnlyCalibration.Dispenser.Type)
			{
				case DispenserType.IdeaDrive:
					ideaDrive = (dispenser as IdeaDriveMechanicalDispenser);
					break;
				case DispenserType.FestoIdeaDrive:
					ideaDrive = (dispenser as FestoIdeaDriveMechanicalDispenser)?.IdeaDrive;
					break;
				case DispenserType.FestoAllMotion:
					allMotion = (dispenser as FestoAllMotionMechanicalDispenser)?.AllMotion;
					break;
				case DispenserType.CordisAllMotion:
					allMotion = (dispenser as CordisAllMotionMechanicalDispenser)?.AllMotion;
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

			// Each lambda reads the field when it is called, so a step count of 0 or -5 fails the
			// second check.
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
				// Only IdeaDrive and FestoIdeaDrive filled ideaDrive; the two AllMotion types land
				// in the else branch, and the constructor already threw for the other types.
				if (ReadOnlyCalibration.Dispenser.Type == DispenserType.IdeaDrive || ReadOnlyCalibration.Dispenser.Type == DispenserType.FestoIdeaDrive)
				{
					log.Info($"Jogging plunger down. Steps: {stepCount}");
					ideaDrive.JogPlungerDown(stepCount);
				}
				else
				{
					log.Info($"Jogging plunger down. Steps: {stepCount}");
					// Wait blocks until the asynchronous jog ends; a failure inside it arrives
					// here wrapped in an AggregateException.
					allMotion.JogPlungerDownAsync(stepCount).Wait();
				}

				Status = OrchestratalStatus.Finished;
			}
			catch (Exception ex)
			{
				// Exceptions are not rethrown, so callers learn the outcome only through Status
				// and the sent event.
				log.Error("Unable to execute orchestration", ex);
				eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
				Status = OrchestratalStatus.Faulted;
			}
		}
	}
}
