namespace BioAssemblyBot.Core.Calibration
{
    internal enum CalibrationValuesState
    {
        /// <summary>
        /// Unknown is first so that a default value of 0 reads as Unknown.
        /// </summary>
        Unknown,
        Readable,
        Writable,
        // Expired constitutes only partially filled values from which IMachineConstants state can be initialized.
        WritableExpired
    }
}
