namespace BioAssemblyBot.Core.LightController.OmniCure_LX500
{
    /// <summary>
    ///     class that wraps the head status flag returned from dispense controller
    /// </summary>
    public class LX500HeadStatus : LX500StatusInterface
    {
        /// <summary>
        /// Decodes the head status integer bit by bit; bits above 10 are ignored.
        /// </summary>
        public LX500HeadStatus(int headStatus)
        {
            // bit 10
            bool headCalbratedAsPower = (headStatus & 0x400) != 0;
            // bit 9
            bool headCalbratedAsIrradiance = (headStatus & 0x200) != 0;
            // bit 8
            bool calibratedMode = (headStatus & 0x100) != 0;
            // Bit 8 must be set for either calibration type to count; power takes priority when
            // bits 9 and 10 are both set.
            CalibrationMode = calibratedMode
                ? (headCalbratedAsPower 
                    ? LX500CalibrationEnum.CalibratedPower 
                    : (headCalbratedAsIrradiance 
                        ? LX500CalibrationEnum.CalibratedIrradiance 
                        : LX500CalibrationEnum.CalibratedUnknown)) 
                : LX500CalibrationEnum.NotCalibrated;

            // bit 7
            ErrorOverTemperature = (headStatus & 0x80) != 0;

            // Bit 6.
            _readLTRFlg = (headStatus & 0x40) != 0;

            // Bit 5.
            _readHTRFlg = (headStatus & 0x20) != 0;

            // bit 4
            CriticalErrorShortCircuit = (headStatus & 0x10) != 0;

            // bit 3
            CriticalErrorOpenCircuit = (headStatus & 0x8) != 0;

            // bit 2
            CriticalErrorUnderTemperature = (headStatus & 0x4) != 0;
            
            // bit 1
            CriticalErrorNonVolatileMemory = (headStatus & 2) != 0;

            // bit 0
            HeadIsOn = (headStatus & 1) != 0;
        }

        private readonly bool _readHTRFlg;

        private readonly bool _readLTRFlg;

        public LX500CalibrationEnum CalibrationMode;

        public bool HasCriticalError()
        {
            // Head disconnection is derived from bits 5 and 6 rather than having its own bit.
            return CriticalErrorNonVolatileMemory
                || CriticalErrorUnderTemperature
                || CriticalErrorOpenCircuit
                || CriticalErrorShortCircuit
                || CriticalErrorHeadDisconnected;
        }

        /// <summary>
        /// Over temperature is the only non-critical error for a head.
        /// </summary>
        public bool HasNonCriticalError()
        {
            return ErrorOverTemperature;
        }

        /// <summary>
        ///     Gets a value indicating whether the head has an over temperature error.
        /// </summary>
        public bool ErrorOverTemperature { get; }

        private bool ReadLTRFlg()
        {
            return _readLTRFlg;
        }

        private bool ReadHTRFlg()
        {
            return _readHTRFlg;
        }

        /// <summary>
        ///     Gets a value indicating whether the head has a short circuit error.
        /// </summary>
        public bool CriticalErrorShortCircuit { get; }

        /// <summary>
        ///     Gets a value indicating whether the head has a critical error.
        /// </summary>
        public bool CriticalErrorOpenCircuit { get; }

        /// <summary>
        ///     Gets a value indicating whether the head has a critical error.
        /// </summary>
        public bool CriticalErrorUnderTemperature { get; }

        /// <summary>
        ///     Gets a value indicating whether the head has a non volatile memory critical error.
        /// </summary>
        public bool CriticalErrorNonVolatileMemory { get; }

        /// <summary>
        ///     Gets a value indicating whether the head is on.
        /// </summary>
        public bool HeadIsOn { get; }

        /// <summary>
        ///     Gets a value indicating whether the head is disconnected.
        /// </summary>
        public bool CriticalErrorHeadDisconnected => !ReadLTRFlg() && ReadHTRFlg();
    }
}
