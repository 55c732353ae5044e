/*
 * Describes a tool-tip sensor built on two cameras. It exposes a status and raises StatusChanged
 * with a string, switches the lights and cameras on and off, learns a background, and returns tip
 * positions or snapshots. Camera power and the resets come in both blocking and Task-returning
 * forms.
 */
using BioAssemblyBot.ComputerVision.OpenCV;
using System;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.ToolSensor
{
    public interface IDualCameraToolSensor
    {
        DualCameraToolSensorStatus Status { get; }

        event EventHandler<string> StatusChanged;

        // Note: Backlight has nothing to do with IR filter,
        // which pertains to the camera capturing light beyond the visible spectrum.
        BacklightControlEnum BackLightControl { get; }

        void LightsPowerOn();

        void LightsPowerOff();

        Task LearnBackgroundAsync();

        /// <summary>
        /// Diagnostics are archived only when the caller passes true.
        /// </summary>
        Task<DualCameraToolTipPosition> GetPositionAsync(bool archiveDiagnostics = false);

        Task<DualCameraToolSensorSnapshot> CaptureSnapshotAsync(OrientationMarkerRequirement markerRequirement = OrientationMarkerRequirement.Required);

        void CameraPowerOn();

        Task CameraPowerOnAsync();

        void CameraPowerOff();

        Task CameraPowerOffAsync();

        void ResetToolSensor(int attemptCount);

        Task ResetToolSensorAsync(int attemptCount);

        void FullResetToolSensor();

        Task FullResetToolSensorAsync();
    }
}
