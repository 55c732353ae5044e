/*
 * Exception type for tip waste failures; it carries only a message text.
 */
using System;

namespace BioAssemblyBot.Core.SingleCellStageProvider.Exceptions
{
    public class TipWasteException : Exception
    {
        public TipWasteException(string message) : base(message) { }
    }
}
