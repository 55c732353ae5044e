/*
 * Defines the capture device behind the dual-camera sensor. One capture call takes a label and an
 * output Mat for each of two cameras, and the reset and camera power operations come in blocking
 * and asynchronous pairs.
 */
using BioAssemblyBot.ComputerVision.OpenCV;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.ToolSensor
{
    public interface IDualCameraToolSensorCaptureDevice
    {
        void Capture(string cameraALabel, Mat cameraAOutput, string cameraBLabel, Mat cameraBOutput);

        Task CaptureAsync(string cameraALabel, Mat cameraAOutput, string cameraBLabel, Mat cameraBOutput);

        void ResetForCaptureFailure(int attemptCount);

        Task ResetForCaptureFailureAsync(int attemptCount);

        void FullReset();

        Task FullResetAsync();

        void CameraPowerOn();

        Task CameraPowerOnAsync();

        void CameraPowerOff();

        Task CameraPowerOffAsync();
    }
}
