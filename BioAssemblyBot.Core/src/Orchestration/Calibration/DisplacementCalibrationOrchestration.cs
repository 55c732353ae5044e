/*
 * Calibrates the displacement sensor by stepping the robot down through the sensor's range and
 * fitting a straight line between raw readings and world Z. After a first relative move of half
 * the configured range, it reads the sensor and records each valid reading with the world Z. It
 * then steps down by SmallZStep and repeats until Position.Z is no longer above
 * MeasureStageLevel.MinimumHeight. The fitted line gives the readings-per-distance scale, the
 * reading midpoint, and the world Z at that midpoint, which is converted to local coordinates and
 * stored as the tool-flange-to-midpoint distance; all results are committed under the calibration
 * values' writable lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using log4net;
using MathNet.Numerics;

namespace BioAssemblyBot.Core.Orchestration.Calibration
{
    public sealed class DisplacementCalibrationOrchestration : Orchestration.Components.Orchestration
    {
        private readonly IEventSender _eventSender;
        private readonly IRobotProvider _robot;
        private readonly IPhysicalProvider _physical;
        private readonly IDisplacementProvider _displacement;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DisplacementCalibrationOrchestration));

        public DisplacementCalibrationOrchestration(IRobotProvider robot, IEventSender eventSender,
            IPhysicalProvider physicalProvider, IDisplacementProvider displacementProvider)
            : base("Displacement Calibration", 10)
        {
            _robot = robot;
            _eventSender = eventSender;
            _physical = physicalProvider;
            _displacement = displacementProvider;

            var reqiurements = new List<OrchestrationValidation>
            {
                new OrchestrationValidation(ValidateRobotProvider, "Robot provider is invalid"),
                new OrchestrationValidation(ValidatePhysicalProvider, "Physical provider is invalid"),
                new OrchestrationValidation(ValidateDisplacement, "Displacement provider is invalid"),
                new OrchestrationValidation(ValidateRobotStatus, "Robot is not ok"),
                new OrchestrationValidation(ValidateStorageBay, "No storage bays loaded"),
                new OrchestrationValidation(ValidateDisplacementToolSelected, "Displacement sensor must be installed")
            };
            Requirements = reqiurements.AsReadOnly();
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            // The print state is set before the try, so the outer finally always returns it to
            // Ready on success or failure, rather than to its earlier value.
            _robot.PrintState = PrintStates.Calibration; 
            try
            {
                _robot.StepDescription = "Beginning Displacement Sensor Calibration";
                _robot.LinearRelativeMoveInLocal(1, 0, 0,
                    ReadOnlyCalibration.Displacement.Range/2, 0, 0, 0, 0, 0, 0);
                _robot.WaitForStop();
                
                List<double> displacementMeasurements = new List<double>();
                List<double> positionMeasurements = new List<double>();
                var position = _robot.Position;
                // Position drives the stop condition, while the recorded Z values come from
                // WorldPosition.
                while (position.Z > ReadOnlyCalibration.MeasureStageLevel.MinimumHeight)
                {
                    // Waits up to two seconds for a fresh raw reading. Readings at or above
                    // InvalidDisplacement are shown as inconclusive and left out of the fit.
                    var measurement = _displacement.NextRawValueAfter(TimeSpan.Zero, TimeSpan.FromSeconds(2));
                    
                    if (measurement >= ReadOnlyCalibration.Displacement.InvalidDisplacement)
                        _robot.StepDescription = $"Inconclusive Measurement At Z={position.Z:f3}mm";
                    else
                    {
                        _robot.StepDescription = $"Measurement={measurement} At Z={position.Z:f3}mm";
                        displacementMeasurements.Add(measurement);
                        positionMeasurements.Add(_robot.WorldPosition.Z);
                    }
                    _robot.LinearRelativeMoveInLocal(1, 0, 0, 
                        -ReadOnlyCalibration.Displacement.SmallZStep, 0, 0, 0, 0, 0, 0);
                    _robot.WaitForStop();
                    position = _robot.Position;
                }

                // MathNet's Fit.Line(x, y) returns (intercept, slope) for y = a + b·x. Here x is
                // the raw reading and y is the world Z, so Item2 is millimetres of Z per reading
                // unit.
                var fit = Fit.Line(displacementMeasurements.ToArray(), positionMeasurements.ToArray());
                var positionAtZero = _robot.GetFullPositionAsSixAxisPoint(0);

                try
                {
                    var calibration = CalibrationValues.GetWritableLock();
                    // Inverting the slope gives readings per unit of Z: a slope of 0.01 gives a
                    // ValuePerDistance of 100.
                    calibration.Displacement.ValuePerDistance = 1/fit.Item2;
                    // Middle of the range of readings, e.g. readings 10..30 give 20. This is the
                    // average of max and min.
                    calibration.Displacement.ValueMidpoint = (displacementMeasurements.Max() 
                                                               + displacementMeasurements.Min())/2;
                    // This is the world Z at which the sensor would read the midpoint: an
                    // intercept of 50, a slope of 0.01 and a midpoint of 20 give 50 + 20 × 0.01 =
                    // 50.2.
                    var currentPositionAsDisplacement = fit.Item1 + calibration.Displacement.ValueMidpoint*fit.Item2;
                    positionAtZero.XYZ.Z = (float) currentPositionAsDisplacement;
                    // Only the Z of the point from GetFullPositionAsSixAxisPoint(0) is replaced
                    // before the point is converted to local coordinates. Its local Z minus the
                    // stage point's Z becomes the stored distance.
                    var zeroPositionInLocalCoordinates = _robot.WorldPositionToLocal(positionAtZero, 1);
                    calibration.Displacement.ToolFlangeToMidpointDistance =
                        zeroPositionInLocalCoordinates.XYZ.Z - calibration.TipToStageOffset.PointOnStage.Z;
                    // The commit happens only after every value is computed; the finally below
                    // releases the lock on both paths.
                    CalibrationValues.CommitWritableLock(calibration);
                }
                catch (Exception e)
                {
                    // Errors inside the lock, such as Max and Min on an empty list, send a
                    // DisplacementCalibrationError anomaly event here and are rethrown. The outer
                    // catch then also sends DisplacementCalibrationFailed.
                    _eventSender.SendEvent("DisplacementCalibrationError", BabEvent.SeverityLevel.Anomaly);
                    _logger.Error($"{e.Message}, Disp Cal Data: {e.Data}");
                    throw;
                }
                finally
                {
                    CalibrationValues.ReleaseWritableLock();
                }
            }
            catch (Exception ex)
            {
                Status = OrchestratalStatus.Faulted;
                _logger.Error("Displacement Sensor Calibration orchestration failed!", ex);
                _eventSender.SendEvent("DisplacementCalibrationFailed", BabEvent.SeverityLevel.Error);
                FireOnExceptionThrown(new OrchestrationException(this,
                    "Orchestration failed! " + ex.Message));
                
                return;
            }
            finally
            {
                _robot.PrintState = PrintStates.Ready;
            }

            Status = OrchestratalStatus.Finished;
        }

        private bool ValidateRobotProvider()
        {
            return _robot != null;
        }

        private bool ValidatePhysicalProvider()
        {
            return _physical != null;
        }

        private bool ValidateDisplacement()
        {
            return _displacement != null;
        }

        private bool ValidateRobotStatus()
        {
            return _robot.StatusOk;
        }

        private bool ValidateStorageBay()
        {
            // Passes when at least one storage bay has a container type other than Undefined.
            return ReadOnlyCalibration.StorageBays.Bays.Any(b => b.ContainerType != StorageContainerType.Undefined);
        }
        
        private bool ValidateDisplacementToolSelected()
        {
            // The tool is read from the physical provider's robot, not from the robot provider
            // used for motion.
            return _physical.Robot.CurrentTool(true).ToolType == ToolType.DisplacementSensor;
        }
    }
}
