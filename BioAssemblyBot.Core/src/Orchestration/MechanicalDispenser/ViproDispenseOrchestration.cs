/*
 * Performs a timed dispense on a Cordis VIPro dispenser. It starts the material feed at a pressure
 * and optionally pauses for a lead-in, then sends rate and suck-back settings. It dispenses for a
 * time estimated from volume and rate, waits out any suck-back, and stops the feed. The
 * constructor bounds pressure, rates and volumes against Dispenser and AmbientViproHead500
 * calibration limits. Reporter sends progress text to the log and to the robot's step description.
 * The print state is Calibration while running and becomes Ready on success; after a fault it is
 * reset only if still Calibration.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using log4net;

using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;

using Calbetor.Data.Injection;

namespace BioAssemblyBot.Core.Orchestration.MechanicalDispenser
{
	public sealed class ViproDispenseOrchestration : Components.Orchestration
	{
		private readonly ILog log = LogManager.GetLogger(typeof(ViproDispenseOrchestration));

		private readonly IEventSender eventSender;
		private readonly IRobotProvider robot;
		private readonly CordisViproDispenser dispenser;
		private readonly double materialFeedPressure;
		private readonly double materialLeadInSeconds;
		private readonly double dispenseRate;
		private readonly double dispenseVolume;
		private readonly double suckBackRate;
		private readonly double suckBackVolume;

		public ViproDispenseOrchestration(IEventSender eventSender,
										  IRobotProvider robot,
										  IDispenserProvider dispenser,
										  double materialFeedPressure,
										  double materialLeadInSeconds,
										  double dispenseRate,
										  double dispenseVolume,
										  double suckBackRate,
										  double suckBackVolume) : base("VIPro Dispense"
																					 , 10
																					 , false
																					 , null
																					 , OrchestratalPriorityLevel.Default
																					 , false)
		{
			this.eventSender          = eventSender;
			this.robot                = robot;
			// The as cast yields null for any other dispenser class, which the second requirement
			// reports.
			this.dispenser            = (dispenser as CordisViproDispenser);

			this.materialFeedPressure  = materialFeedPressure;
			this.materialLeadInSeconds = materialLeadInSeconds;

			this.dispenseRate         = dispenseRate;
			this.dispenseVolume       = dispenseVolume;
			this.suckBackVolume        = suckBackVolume;
			this.suckBackRate = suckBackRate;

			// Pressure must clear both the dispenser minimum and the head's power-on minimum, so
			// the effective floor is the larger of the two; the upper bound is the dispenser
			// maximum.
			var validations = new List<OrchestrationValidation>
			{
				new OrchestrationValidation(()=> { return this.eventSender != null; }, "Must have an event provider"),
				new OrchestrationValidation(() => this.dispenser != null, "Must have a Cordis VIPro dispenser"),
				new OrchestrationValidation(() => this.dispenser.DispenserState == DispenserState.Good, "Dispenser must be in a good state"),
				new OrchestrationValidation(() => this.robot != null,  "Must have a robot provider"),
				new OrchestrationValidation(() => this.robot.StatusOk, "Robot status must be ok"),
				new OrchestrationValidation(() => (this.robot.PrintState == PrintStates.Dispensing || this.robot.PrintState == PrintStates.Calibration), "Must have an already spun-up dispensing tool*"),
				new OrchestrationValidation(() => { return this.materialFeedPressure >= ReadOnlyCalibration.Dispenser.MinimumPressure; }, $"Pressure '{this.materialFeedPressure}' is too low; please enter a value above '{ReadOnlyCalibration.Dispenser.MinimumPressure}'."),
				new OrchestrationValidation(() => { return this.materialFeedPressure <= ReadOnlyCalibration.Dispenser.MaximumPressure; }, $"Pressure '{this.materialFeedPressure}' is too high; please enter a value below '{ReadOnlyCalibration.Dispenser.MaximumPressure}'."),
				new OrchestrationValidation(() => { return this.materialFeedPressure >= ReadOnlyCalibration.AmbientViproHead500.MinimumPowerOnPressurePsi; }, $"Pressure '{this.materialFeedPressure}' is too low; must provide enough power to run motors; please enter a value above '{ReadOnlyCalibration.AmbientViproHead500.MinimumPowerOnPressurePsi}'."),
				new OrchestrationValidation(() => { return this.materialLeadInSeconds >= 0; }, "Lead in time must be non-negative"),
				new OrchestrationValidation(() => { return this.dispenseRate > 0; }, "Dispense rate must be positive"),
				new OrchestrationValidation(() => { return this.dispenseRate <= ReadOnlyCalibration.AmbientViproHead500.MaximumDispenseRate; }, $"Dispense rate '{this.dispenseRate}' is too high; please enter a value below '{ReadOnlyCalibration.AmbientViproHead500.MaximumDispenseRate}'."),
				new OrchestrationValidation(() => { return this.dispenseVolume > 0; }, "Dispense volume must be positive"),
				new OrchestrationValidation(() => { return this.suckBackVolume >= 0; }, "Materia Recollect Volume must be greater than or equal to zero"),
				new OrchestrationValidation(() => { return this.suckBackRate >= 0; }, "Materia Recollect rate must be greater than or equal to zero"),
				new OrchestrationValidation(() => { return (this.suckBackVolume == 0 || (this.suckBackVolume > 0 && this.suckBackRate > 0)); }, "Materia Recollect Rate must be a positive number"),
				new OrchestrationValidation(() => { return (this.suckBackVolume == 0 || this.suckBackRate <= ReadOnlyCalibration.AmbientViproHead500.MaximumDispenseRate); }, $"Materia Recollect rate '{this.suckBackRate}' is too high; please enter a value below '{ReadOnlyCalibration.AmbientViproHead500.MaximumDispenseRate}'."),

			};
			Requirements = validations.AsReadOnly();
		}

		public override void Execute()
		{
			// Set before the try, so the catch finds Calibration unless something changed it
			// during the run.
			Status                = OrchestratalStatus.Executing;
			robot.PrintState      = PrintStates.Calibration;

			try
			{
				//=============================================================================
				// Step 1: Start Dispensing
				//=============================================================================

				Reporter($"Starting dispensing at {materialFeedPressure}psi");
				dispenser.StartMaterialFeed(materialFeedPressure);
				// A lead-in of zero skips the pause; the requirements reject negative values.
				if (materialLeadInSeconds > 0)
				{
					Reporter($"Pausing {materialLeadInSeconds} seconds after material feed has been started...");
					Thread.Sleep(TimeSpan.FromSeconds(materialLeadInSeconds));
				}
				// The suck-back volume and rate reach the dispenser only through this call; the
				// suck-back step below sends no command of its own.
				dispenser.SetMechanicalDispensingParametersAsync(0, 0, dispenseRate, suckBackVolume, suckBackRate).Wait();

				// The time is an estimate, not a measurement: a volume of 50 at a rate of 10 gives
				// 5 seconds.
				double dispenseSeconds = (dispenseVolume / dispenseRate);
				Reporter($"Dispensing for estimated {dispenseSeconds} seconds...");
				dispenser.DispenseAsync(0).Wait();
				// The thread sleeps for the estimate between the start and stop commands, so the
				// dispensed amount depends on this timing.
				Thread.Sleep(TimeSpan.FromSeconds(dispenseSeconds));
				dispenser.StopDispensingAsync(0).Wait();

				// Begin Suckback
				if (suckBackVolume > 0)
				{
					// A positive suck-back volume is paired in the requirements with a positive
					// rate, which this division needs; a volume of 2 at a rate of 0.5 waits 4
					// seconds.
					double suckTimeSeconds = suckBackVolume / suckBackRate;
					Reporter($"Suck back for estimated {suckTimeSeconds} seconds...");
					Thread.Sleep(TimeSpan.FromSeconds(suckTimeSeconds));
				}

				//=============================================================================
				// Step 2: Stop material feed and clean-up screen messages
				//=============================================================================

				Reporter($"Stopping material feed. Hope it was good!");
				// The feed stops only after the dispense and suck-back waits; then the screen text
				// clears and the print state returns to Ready.
				dispenser.StopMaterialFeed();
				robot.StepDescription = string.Empty;
				robot.PrintState      = PrintStates.Ready;

				Status = OrchestratalStatus.Finished;
			}
			catch(Exception ex)
			{
				string error = ex.Message;
				if (ex is AggregateException aggEx)
				{
					// Only the first inner exception is consulted; when its message is null or
					// blank a fixed text is used instead.
					error = (!string.IsNullOrWhiteSpace(aggEx.InnerException?.Message)) ? aggEx.InnerException?.Message : $"An error occurred while running the Cordis VIPro dispense orchestration";
				}  
				
				log.Error(error, ex);
				FireOnExceptionThrown(new OrchestrationException(this, error));
				eventSender.SendEvent(error, BabEvent.SeverityLevel.Error);

				// On a fault the material feed is stopped, then the screen text and the
				// print state are reset.
				try
				{
					// Wrapped in its own try so a failure to stop the feed is only logged and the
					// status still ends Faulted.
					dispenser.StopMaterialFeed();
				}
				catch (Exception stopEx)
				{
					log.Error("Could not stop material feed", stopEx);
				}
				robot.StepDescription = string.Empty;
				// Reset only from Calibration, leaving any other state set during the run
				// untouched.
				if (robot.PrintState == PrintStates.Calibration)
					robot.PrintState  = PrintStates.Ready;


				Status = OrchestratalStatus.Faulted;
			}
			
		}

		/// <summary>
		/// Each progress message goes both to the log and to the robot's on-screen step
		/// description.
		/// </summary>
		private void Reporter(string stepDescription)
		{
			log.Info(stepDescription);
			robot.StepDescription = stepDescription;
		}
	}
}
