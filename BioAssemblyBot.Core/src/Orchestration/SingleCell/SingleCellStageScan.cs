using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.SingleCellStageProvider.Exceptions;

namespace BioAssemblyBot.Core.SingleCellStageProvider
{
    /// <summary>
    /// Result of a request to home the single-cell stage scanner.
    /// </summary>
    public enum SingleCellStageHomeRequestResult
    {
        Success,
        Failed,
        NotSupported
    }

    /// <summary>
    /// The stage scan the single-cell path asks of the stage provider: its camera is fixed, so
    /// there is no stage to home and the grid is one frame.
    /// </summary>
    public static class SingleCellStageScan
    {
        public static Task<SingleCellStageHomeRequestResult> StageHomeAsync(this ISingleCellStageProvider stage, CancellationToken cancellationToken)
        {
            return Task.FromResult(SingleCellStageHomeRequestResult.NotSupported);
        }

        /// <summary>
        /// One snapshot, tried once more per retry; throws when none is had.
        /// </summary>
        public static async Task<Bitmap> CreateStageImageScanGridAsync(this ISingleCellStageProvider stage, int maxRetryCount, CancellationTokenSource cancellationTokenSource)
        {
            for (int attempt = 0; attempt <= maxRetryCount; attempt++)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }

                var snapshot = await stage.CaptureSnapshotAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                if (snapshot?.MemoryStream != null)
                {
                    return new Bitmap(snapshot.MemoryStream);
                }
            }

            throw new StageGridImageCaptureFailedException($"No stage image after {maxRetryCount + 1} attempts.");
        }
    }
}
