namespace BioAssemblyBot.Tools.Pipette
{
    /// <summary>
    /// Each value other than NoError matches one pair of status letters in PipetteDtResponseParser,
    /// for example 'A' and 'a' for InitializationFailure.
    /// </summary>
    public enum PipetteErrorCode
    {
        NoError = 0,
        InitializationFailure = 1,
        InvalidCommand = 2,
        InvalidOperand = 3,
        PressureSensorFault = 4,
        OverPressure = 5,
        LldError = 6,
        NotInitialized = 7,
        TipEjectError = 8,
        PlungerOverload = 9,
        TipLoss = 10,
        CanBusFail = 11,
        InvalidChecksum = 12,
        EepromFault = 13,
        NotImplemented = 14,
        CommandOverflow = 15,
        CloggedTip = 16,
        AirInFluid = 17,
        BubblesOrFoamInFluid = 18,
        OperationVolumeError = 19,
        // The two states below have no status letter in PipetteDtResponseParser (the letters are unknown),
        // so no parsed reply carries them yet.
        PENDING_CMD = 20,
        AC_BOARD_BUSY = 21
    }
}
