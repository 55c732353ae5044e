/*
 * Teaches a storage bay by reading the robot's current six-axis pose into the matching entry of
 * the supplied bay array. It marks that entry calibrated and writes the whole bay array back to
 * the shared calibration values under the write lock. The matching bay from the physical provider
 * is updated only after that write commits, so a failed write leaves the live bay unchanged.
 * Errors end in Faulted status, an anomaly event and an exception notification rather than
 * propagating.
 */
using System;
using System.Linq;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;

using log4net;

#pragma warning disable CS1591 // C# will complain about missing XML comments
#pragma warning disable IDE0068 // C# Warning Suppression
#pragma warning disable CA1303 // Warning Suppression
#pragma warning disable CA1062 // Warning Suppression

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
	public sealed class SetStorageBayCalibrationOrchestration : Components.Orchestration
	{
		private IEventSender eventSender;
		private readonly IRobotProvider robot;
		private readonly IPhysicalProvider physical;
		private Physical.StorageBay[] bays;
		private readonly int bayIndex;

		private readonly ILog log = LogManager.GetLogger(typeof(SetStorageBayCalibrationOrchestration));

		public SetStorageBayCalibrationOrchestration(
			IRobotProvider robot, 
			IEventSender eventSender, 
			IPhysicalProvider physicalProvider,
			Physical.StorageBay[] bays,
			int bayIndex)
			: base("Calibrate Storage Bay", 10)
		{
			this.robot = robot;
			this.eventSender = eventSender;
			this.bays = bays;
			this.bayIndex = bayIndex;
			this.physical = physicalProvider;
		}

		/// <summary>
		/// Apply the storage bay calibration to the robot calibration.
		/// </summary>
		public override void Execute()
		{
			Status = OrchestratalStatus.Executing;
		
			try
			{
				var list = bays.ToList();
				// Bays are matched by their Number, not by array position. Single throws when no
				// bay or more than one bay has that number, and the outer catch handles that
				// exception.
				var bay = list.Single(a => a.Number == bayIndex);
				var physicalBay = this.physical.StorageBays.FirstOrDefault(a => a.Number == bayIndex);
			
				if (bay is null)
				{
					throw new RobotException($"Calibration storage bay index {bayIndex} is out of range");
				}

				bay.Position = robot.GetFullPositionAsSixAxisPoint(1);
			
				if (bay.Position is null)
				{
					throw new NullReferenceException("Calibration storage bay taught position is null");
				}

				bay.IsCalibrated = true;

				try
				{
					// The full list replaces the stored bays, so entries other than the taught one
					// are written back as they were passed in.
					CalibrationValues calibration = CalibrationValues.GetWritableLock();
					calibration.StorageBays.Bays = list.ToArray();
					CalibrationValues.CommitWritableLock(calibration, null);
				}
				catch (Exception e)
				{
					// After the rethrow, the outer catch sends this event again.
					this.eventSender.SendEvent(EventIds.SetStorageBayPositionFailed, BabEvent.SeverityLevel.Anomaly);
					log.Error($"Unable to write {list.Count} bay values to calibration.yml file. Exception | {e.Message}, COM | {e.Data}");
					throw;
				}
				finally
				{
					CalibrationValues.ReleaseWritableLock();
				}

				if (physicalBay != null)
				{
					// Copies the committed position onto the live bay. If the provider has no bay
					// with this number, only the stored calibration changes.
					physicalBay.IsCalibrated = true;
					physicalBay.Position = bay.Position;
				}
			}
			catch (Exception e)
			{
				Status = OrchestratalStatus.Faulted;
				log.Error($"SetStorageBayCalibration error...check storage bay calibration values", e);
				this.eventSender.SendEvent(EventIds.SetStorageBayPositionFailed, BabEvent.SeverityLevel.Anomaly);
				FireOnExceptionThrown(new OrchestrationException(this, $"Orchestration Fault | {e.Message}"));
				return;
			}
			Status = OrchestratalStatus.Finished;
		}
	}
}
