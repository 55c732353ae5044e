/*
 * Applies requested levels to rocker stages and to their StagesV2 calibration entries. Each tuple
 * names a motor controller device identifier, a motor index and a level. When both the stage and
 * its calibration entry are found and the stage's current level differs, both get the new level.
 * The calibration is committed only if something changed, and the writable lock is released in
 * every case. A missing stage or calibration entry is logged and makes the result Faulted, but the
 * other tuples are still applied.
 */
namespace BioAssemblyBot.Core.Orchestration.RockerStages
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using BioAssemblyBot.Core.Calibration;
	using BioAssemblyBot.Core.Orchestration.Components;
	using BioAssemblyBot.Core.Physical;

	/// <summary>
	/// Orchestration for settings up RockerStage levels via calibration.
	/// </summary>
	public sealed class SetLevelRockerStagesOrchestration : Orchestration
	{
		private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RockerStagesOrchestration));
		private readonly IEventSender eventSender;
		private readonly IPhysicalProvider physical;

		/// <summary>
		/// List of the values to set.
		/// </summary>
		private readonly List<Tuple<string, int, int>> rockerStageLevels;

		/// <summary>
		/// Initializes a new instance of the <see cref="SetLevelRockerStagesOrchestration"/> class.
		/// </summary>
		/// <param name="physical">The physical object to use.</param>
		/// <param name="eventSender">Allows the sending of events over CALBETOR.</param>
		/// <param name="rockerStageLevels">A list of RockerStage with levels to set.</param>
		public SetLevelRockerStagesOrchestration(IPhysicalProvider physical, IEventSender eventSender, List<Tuple<string, int, int>> rockerStageLevels) : base("SetLevelRockerStagesOrchestration", 10, false)
		{
			this.eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));
			this.physical = physical;
			this.rockerStageLevels = rockerStageLevels;

			var requirements = new List<OrchestrationValidation>
			{
				new OrchestrationValidation(() => this.physical != null, $"{nameof(this.physical)} is null"),
			};

			this.Requirements = requirements.AsReadOnly();
		}

		public override void Execute()
		{
			try
			{
				bool madeChanges = false;
				bool resultAreErrors = false;

				// An empty list skips the calibration lock entirely and ends as Finished.
				if (this.rockerStageLevels.Any() == true)
				{
					try
					{
						CalibrationValues values = CalibrationValues.GetWritableLock();

						// Tuple deconstruction maps Item1 to the device identifier, Item2 to the
						// motor index and Item3 to the level.
						foreach ((string calbetorDeviceId, int index, int level) in this.rockerStageLevels)
						{
							// If more than one stage matches, only the first is updated.
							var stage = this.physical.RockerStages.FirstOrDefault((s) => s.MotorControllerCalbetorDeviceIdentifier == calbetorDeviceId && s.MotorIdentifier == index);
							var stageCal = values.PhysicalObjects.StagesV2.FirstOrDefault((s) => s.MotorControllerCalbetorIdentifier == calbetorDeviceId && s.MotorIdentifier == index);

							if (stage == null)
							{
								Orchestration.Log.Error(string.Format("[FAILURE] cannot find RockerStage at {0} {1} {2}", calbetorDeviceId, index, level));
								resultAreErrors = true;
							}
							else if (stageCal == null)
							{
								Orchestration.Log.Error(string.Format("[FAILURE] cannot find RockerStage calibration at {0} {1} {2}", calbetorDeviceId, index, level));
								resultAreErrors = true;
							}
							else if (stage.LevelUnitless != level)
							{
								stage.LevelUnitless = level;
								stageCal.StageLevel = level;

								madeChanges = true;
							}
						}

						if (madeChanges)
						{
							// Only the lookup failures are reported in the status. Changes for the
							// stages that were found are still committed.
							CalibrationValues.CommitWritableLock(values, null);
						}
					}
					catch (Exception ex)
					{
						this.eventSender.SendEvent("Failure updating calibration values", BabEvent.SeverityLevel.Anomaly);
						this.log.Error($"[FAILURE] While making calibration changes ({ex.Message}): {ex.Data}");

						// The exception is rethrown so that the outer catch reports it and sets
						// Faulted. The finally block releases the lock first.
						throw;
					}
					finally
					{
						CalibrationValues.ReleaseWritableLock();
					}
				}

				// Faulted when any tuple failed its lookup, even if other stages were changed and
				// committed.
				this.Status = resultAreErrors ? OrchestratalStatus.Faulted : OrchestratalStatus.Finished;
			}
			catch (Exception ex)
			{
				this.log.Error("Error setting RockerStage levels", ex);
				this.FireOnExceptionThrown(new OrchestrationException(this, ex.Message));
				this.Status = OrchestratalStatus.Faulted;
				this.eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
			}
		}
	}
}
