/*
 * Describes an asynchronous contract for a single-cell stage: camera snapshots, focus scores along
 * Y and along X/Z, light tower power, color and intensity control, waits on the camera's
 * autobalance and buffer, and a hardware-simulation flag. Every asynchronous member takes a
 * CancellationToken, and most of them return a bool. The light tower status is a nullable bool, so
 * callers must also handle a null result.
 */
using CALBETOR.SingleCellDispense.Core.Models.Requests.Color;
using BioAssemblyBot.Core.SingleCell;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.SingleCellStageProvider
{
    public interface ISingleCellStageProvider
    {
        Task<CameraSnapshot> CaptureSnapshotAsync(CancellationToken cancellationToken);
        Task<FocusYScore> CaptureFocusYScoreAsync(CancellationToken cancellationToken);
        /// <summary>
        /// This has the same result type as CaptureFocusYScoreAsync but adds a numSamples count;
        /// the token is the first parameter here, not the last.
        /// </summary>
        Task<FocusYScore> CaptureFocusYScoreFilteredAsync(CancellationToken cancellationToken, int numSamples);
        Task<FocusXZScore> CaptureFocusXZScoreAsync(CancellationToken cancellationToken);
        Task<FocusXZScore> CaptureFocusXZScoreFilteredAsync(CancellationToken cancellationToken, int numSamples);
        Task<bool?> GetLightTowerStatusAsync(CancellationToken cancellationToken);
        Task<bool> ToggleLightTowerAsync(CancellationToken cancellationToken);
        Task<bool> TurnLightTowerOnAsync(CancellationToken cancellationToken);
        Task<bool> TurnLightTowerOffAsync(CancellationToken cancellationToken);

        Task<bool> SetDefaultLightTowerColorAndIntensityAsync(CancellationToken cancellationToken);
        /// <summary>
        /// There are three overloads for setting the tower's color: one range, a list of ranges, or
        /// a LightTowerColor, which is the type GetLightTowerColorAndIntensityAsync returns.
        /// </summary>
        Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, ColorRange colorRange);
        Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, List<ColorRange> colorRangeList);
        Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, LightTowerColor color);
        Task<LightTowerColor> GetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken);

        // For Debug - handle with care!!!!
        Task<bool> RunColorPositionCombinationsAsync(CancellationToken cancellationtoken);
        Task<bool> WaitForCameraLightingAutobalanceToUpdate(CancellationToken cancellationToken);

        Task<bool> WaitForCameraBufferToUpdate(CancellationToken cancellationToken);

        /// <summary>
        /// This getter and SetHardwareSimulated are the only synchronous members and take no
        /// cancellation token.
        /// </summary>
        bool GetHardwareSimulated();

        void SetHardwareSimulated(bool isSimulated);
    }
}
