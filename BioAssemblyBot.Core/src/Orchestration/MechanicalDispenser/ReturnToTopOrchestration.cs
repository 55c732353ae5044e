/*
 * Returns the dispenser to the top by running a named program on an IdeaDrive dispenser. The
 * program name comes from the AmbientMechanicalDispenseCustom calibration. Only a plain
 * IdeaDriveMechanicalDispenser is accepted; any other dispenser leaves the field null and fails
 * the second requirement. Errors are logged and sent as an event, and they mark the status
 * Faulted.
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
	public sealed class ReturnToTopOrchestration : PrintStateOrchestration
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ReturnToTopOrchestration));

		private readonly IEventSender          eventSender;
		private readonly IdeaDriveMechanicalDispenser dispenser;

		public ReturnToTopOrchestration(IRobotProvider robot, IEventSender eventSender, IDispenserProvider dispenser)
			: base(robot, "Return to Top")
		{
			this.eventSender = eventSender;
			this.dispenser   = (dispenser as IdeaDriveMechanicalDispenser);

			var validations = new List<OrchestrationValidation>
			{
				new OrchestrationValidation(() => this.eventSender != null, "Must have an event provider"),
				new OrchestrationValidation(() => this.dispenser   != null, "Must have an IdeaDrive mechanical dispenser")
			};
			Requirements = validations.AsReadOnly();
		}

		public override void Execute()
		{
			try
			{
				Status = OrchestratalStatus.Executing;

				// Read on every Execute, so a changed calibration value is picked up without
				// creating a new orchestration.
				string revisedProgram = ReadOnlyCalibration.AmbientMechanicalDispenseCustom.ReturnTopProgramName;
				log.Info($"Running '{revisedProgram}' program...");
				dispenser.ExecuteProgram(revisedProgram);

				Status = OrchestratalStatus.Finished;
			}
			catch (Exception ex)
			{
				log.Error("Unable to execute orchestration", ex);
				eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
				Status = OrchestratalStatus.Faulted;
			}
		}
	}
}
