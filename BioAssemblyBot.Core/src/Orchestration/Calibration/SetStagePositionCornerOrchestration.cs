/*
 * Records the robot's current six-axis pose, read with the measured tool selected, as one of the
 * stage position reference points in the shared calibration values. The constructor stores the
 * providers and the target point and registers its validations. Execute reads the pose, writes it
 * under the calibration write lock, and reports the outcome through Status and the exception
 * notification.
 */
using System;
using System.Collections.Generic;

using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Provider;

using log4net;

#pragma warning disable CS1591 // C# will complain about missing XML comments
#pragma warning disable IDE0068 // C# Warning Suppression
#pragma warning disable CA1303 // Warning Suppression
#pragma warning disable CA1062 // Warning Suppression

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
	public sealed class SetStagePositionCornerOrchestration : Components.Orchestration
	{
		private readonly IRobotProvider robot;
		/// <summary>
		/// Selects which StagePosition member Execute overwrites; a value matching none of the
		/// switch cases ends in ArgumentOutOfRangeException.
		/// </summary>
		private readonly StagePositionCorner corner;
		private readonly IEventSender eventSender;

		private readonly ILog log = LogManager.GetLogger(typeof(SetStagePositionCornerOrchestration));

		public SetStagePositionCornerOrchestration(
			IRobotProvider robot,
			IPhysicalProvider physical,
			IEventSender eventSender,
			StagePositionCorner corner)
		{
			this.robot = robot;
			this.corner = corner;
			this.eventSender = eventSender;

			// Each validation holds a lambda rather than a result, so the checks read the
			// constructor arguments and ReadOnlyCalibration when they are evaluated, not at
			// construction. The ReadOnlyCalibration null check is listed before the StagePosition
			// check, which dereferences it.
			var requirements = new List<OrchestrationValidation>()
			{
				new OrchestrationValidation(() => !(robot == null), "Robot provider is null"),
				new OrchestrationValidation(() => !(physical == null), "Physical provider is null"),
				new OrchestrationValidation(() => !(eventSender == null), "Event sender is null"),
				new OrchestrationValidation(() => !(ReadOnlyCalibration == null), "CalibrationSettings are null"),
				new OrchestrationValidation(() => !(ReadOnlyCalibration.StagePosition == null), "StagePosition is null"),
				new OrchestrationValidation(() => !((int)corner > 11), "StagePositionCorner is out of range"),
			};

			Requirements = requirements.AsReadOnly();
		}

		public override void Execute()
		{
			Status = OrchestratalStatus.Executing;
		
			try
			{
				// Assigned only inside the try; if the read fails, the exception leaves before
				// this value is used.
				SixAxisPoint validationposition;
				try
				{
					// The measured tool is selected so that the reported pose refers to that tool.
					// The finally block then restores tool 0 whether or not the read succeeded, so
					// the robot is not left on the measured tool.
					robot.SetTool(ReadOnlyCalibration.Default.MeasuredToolNumber);
					validationposition = robot.GetFullPositionAsSixAxisPoint(0);
				}
				finally
				{
					robot.SetTool(0);
				}

				try
				{
					// The lock is taken inside the try so that the finally below releases it even
					// when the switch throws or the commit fails. Each case replaces exactly one
					// point and leaves the others as they were.
					CalibrationValues v = CalibrationValues.GetWritableLock();

					switch (corner)
					{
						case StagePositionCorner.RearLeft:
							v.StagePosition.RearLeftCorner = validationposition;
							break;

						case StagePositionCorner.RearRight:
							v.StagePosition.RearRightCorner = validationposition;
							break;

						case StagePositionCorner.FrontLeft:
							v.StagePosition.FrontLeftCorner = validationposition;
							break;

						case StagePositionCorner.FrontRight:
							v.StagePosition.FrontRightCorner = validationposition;
							break;

						case StagePositionCorner.PositionA:
							v.StagePosition.PositionA = validationposition;
							break;

						case StagePositionCorner.PositionB:
							v.StagePosition.PositionB = validationposition;
							break;

						case StagePositionCorner.PositionC:
							v.StagePosition.PositionC = validationposition;
							break;

						case StagePositionCorner.PositionD:
							v.StagePosition.PositionD = validationposition;
							break;

						case StagePositionCorner.PositionE:
							v.StagePosition.PositionE = validationposition;
							break;

						case StagePositionCorner.PositionF:
							v.StagePosition.PositionF = validationposition;
							break;

						default:
							throw new ArgumentOutOfRangeException();
					}
					CalibrationValues.CommitWritableLock(v, null);
				}
				catch (Exception e)
				{
					// The event and the error log mark the write failure here. Rethrowing passes
					// the exception to the outer catch, which sets Faulted.
					this.eventSender.SendEvent(
						EventIds.SetStorageBayPositionFailed,
						BabEvent.SeverityLevel.Anomaly);
					log.Error($"Unable to write values to calibration.yml file. Exception | {e.Message}, COM | {e.Data}");
					throw;
				}
				finally
				{
					CalibrationValues.ReleaseWritableLock();
				}

				// Reached only after the commit succeeded.
				log.Info($"Validation position for Bay {corner} | {validationposition}");
			}
			catch (Exception e)
			{
				// Exceptions stop here. The caller learns of a failure through Faulted and the
				// exception notification, not through a thrown exception. Finished is set only
				// when no step threw.
				Status = OrchestratalStatus.Faulted;
				log.Warn($"{e}");
				FireOnExceptionThrown(new OrchestrationException(this, e.Message));
				return;
			}
			Status = OrchestratalStatus.Finished;
		}
	}
}
