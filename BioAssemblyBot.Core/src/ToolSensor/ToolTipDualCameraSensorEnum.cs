namespace BioAssemblyBot.Core.ToolSensor
{
    /// <summary>
    /// Unknown is zero, so an unset value reads as Unknown, not AlwaysOn.
    /// </summary>
    public enum BacklightControlEnum
    {
        Unknown,
        AlwaysOn,
        TipDetectOn
    }

    /// <summary>
    /// Required is zero and is the default marker requirement for CaptureSnapshotAsync.
    /// </summary>
    public enum OrientationMarkerRequirement
    {
        Required,

        // Useful in Injection to attract people's eyes to fiducial location 
        // for Machine Vision which uses a glare threshold.
        NotRequired
    }

    /// <summary>
    /// Disabled is zero, so a default status reads as Disabled.
    /// </summary>
    public enum DualCameraToolSensorStatus
    {
        Disabled,
        Disconnected,
        Ready
    }

    public enum CameraImageOrientation
    {
        // TipDetectCameraOrientationYX layout.
        Normal,

        // For the ToolDetectCameraOrientation layout, flip the camera about the X axis so that 
        // the X and Z axes are the same orientation in machine image space. In all other aspects,
        // the layout is consistent with the YX orientation.
        XFlipped
    }
}
