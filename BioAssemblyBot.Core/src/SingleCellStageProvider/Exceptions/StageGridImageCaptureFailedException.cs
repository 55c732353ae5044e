/*
 * Exception type for a failed stage grid image capture; it carries only a message.
 */
using System;

namespace BioAssemblyBot.Core.SingleCellStageProvider.Exceptions
{
    public class StageGridImageCaptureFailedException : Exception
    {
        public StageGridImageCaptureFailedException(string message) : base(message) { }
    }
}
