/*
 * Runs an endless rocker stage displacement measurement with the robot and appends every reading
 * to a text file. After the requirements pass, Execute puts the robot in the calibration print
 * state, applies the default calibration motion settings, tilts every rocker stage right and then
 * levels them. Each pass of the loop measures the three foot points with the stages level, tilts
 * the stages right, measures the same three points again, and levels the stages for the next pass.
 * An exception ends the run as Faulted, and either way the original print state is put back.
 */
namespace BioAssemblyBot.Core.Orchestration.RockerStages
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using CALBETOR.Core.Geometry;
	using BioAssemblyBot.Core.Orchestration.Components;
	using BioAssemblyBot.Core.Physical;
	using BioAssemblyBot.Core.Provider;

	public sealed class RockerStageDisplacementMeasurementOrchestration : Orchestration
	{
		private readonly IEventSender eventSender;
		private readonly IRobotProvider robot;
		private readonly IDisplacementProvider displacementSensor;
		private readonly IPhysicalProvider physical;
		/// <summary>
		/// Readings are timestamped as seconds elapsed since this fixed UTC epoch.
		/// </summary>
		private readonly DateTime epoch = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		private readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RockerStageDisplacementMeasurementOrchestration));

		// WARNING DANGER Performing this action in the normal workspace results in a crash
		private readonly SixAxisPoint leftFootPoint = new SixAxisPoint(
			151.916f + 0.000f + 0.000f + 0.000f,
			-2.679f + 0.000f + 0.000f + 0.000f,
			-24.826f + 0.000f,
			161.327f - 322.654f + 0.000f,
			0.000f,
			0.000f);

		// WARNING DANGER Performing this action in the normal workspace results in a crash
		private readonly SixAxisPoint middleFootPoint = new SixAxisPoint(
			264.918f + 0.000f + 0.000f + 0.000f,
			-1.677f + 0.000f + 0.000f + 0.000f,
			-24.826f + 0.000f,
			161.327f - 322.654f + 0.000f,
			0.000f,
			0.000f);

		// WARNING DANGER Performing this action in the normal workspace results in a crash
		private readonly SixAxisPoint rightFootPoint = new SixAxisPoint(
			376.918f + 0.000f + 0.000f + 0.000f,
			-2.678f + 0.000f + 0.000f + 0.000f,
			-24.826f + 0.000f,
			161.327f - 322.654f + 0.000f,
			0.000f,
			0.000f);

		public RockerStageDisplacementMeasurementOrchestration(
			IEventSender eventSender, IRobotProvider robot, IDisplacementProvider displacementSensor, IPhysicalProvider physical)
		{
			this.eventSender = eventSender;
			this.robot = robot;
			this.displacementSensor = displacementSensor;
			this.physical = physical;
			// Each check is a lambda, so it reads the fields and the robot's current print state
			// when the requirements are evaluated, not when the object is built.
			this.Requirements = new List<OrchestrationValidation>()
			{
				new OrchestrationValidation(() => this.robot != null, $"{nameof(this.robot)} must not be null"),
				new OrchestrationValidation(() => this.displacementSensor != null, $"{nameof(displacementSensor)} must not be null"),
				new OrchestrationValidation(() => this.physical != null, $"{nameof(physical)} must not be null"),
				new OrchestrationValidation(() => this.physical.ModelSeries == ModelSeries.Series200ClickWell, $"{nameof(physical)}.{nameof(physical.ModelSeries)} must be '{ModelSeries.Series200ClickWell}'"),
				new OrchestrationValidation(() => this.robot.PrintState == PrintStates.Idle, $"Operation can only be performed when Print State is '{PrintStates.Idle.ToString()}'"),
				new OrchestrationValidation(() => this.robot.PrintState == PrintStates.Idle, $"Current state is {this.robot.PrintState}{Environment.NewLine}Operation can only be performed when Print State is '{PrintStates.Idle.ToString()}'"),
			}.AsReadOnly();
		}

		public override void Execute()
		{
			this.Status = OrchestratalStatus.Executing;
			// Captured before the switch to Calibration so that the final line of Execute can put
			// it back.
			PrintStates originalPrintState = this.robot.PrintState;

			try
			{
				this.robot.StepDescription = "Reset orchestration states";

				this.robot.PrintState = PrintStates.Calibration;

				// Both the stream and the writer are disposed when this block is left, whether
				// normally or by an exception.
				using (FileStream txtFile = this.OpenWriteableFile())
				using (StreamWriter txtWriter = new StreamWriter(txtFile))
				{
					this.robot.PrepareToMove();

					// Power is set to whatever high-power setting the robot itself reports as
					// allowed.
					this.robot.PowerHigh = this.robot.Robot.GetAllowedPowerHighSetting();
					this.robot.Speed = ReadOnlyCalibration.Default.Speed;
					this.robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
					this.robot.RotationSpeed = ReadOnlyCalibration.Default.RotationSpeed;
					this.robot.RotationAcceleration = ReadOnlyCalibration.Default.RotationAcceleration;

					this.robot.StepDescription = "Configure rocker stages";

					// The stage moves run together and this call waits until all of them have finished.
					Task.WaitAll(this.physical.RockerStages.Select(rocker => rocker.MoveRight()).ToArray());

					this.robot.StepDescription = "Reset rocker stage levels";

					Task.WaitAll(this.physical.RockerStages.Select(rocker => rocker.MoveLevel()).ToArray());

					ushort rawValue;
					double distance;

					// Nothing inside the loop changes Status, so the loop ends only when Status is
					// changed from outside this method or when an exception leaves the block.
					while (this.Status == OrchestratalStatus.Executing)
					{
						// Measurements in the first half of each pass are taken with the stages
						// level, from the leveling before the loop or at the end of the previous
						// pass.
						this.robot.MoveInLocal(this.leftFootPoint.XYZ, this.leftFootPoint.UVW.ToPoint3d());
						this.robot.WaitForStop();
						this.robot.StepDescription = "Waiting to take measurement";
						// A fixed 3000 ms pause after the robot has stopped comes before every
						// sensor read.
						System.Threading.Thread.Sleep(3000);
						rawValue = this.displacementSensor.RawValue;
						distance = this.displacementSensor.GetDistance();
						// Each line has three tab-separated fields: seconds since the epoch as a
						// double, the raw ushort reading, and the distance from GetDistance.
						txtWriter.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToUniversalTime().Subtract(this.epoch).TotalSeconds, rawValue, distance));
						// Flushing after every line keeps the readings already taken in the file
						// if a later step faults.
						txtWriter.Flush();

						this.robot.MoveInLocal(this.middleFootPoint.XYZ, this.middleFootPoint.UVW.ToPoint3d());
						this.robot.WaitForStop();
						this.robot.StepDescription = "Waiting to take measurement";
						System.Threading.Thread.Sleep(3000);
						rawValue = this.displacementSensor.RawValue;
						distance = this.displacementSensor.GetDistance();
						txtWriter.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToUniversalTime().Subtract(this.epoch).TotalSeconds, rawValue, distance));
						txtWriter.Flush();

						this.robot.MoveInLocal(this.rightFootPoint.XYZ, this.rightFootPoint.UVW.ToPoint3d());
						this.robot.WaitForStop();
						this.robot.StepDescription = "Waiting to take measurement";
						System.Threading.Thread.Sleep(3000);
						rawValue = this.displacementSensor.RawValue;
						distance = this.displacementSensor.GetDistance();
						txtWriter.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToUniversalTime().Subtract(this.epoch).TotalSeconds, rawValue, distance));
						txtWriter.Flush();

						this.robot.StepDescription = "Configure rocker stages";

						// The second half of the pass repeats the same three points with every
						// stage tilted right.
						Task.WaitAll(this.physical.RockerStages.Select(rocker => rocker.MoveRight()).ToArray());

						this.robot.MoveInLocal(this.leftFootPoint.XYZ, this.leftFootPoint.UVW.ToPoint3d());
						this.robot.WaitForStop();
						this.robot.StepDescription = "Waiting to take measurement";
						System.Threading.Thread.Sleep(3000);
						rawValue = this.displacementSensor.RawValue;
						distance = this.displacementSensor.GetDistance();
						txtWriter.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToUniversalTime().Subtract(this.epoch).TotalSeconds, rawValue, distance));
						txtWriter.Flush();

						this.robot.MoveInLocal(this.middleFootPoint.XYZ, this.middleFootPoint.UVW.ToPoint3d());
						this.robot.WaitForStop();
						this.robot.StepDescription = "Waiting to take measurement";
						System.Threading.Thread.Sleep(3000);
						rawValue = this.displacementSensor.RawValue;
						distance = this.displacementSensor.GetDistance();
						txtWriter.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToUniversalTime().Subtract(this.epoch).TotalSeconds, rawValue, distance));
						txtWriter.Flush();

						this.robot.MoveInLocal(this.rightFootPoint.XYZ, this.rightFootPoint.UVW.ToPoint3d());
						this.robot.WaitForStop();
						this.robot.StepDescription = "Waiting to take measurement";
						System.Threading.Thread.Sleep(3000);
						rawValue = this.displacementSensor.RawValue;
						distance = this.displacementSensor.GetDistance();
						txtWriter.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToUniversalTime().Subtract(this.epoch).TotalSeconds, rawValue, distance));
						txtWriter.Flush();

						this.robot.StepDescription = "Reset rocker stage levels";

						// The stages finish leveling before the next pass starts moving the robot.
						Task.WaitAll(this.physical.RockerStages.Select(rocker => rocker.MoveLevel()).ToArray());
					}

					// Reached only if the loop ends without an exception.
					this.Status = OrchestratalStatus.Finished;
				}
			}
			catch (Exception ex)
			{
				// Task.WaitAll reports stage failures wrapped in AggregateException, so the
				// exception is unwrapped to give a useful message.
				if (ex is AggregateException ae)
				{
					// For example, an AggregateException holding an AggregateException that holds
					// an IOException ends with ae as the inner AggregateException and ex as the
					// IOException.
					while (ae.InnerException is AggregateException)
					{
						ae = ae.InnerException as AggregateException;
					}

					// An AggregateException's InnerException is the first of its inner exceptions,
					// so other stage failures are left out of the message.
					ex = ae.InnerException;
				}

				var msg = $"FAILURE during execution of {nameof(RockerStageDisplacementMeasurementOrchestration)}: {ex.Message}";
				this.log.Error(msg, ex);

				// The failure is reported three ways: the orchestration exception event, an
				// Error-level event, and the Faulted status.
				this.FireOnExceptionThrown(new OrchestrationException(this, msg));
				this.eventSender.SendEvent(msg, BabEvent.SeverityLevel.Error);
				this.Status = OrchestratalStatus.Faulted;
			}

			// This runs after both a normal finish and a caught failure, because the catch does
			// not rethrow.
			this.robot.PrintState = originalPrintState;
		}

		/// <summary>
		/// The caller owns the returned stream and must dispose it.
		/// </summary>
		private FileStream OpenWriteableFile()
		{
			var outputTxtPath = System.IO.Path.Combine(BioAssemblyBot.Core.Paths.Root, "rocker-stage-displacement.txt");

			this.log.Info($"Writing rocker displacement to {outputTxtPath}");

			// OpenOrCreate keeps an existing file, and FileShare.Read lets other readers open it
			// while the run writes.
			var fileStream = System.IO.File.Open(outputTxtPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
			// Moving to the end makes every run append its lines after the readings from earlier
			// runs instead of overwriting them.
			fileStream.Seek(0, SeekOrigin.End);

			return fileStream;
		}
	}
}
