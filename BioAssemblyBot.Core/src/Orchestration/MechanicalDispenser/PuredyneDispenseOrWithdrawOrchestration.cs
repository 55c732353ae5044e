/*
 * Runs a single dispense or withdraw move on the ambient Puredyne tool using a given volume, rate,
 * acceleration, direction and start mode. The constructor only stores these arguments and builds
 * the requirement list. That list bounds rate and acceleration by AmbientPuredyneKitB calibration
 * limits and expects the robot to be in the Dispensing or Calibration print state. Execute
 * switches the print state to Calibration and runs a stop-then-dispense sequence on a worker task,
 * blocking until it ends. It then puts back the print state it found on entry, after success and
 * failure alike.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using log4net;

using BioAssemblyBot.Core.DispensingTool;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

using Calbetor.Data.Injection;

namespace BioAssemblyBot.Core.Orchestration.MechanicalDispenser
{
	public sealed class PuredyneDispenseOrWithdrawOrchestration : Components.Orchestration
	{
		private readonly ILog log = LogManager.GetLogger(typeof(PuredyneDispenseOrWithdrawOrchestration));

		private readonly AmbientPuredyneDispensingTool	puredyneTool;
		private readonly IEventSender					eventSender;
		private readonly IRobotProvider					robot;

		private readonly double volume;
		private readonly double acceleration;
		private readonly double rate;

		private readonly DispensingToolDirection direction;
		private readonly DispensingToolStart	 start;

		public PuredyneDispenseOrWithdrawOrchestration(AmbientPuredyneDispensingTool puredyneTool,
													   IEventSender eventSender,
													   IRobotProvider robot,
													   double volume,
													   double acceleration,
													   double rate,
													   DispensingToolDirection direction,
													   DispensingToolStart start)
		{
			this.puredyneTool = puredyneTool;
			this.eventSender  = eventSender;
			this.robot        = robot;

			this.volume       = volume;
			this.acceleration = acceleration;
			this.rate         = rate;

			this.direction    = direction;
			this.start        = start;

			// The message strings are interpolated once, here, so they show values and limits as
			// they were at construction, while the conditions are evaluated each time a lambda is
			// called.
			var validations = new List<OrchestrationValidation>
			{
				new OrchestrationValidation(() => this.eventSender != null, "Must have an event provider"),
				new OrchestrationValidation(() => this.puredyneTool != null, "Must have a puredyne dispensing tool"),
				new OrchestrationValidation(() => this.robot != null,  "Must have a robot provider"),
				new OrchestrationValidation(() => this.robot.StatusOk, "Robot status must be ok"),
				new OrchestrationValidation(() => (this.robot.PrintState == PrintStates.Dispensing || this.robot.PrintState == PrintStates.Calibration), "Must have an already spun-up dispensing tool*"),
				new OrchestrationValidation(() => this.rate         > 0, $"Rate '{this.rate}' is too low"),
				new OrchestrationValidation(() => this.rate         <= ReadOnlyCalibration.AmbientPuredyneKitB.MaximumRate, $"Rate '{this.rate}' is too high; maximum is '{ReadOnlyCalibration.AmbientPuredyneKitB.MaximumRate}'."  ),
				new OrchestrationValidation(() => this.acceleration > 0, $"Acceleration '{this.acceleration}' is too low; please enter a value greater than 0."),
				new OrchestrationValidation(() => this.acceleration <= ReadOnlyCalibration.AmbientPuredyneKitB.MaximumAcceleration, $"Acceleration '{this.acceleration}' is too high; please enter a value between 0 and '{ReadOnlyCalibration.AmbientPuredyneKitB.MaximumAcceleration}'."),
				new OrchestrationValidation(() => this.volume       > 0, $"Volume '{this.volume}' is too low")
			};
			Requirements = validations.AsReadOnly();
		}
		
		public override void Execute()
		{
			// Captured before the try so the last line of Execute can restore it on either path.
			PrintStates startPrintState = robot.PrintState;
			try
			{
				Status = OrchestratalStatus.Executing;

				//Ensure not overwriting the calibration screen
				robot.PrintState       = PrintStates.Calibration;
				robot.StepDescription  = $"Dispensing ({direction}) volume {volume} µL at {rate} µL / second; acceleration = {acceleration}";

				// The sequence runs in Task.Run and is blocked on with Wait, keeping Execute
				// synchronous; any exception reaches the catch wrapped in an AggregateException.
				Task.Run(async () =>
				{
					//Turn off if it is already on
					await puredyneTool.StopAsync();
					// Waiting for ready between the stop and the new command keeps the two
					// commands from overlapping on the tool.
					await puredyneTool.WaitForReady();


					//Turn on
					await puredyneTool.DispenseOrWithdrawAsync(volume, acceleration, rate, direction, start);
					await puredyneTool.WaitForReady();
				}).Wait();
				
				Status = OrchestratalStatus.Finished;
			}
			catch (Exception ex)
			{
				string error = $"An error occurred while controlling the purdyne tool: {ex.Message}";
				// Nested aggregates are peeled to the innermost one, whose inner exception
				// supplies the text; an AggregateException holding an AggregateException holding
				// an exception with message "timeout" reports "timeout".
				if(ex is AggregateException aggEx)
				{
					while (aggEx.InnerException is AggregateException innerAggEx)
                    {
						aggEx = innerAggEx;
                    }

					error = $"An error occurred while controlling the purdyne tool: {aggEx.InnerException.Message }";
				}
				eventSender.SendEvent(new BabEvent(error, BabEvent.SeverityLevel.Error));
				log.Error(error, ex);
				Status = OrchestratalStatus.Faulted;
				// The event and log carry the unwrapped message, while the raised
				// OrchestrationException carries the outer exception's message.
				FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
			}

			// Runs after both the try and the catch, so the Calibration state set above lasts only
			// for this run.
			robot.PrintState = startPrintState;
		}
	}
}
