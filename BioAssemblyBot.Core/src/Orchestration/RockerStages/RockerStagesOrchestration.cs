using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Orchestration.Components;

namespace BioAssemblyBot.Core.Orchestration.RockerStages
{
	/// <summary>
	/// Orchestration for shaking the mixing plate on a series200clickwell.
	/// </summary>
	public sealed class RockerStagesOrchestration : Components.Orchestration
	{
		private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RockerStagesOrchestration));
		private readonly IEventSender eventSender;
		private readonly Physical.IPhysicalProvider physical;

		/// <summary>
		/// Time in seconds that the mixing plate rocks for when the orchestration is run.
		/// </summary>
		private readonly float timeInSeconds;

		/// <summary>
		/// Intializes a new instance of the <see cref="RockerStagesOrchestration"/> class.
		/// </summary>
		/// <param name="physical">The physical object to use.</param>
		/// <param name="eventSender">Allows the sending of events over CALBETOR.</param>
		/// <param name="timeInSeconds">Specifies the time in seconds that the mixing plate will shake for.</param>
		public RockerStagesOrchestration(Physical.IPhysicalProvider physical, IEventSender eventSender, float timeInSeconds) : base("Mixing Plate", 10, false)
		{
			this.eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));
			this.physical = physical;
			this.timeInSeconds = timeInSeconds;

			var requirements = new List<OrchestrationValidation>
			{
				new OrchestrationValidation(() => this.physical != null, $"{nameof(this.physical)} is null"),
				new OrchestrationValidation(() => this.timeInSeconds >= 0, $"{nameof(timeInSeconds)} must be greater than 0. Current Value: {this.timeInSeconds}ms"),
			};

			this.Requirements = requirements.AsReadOnly();
		}

		public override void Execute()
		{
			try
			{
				bool hadFailures = false;

				// Each stage's Rock is waited for, so the run ends when every stage has ended and
				// its failures are recorded before hadFailures is checked.
				Parallel.ForEach(this.physical.RockerStages, stage =>
				{
					try
					{
						stage.Rock(this.timeInSeconds).GetAwaiter().GetResult();
					}
					catch (Exception ex)
					{
						Components.Orchestration.Log.Error($"[FAILURE] communicating with {stage.MotorControllerCalbetorDeviceIdentifier}:{stage.Name}. {string.Format("{0}\r\n{1}\r\n{2}", ex.Message, ex.Source, ex.InnerException)}");
						// Any stage failure marks the whole run as faulted, while the other stages
						// are still left to rock.
						hadFailures = true;
					}
				});

				if (hadFailures)
				{
					this.Status = OrchestratalStatus.Faulted;
				}
				else
				{
					this.Status = OrchestratalStatus.Finished;
				}
			}
			catch (Exception ex)
			{
				this.log.Error("Error Raising/Lowering mixing plate", ex);
				this.FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
				this.Status = OrchestratalStatus.Faulted;
				this.eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
			}
		}
	}
}
