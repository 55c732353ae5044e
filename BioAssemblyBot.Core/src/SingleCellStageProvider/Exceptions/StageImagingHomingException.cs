/*
 * Exception type for a stage imaging homing failure; it holds only a message.
 */
using System;

namespace BioAssemblyBot.Core.SingleCellStageProvider.Exceptions
{
    public class StageImagingHomingException : Exception
    {
        public StageImagingHomingException(string message) : base(message) { }
    }
}
