using System;

namespace BioAssemblyBot.Core.Scanning
{
    #region Using Directives
    #endregion

    /// <summary>
    /// Marked Serializable. Unknown is 0 and is the default value.
    /// </summary>
    [Serializable]
    public enum ScanReferenceEnum
    {
        Unknown,
        /// <summary>
        /// Uses the currently selected camera's scale factors to calculate how many pixels it takes to represent one m
        /// </summary>
        StageScan,
        /// <summary>
        /// Uses the currently selected camera's offset point / offset rects
        /// </summary>
        PointOnStageOffset
    }
}
