/*
 * Captures one dual-camera snapshot from the tool sensor and exposes it through Snapshots after
 * Execute completes. Validation requires the calibration's tool sensor flag to be enabled, a
 * sensor instance, and a Ready sensor status. Execute powers the lights on, waits one second,
 * powers the camera on only for the capture and powers it off again afterwards, then turns the
 * lights off only in TipDetectOn backlight mode. Any failure sets Faulted, is logged with the
 * exception and is forwarded to listeners.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.ToolSensor;

namespace BioAssemblyBot.Core.Orchestration.ToolMeasurement
{
    public sealed class CaptureSnapshotsOrchestration : Components.Orchestration
    {
        private readonly static ILog _log = LogManager.GetLogger(typeof(CaptureSnapshotsOrchestration));
        private readonly IDualCameraToolSensor _toolSensor;
        private DualCameraToolSensorSnapshot _snapshots;

        public CaptureSnapshotsOrchestration(IDualCameraToolSensor toolSensor) : base("CaptureSnapshots")
        {
            _toolSensor = toolSensor;
            var requirements = new List<OrchestrationValidation>();
            requirements.Add(new OrchestrationValidation(() => ReadOnlyCalibration.ToolSensor.Enabled, "Calibration.ToolSensor.Enabled is disabled, use SkipsOrchestration"));
            requirements.Add(new OrchestrationValidation(() => _toolSensor != null, "No tool sensor instance"));
            // The null-conditional makes this check evaluate false instead of throwing when no
            // sensor was supplied.
            requirements.Add(new OrchestrationValidation(() => _toolSensor?.Status == DualCameraToolSensorStatus.Ready, "Tool sensor is not ready"));
            Requirements = requirements.AsReadOnly();
        }

        /// <summary>
        /// Only Execute sets this, so it stays null until a capture succeeds and a faulted run
        /// leaves its earlier value in place.
        /// </summary>
        public DualCameraToolSensorSnapshot Snapshots => _snapshots;

        private void SetSnapshots(DualCameraToolSensorSnapshot cameraToolSensorSnapshot)
        {
            _snapshots = cameraToolSensorSnapshot;
        }

        public override void Execute()
        {
            Status = OrchestratalStatus.Executing;
            try
            {
                _toolSensor.LightsPowerOn();

                Thread.Sleep(TimeSpan.FromSeconds(1));

                try
                {
                    _toolSensor.CameraPowerOn();
                    // Result blocks until the asynchronous capture completes; a failure in it
                    // surfaces as an AggregateException, whose message is what the outer catch
                    // reports.
                    SetSnapshots(
                        _toolSensor.CaptureSnapshotAsync(OrientationMarkerRequirement.NotRequired).Result
                    );
                }
                finally
                {
                    // The finally powers the camera off even when power-on or capture throws; the
                    // exception then continues to the outer catch, skipping the lights-off step.
                    _toolSensor.CameraPowerOff();
                }

                // In any other backlight mode the lights are left on after a successful capture.
                if (_toolSensor.BackLightControl == BacklightControlEnum.TipDetectOn)
                {
                    _toolSensor.LightsPowerOff();
                }
                Status = OrchestratalStatus.Finished;
            }
            catch (Exception e)
            {
                Status = OrchestratalStatus.Faulted;
                var message = $"Capture Instance | Caught exception during uptilt and snapshot process | {e.Message}";
                _log.Error(message, e);
                FireOnExceptionThrown(new OrchestrationException(this, message));
            }
        }
    }
}
