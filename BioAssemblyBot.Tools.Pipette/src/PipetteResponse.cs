/*
 * Holds one parsed pipette reply and never changes after construction. The constructor derives
 * IsError and InitializationRequired from the error code.
 */
namespace BioAssemblyBot.Tools.Pipette
{
    public class PipetteResponse
    {
        public string Raw { get; }

        public int Address { get; }

        public bool IsBusy { get; }

        public PipetteErrorCode ErrorCode { get; }

        public string Data { get; }

        public bool IsError { get; }

        public bool InitializationRequired { get; }

        public PipetteResponse(string raw, int address, bool isBusy, PipetteErrorCode errorCode, string data)
        {
            Raw = raw;
            Address = address;
            IsBusy = isBusy;
            ErrorCode = errorCode;
            // Every code other than NoError counts as an error.
            IsError = errorCode != PipetteErrorCode.NoError;
            // Only these four codes set InitializationRequired; every other code, including
            // NoError, leaves it false.
            InitializationRequired = errorCode == PipetteErrorCode.InitializationFailure
                                     || errorCode == PipetteErrorCode.NotInitialized
                                     || errorCode == PipetteErrorCode.PlungerOverload
                                     || errorCode == PipetteErrorCode.OverPressure;
            Data = data;
        }
    }
}
